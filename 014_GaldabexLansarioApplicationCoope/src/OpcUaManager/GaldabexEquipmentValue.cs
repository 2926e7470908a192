/*
 * Declares OPC UA object type 1005, the common base from which LogicalValue, NumericValue,
 * TimePeriodsValue and UniversalPeriodsValue derive; it has no properties and only forwards the
 * optional template to BaseObjectModel.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A Galdabex equipment value.
    ///</summary>
    [UaTypeDefinition(NodeId = 1005, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class GaldabexEquipmentValue : BaseObjectModel
    {
        #region Constructors
        public GaldabexEquipmentValue()
            : this(null)
        {
        }

        public GaldabexEquipmentValue(GaldabexEquipmentValue template)
            : base(template)
        {
        }
        #endregion
    }
}
