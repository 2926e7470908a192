/*
 * Declares OPC UA object type 1010 with two boolean flags, CfgError and CfgReceived, that are set
 * and read as separate values; nothing in the class ties one to the other, so both can be true or
 * both false at once.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Galdabex WorkShop.
    ///</summary>
    [UaTypeDefinition(NodeId = 1010, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexGlobal : BaseObjectModel
    {
        #region Constructors
        public GaldabexGlobal()
            : this(null)
        {
        }

        /// <summary>
        /// Only forwards template; neither flag is copied here.
        /// </summary>
        public GaldabexGlobal(GaldabexGlobal template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool CfgError
        {
            get;
            set;
        }
        
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool CfgReceived
        {
            get;
            set;
        }

        #endregion
    }
}
