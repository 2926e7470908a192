/*
 * Declares OPC UA object type 1015, a value whose content is one String, and whose template
 * constructor copies that string from the template.
 */
using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A TimeTable value.
    ///</summary>
    [UaTypeDefinition(NodeId = 1015, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class TimePeriodsValue : GaldabexEquipmentValue
    {
        #region Constructors
        public TimePeriodsValue()
            : this(null)
        {
        }

        public TimePeriodsValue(TimePeriodsValue template)
            : base(template)
        {
            // The parameterless constructor passes null, so this guard skips the copy and leaves
            // Value unassigned.
            if (template != null)
            {
                // Strings are immutable, so later assignments to template.Value do not reach this
                // instance.
                Value = template.Value;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public String Value
        {
            get;
            set;
        }

        #endregion
    }
}
