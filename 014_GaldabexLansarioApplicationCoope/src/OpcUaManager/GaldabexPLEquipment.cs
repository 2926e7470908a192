using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A Galdabex telecontrol rtu.
    ///</summary>
    [UaTypeDefinition(NodeId = 1013, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexPLEquipment : GaldabexGenericEquipment
    {
        #region Constructors
        /// <summary>
        /// Type 1013, the telecontrol RTU, adds connection state on top of the generic equipment.
        /// </summary>
        public GaldabexPLEquipment()
            : this(null)
        {
        }

        public GaldabexPLEquipment(GaldabexPLEquipment template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// True if the connection is a primary one.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_AskedPrimary
        {
            // Asked primary and asked secondary are separate flags; nothing here keeps them from
            // both being true.
            get;
            set;
        }
        
        /// <summary>
        /// True if the connection is a secondary one.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_AskedSecondary
        {
            get;
            set;
        }
        
        /// <summary>
        /// True if a connection is established.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_Established
        {
            get;
            set;
        }
        
        /// <summary>
        /// Maximum connection attempt.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public UInt16 Connection_MaxConnection
        {
            // UInt16, so the limit is 0 to 65535; nothing here checks it against the length of
            // Connection_FailedPrimary.
            get;
            set;
        }
        
        /// <summary>
        /// True if one or more primary connection attempts have failed.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool[] Connection_FailedPrimary
        {
            // One entry per primary attempt. An array property defaults to null, so code that
            // reads it must handle null as well as empty.
            get;
            set;
        }
        
        /// <summary>
        /// True if the secondary connection attempt has failed.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_FailedSecondary
        {
            // A single flag, unlike the per-attempt array for primary connections.
            get;
            set;
        }
        
        /// <summary>
        /// True if the read of operating parameters have been done.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_OperatingParametersRead
        {
            get;
            set;
        }
        
        /// <summary>
        /// True if the connection with the telecontrol RTU has been unsuccessful.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_Failed
        {
            // Set on its own; nothing in this class keeps it consistent with
            // Connection_Established.
            get;
            set;
        }

        #endregion
    }
}
