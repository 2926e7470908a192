/*
 * Declares OPC UA object type 1016, built like TimePeriodsValue: a single String Value that the
 * template constructor copies from a non-null template after the base constructor runs.
 */
using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// An UniversalTimeTable value.
    ///</summary>
    [UaTypeDefinition(NodeId = 1016, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class UniversalPeriodsValue : GaldabexEquipmentValue
    {
        #region Constructors
        public UniversalPeriodsValue()
            : this(null)
        {
        }

        public UniversalPeriodsValue(UniversalPeriodsValue template)
            : base(template)
        {
            // Reached with null from the parameterless constructor; the guard then skips the copy
            // and leaves Value unassigned.
            if (template != null)
            {
                // Strings are immutable, so reassigning template.Value afterwards leaves this copy
                // unchanged.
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
