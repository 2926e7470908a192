using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A Galdabex Control Key.
    ///</summary>
    [UaTypeDefinition(NodeId = 1009, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexControlKey : BaseObjectModel
    {
        #region Constructors
        /// <summary>
        /// The parameterless constructor passes a null template, so the base model is built without
        /// copying from another instance.
        /// </summary>
        public GaldabexControlKey()
            : this(null)
        {
        }

        /// <summary>
        /// Passes the template to the base model, which uses it to seed this instance.
        /// </summary>
        public GaldabexControlKey(GaldabexControlKey template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Each property marked with UaInstanceDeclaration maps to a child node of type 1009 in the
        /// model namespace, so renaming one breaks that mapping.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Exist
        {
            get;
            set;
        }
        
        /// <summary>
        /// The expiry date for the WorkShop.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public DateTime ExpiryDate
        {
            // DateTime defaults to DateTime.MinValue until set, so a key that was never loaded
            // shows that date rather than no date.
            get;
            set;
        }
        
        /// <summary>
        /// The maximum number of data logger.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public UInt16 MaxNumberOfDataLogger
        {
            // UInt16 limits this to 0 to 65535; a count beyond that cannot be held.
            get;
            set;
        }
        
        /// <summary>
        /// The maximum number of telecontrol rtu.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public UInt16 MaxNumberOfTelecontrolRTU
        {
            get;
            set;
        }
        
        /// <summary>
        /// The maximum version number for the WorkShop.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public String MaxVersionNumber
        {
            get;
            set;
        }
        
        /// <summary>
        /// The number of data logger.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public UInt16 NumberOfDataLogger
        {
            // Also UInt16, so the current count and its maximum share the same range and can be
            // compared directly.
            get;
            set;
        }
        
        /// <summary>
        /// The number of telecontrol rtu.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public UInt16 NumberOfTelecontrolRTU
        {
            get;
            set;
        }
        
        /// <summary>
        /// The node name in the address space comes from this property name, so clients depend on
        /// it as written.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool UploadDLConfiguration
        {
            get;
            set;
        }

        #endregion
    }
}
