/*
 * Declares OPC UA object type 1003, a logical input derived from LogicalValue, which holds the
 * current Value and the historic HValue as two independent booleans.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A logical input.
    ///</summary>
    [UaTypeDefinition(NodeId = 1003, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class LI : LogicalValue
    {
        #region Constructors
        public LI()
            : this(null)
        {
        }

        /// <summary>
        /// Forwards template up through LogicalValue and GaldabexEquipmentValue to BaseObjectModel;
        /// unlike TimePeriodsValue, it does not copy Value or HValue itself.
        /// </summary>
        public LI(LI template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The historic value.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool HValue
        {
            get;
            set;
        }
        
        /// <summary>
        /// Value.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Value
        {
            get;
            set;
        }

        #endregion
    }
}
