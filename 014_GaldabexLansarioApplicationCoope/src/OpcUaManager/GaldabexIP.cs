/*
 * Declares OPC UA object type 1011, which holds a single Failed flag as an auto-property in the
 * model namespace; the constructors do nothing beyond passing the optional template to
 * BaseObjectModel.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Galdabex IP.
    ///</summary>
    [UaTypeDefinition(NodeId = 1011, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexIP : BaseObjectModel
    {
        #region Constructors
        public GaldabexIP()
            : this(null)
        {
        }

        public GaldabexIP(GaldabexIP template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Error Flag.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Failed
        {
            get;
            set;
        }

        #endregion
    }
}
