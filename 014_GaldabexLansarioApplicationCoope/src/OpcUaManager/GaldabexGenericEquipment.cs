/*
 * Maps OPC UA object type 1012, the shared base of the data logger and telecontrol equipment
 * classes, to a .NET class. Each instance declaration is an auto-property carrying
 * UaInstanceDeclaration in the model namespace. The General_ and Connection_ prefixes group
 * properties by name only, and the class gives them no behaviour beyond storing the value. Both
 * constructors end in BaseObjectModel's template constructor, so subclass instances are built
 * through this chain.
 */
using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A generic Galdabex equipment.
    ///</summary>
    [UaTypeDefinition(NodeId = 1012, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexGenericEquipment : BaseObjectModel
    {
        #region Constructors
        public GaldabexGenericEquipment()
            : this(null)
        {
        }

        /// <summary>
        /// The parameterless constructor passes null here; this class copies no property from
        /// template itself, so any copying is left to BaseObjectModel.
        /// </summary>
        public GaldabexGenericEquipment(GaldabexGenericEquipment template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Ethernet node name.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public String General_Address
        {
            get;
            set;
        }
        
        /// <summary>
        /// Date of the transmited communication.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public DateTime Connection_ConfigurationDate
        {
            get;
            set;
        }
        
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Connection_ConfigurationRead
        {
            get;
            set;
        }
        
        /// <summary>
        /// Update date.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public DateTime Connection_Date
        {
            get;
            set;
        }
        
        /// <summary>
        /// Serial number.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public UInt64 General_SerialNumber
        {
            // Unsigned 64-bit, so a serial number can never be negative and may be as large as
            // 18446744073709551615.
            get;
            set;
        }
        
        /// <summary>
        /// Equipment type.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public String General_Type
        {
            get;
            set;
        }

        #endregion
    }
}
