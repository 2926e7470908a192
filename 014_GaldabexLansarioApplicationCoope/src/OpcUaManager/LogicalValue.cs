/*
 * Declares OPC UA object type 1002, the common base of LI and LO; it adds no properties between
 * GaldabexEquipmentValue and those two classes.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A logical value.
    ///</summary>
    [UaTypeDefinition(NodeId = 1002, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class LogicalValue : GaldabexEquipmentValue
    {
        #region Constructors
        public LogicalValue()
            : this(null)
        {
        }

        public LogicalValue(LogicalValue template)
            : base(template)
        {
        }
        #endregion
    }
}
