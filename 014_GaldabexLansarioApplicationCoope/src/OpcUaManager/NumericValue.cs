/*
 * Declares OPC UA object type 1006, the shared base of NI and NO; it adds no properties between
 * GaldabexEquipmentValue and those two classes.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A numeric value.
    ///</summary>
    [UaTypeDefinition(NodeId = 1006, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class NumericValue : GaldabexEquipmentValue
    {
        #region Constructors
        public NumericValue()
            : this(null)
        {
        }

        public NumericValue(NumericValue template)
            : base(template)
        {
        }
        #endregion
    }
}
