/*
 * Declares OPC UA object type 1007 in the model namespace; it derives from
 * GaldabexGenericEquipment and adds no members, so it exposes only the inherited equipment
 * properties.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A Galdabex data logger.
    ///</summary>
    [UaTypeDefinition(NodeId = 1007, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexDLEquipment : GaldabexGenericEquipment
    {
        #region Constructors
        public GaldabexDLEquipment()
            : this(null)
        {
        }

        public GaldabexDLEquipment(GaldabexDLEquipment template)
            : base(template)
        {
        }
        #endregion
    }
}
