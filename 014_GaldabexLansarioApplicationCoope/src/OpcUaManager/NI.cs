/*
 * Declares OPC UA object type 1008, a numeric input derived from NumericValue, with the current
 * Value and the historic HValue held as Double.
 */
using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A numeric input.
    ///</summary>
    [UaTypeDefinition(NodeId = 1008, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class NI : NumericValue
    {
        #region Constructors
        public NI()
            : this(null)
        {
        }

        /// <summary>
        /// Forwards template up to BaseObjectModel and copies neither Double here.
        /// </summary>
        public NI(NI template)
            : base(template)
        {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The historic value.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public Double HValue
        {
            get;
            set;
        }
        
        /// <summary>
        /// Value.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public Double Value
        {
            // Being Double, Value can hold NaN or infinity; nothing here limits its range.
            get;
            set;
        }

        #endregion
    }
}
