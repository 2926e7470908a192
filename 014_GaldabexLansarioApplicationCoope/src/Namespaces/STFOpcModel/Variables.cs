#pragma warning disable 1591

namespace Galdabex.Lansario.Application.Cooperate.Namespaces.STFOpcModel
{
	[System.CodeDom.Compiler.GeneratedCode("UaModeler", "1.6.5")]
	public static class Variables
	{
		public const uint GaldabexControlKey_Exist = 6005;
		public const uint GaldabexControlKey_ExpiryDate = 6006;
		public const uint GaldabexControlKey_MaxNumberOfDataLogger = 6008;
		public const uint GaldabexControlKey_MaxNumberOfTelecontrolRTU = 6050;
		public const uint GaldabexControlKey_MaxVersionNumber = 6052;
		public const uint GaldabexControlKey_NumberOfDataLogger = 6055;
		public const uint GaldabexControlKey_NumberOfTelecontrolRTU = 6054;
		public const uint GaldabexControlKey_UploadDLConfiguration = 6056;
		public const uint LI_HValue = 6010;
		public const uint LI_Value = 6042;
		public const uint LO_HValue = 6011;
		public const uint LO_Locked = 6044;
		public const uint LO_Value = 6002;
		public const uint NI_HValue = 6014;
		public const uint NI_Value = 6034;
		public const uint NO_HValue = 6015;
		public const uint NO_Locked = 6007;
		public const uint NO_Value = 6009;
		public const uint TimePeriodsValue_Value = 6035;
		public const uint UniversalPeriodsValue_Value = 6036;
		public const uint GaldabexGenericEquipment_Connection_ConfigurationDate = 6021;
		public const uint GaldabexGenericEquipment_Connection_ConfigurationRead = 6017;
		public const uint GaldabexGenericEquipment_General_Address = 6026;
		public const uint GaldabexGenericEquipment_General_SerialNumber = 6027;
		public const uint GaldabexGenericEquipment_General_Type = 6028;
		public const uint GaldabexDLEquipment_Connection_Date = 6049;
		public const uint GaldabexPLEquipment_Connection_AskedPrimary = 6004;
		public const uint GaldabexPLEquipment_Connection_AskedSecondary = 6001;
		public const uint GaldabexPLEquipment_Connection_Date = 6016;
		public const uint GaldabexPLEquipment_Connection_Established = 6020;
		public const uint GaldabexPLEquipment_Connection_Failed = 6019;
		public const uint GaldabexPLEquipment_Connection_MaxConnection = 6025;
		public const uint GaldabexPLEquipment_Connection_OperatingParametersRead = 6018;
		public const uint GaldabexPLEquipment_Connection_FailedPrimary = 6022;
		public const uint GaldabexPLEquipment_Connection_FailedSecondary = 6023;
		public const uint GaldabexGlobal_CfgError = 6012;
		public const uint GaldabexGlobal_CfgReceived = 6003;
		public const uint GaldabexIP_Failed = 6013;
	}
}

#pragma warning restore 1591
