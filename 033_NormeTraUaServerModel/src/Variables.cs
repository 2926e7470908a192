namespace NormeTra.UaServer.Model
{
    #region TraceLevel Enumeration
    #if (!OPCUA_EXCLUDE_TraceLevel)
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://vendor.example/schemas/uaserver/model")]
    public enum TraceLevel
    {
        [System.Runtime.Serialization.EnumMemberAttribute(Value="None_0")]
        None = 0,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="Error_1")]
        Error = 1,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="Warning_2")]
        Warning = 2,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="System_3")]
        System = 3,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="Info_4")]
        Info = 4,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="InterfaceCall_5")]
        InterfaceCall = 5,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="Constructor_6")]
        Constructor = 6,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="ProgramFlow_7")]
        ProgramFlow = 7,

        [System.Runtime.Serialization.EnumMemberAttribute(Value="Data_8")]
        Data = 8,
    }
    #endif
    #endregion
    #region Variables Class
    /// <summary>
    /// A class that declares constants for all Variables in the Model.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("UaModeler", "1.4.2")]
    public static class Variables
    {
        #region TraceLevel_EnumStrings Variable
        #if (!OPCUA_EXCLUDE_TraceLevel_EnumStrings)
        /// <summary>
        /// The identifier for the TraceLevel_EnumStrings Variable.
        /// </summary>
        public const uint TraceLevel_EnumStrings = 6010;
        #endif
        #endregion
        
        #region Server_Trace_Configure_InputArguments Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_Configure_InputArguments)
        /// <summary>
        /// The identifier for the Server_Trace_Configure_InputArguments Variable.
        /// </summary>
        public const string Server_Trace_Configure_InputArguments = "Server.Trace.Configure.InputArguments";
        #endif
        #endregion
        
        #region Server_Trace_DefaultTraceLevel Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_DefaultTraceLevel)
        /// <summary>
        /// The identifier for the Server_Trace_DefaultTraceLevel Variable.
        /// </summary>
        public const string Server_Trace_DefaultTraceLevel = "Server.Trace.DefaultTraceLevel";
        #endif
        #endregion
        
        #region Server_Trace_FastTrace Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_FastTrace)
        /// <summary>
        /// The identifier for the Server_Trace_FastTrace Variable.
        /// </summary>
        public const string Server_Trace_FastTrace = "Server.Trace.FastTrace";
        #endif
        #endregion

        #region Server_Trace_MasterTraceEnabled Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_MasterTraceEnabled)
        /// <summary>
        /// The identifier for the Server_Trace_MasterTraceEnabled Variable.
        /// </summary>
        public const string Server_Trace_MasterTraceEnabled = "Server.Trace.MasterTraceEnabled";
        #endif
        #endregion
        
        #region Server_Trace_MaxEntriesPerLog Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_MaxEntriesPerLog)
        /// <summary>
        /// The identifier for the Server_Trace_MaxEntriesPerLog Variable.
        /// </summary>
        public const string Server_Trace_MaxEntriesPerLog = "Server.Trace.MaxEntriesPerLog";
        #endif
        #endregion
        
        #region Server_Trace_MaxLogFileBackups Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_MaxLogFileBackups)
        /// <summary>
        /// The identifier for the Server_Trace_MaxLogFileBackups Variable.
        /// </summary>
        public const string Server_Trace_MaxLogFileBackups = "Server.Trace.MaxLogFileBackups";
        #endif
        #endregion
        
        #region Server_Trace_SetTraceLevel_InputArguments Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_SetTraceLevel_InputArguments)
        /// <summary>
        /// The identifier for the Server_Trace_SetTraceLevel_InputArguments Variable.
        /// </summary>
        public const string Server_Trace_SetTraceLevel_InputArguments = "Server.Trace.SetTraceLevel.InputArguments";
        #endif
        #endregion
        
        #region Server_Trace_TraceFilePath Variable
        #if (!OPCUA_EXCLUDE_Server_Trace_TraceFilePath)
        /// <summary>
        /// The identifier for the Server_Trace_TraceFilePath Variable.
        /// </summary>
        public const string Server_Trace_TraceFilePath = "Server.Trace.TraceFilePath";
        #endif
        #endregion
    }
    #endregion
}
