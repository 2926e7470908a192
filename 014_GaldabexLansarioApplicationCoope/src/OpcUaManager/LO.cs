/*
 * Declares OPC UA object type 1004, a logical output derived from LogicalValue; it adds a Locked
 * flag to the same Value and historic HValue booleans that LI has.
 */
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// An logical output.
    ///</summary>
    [UaTypeDefinition(NodeId = 1004, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class LO : LogicalValue
    {
        #region Constructors
        public LO()
            : this(null)
        {
        }

        /// <summary>
        /// Passes template up the chain without copying Value, HValue or Locked here.
        /// </summary>
        public LO(LO template)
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
        /// If true, you cannot determine manually the logical output.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Locked
        {
            // Locked is only stored; no setter in this class checks it, so this code does not
            // refuse a write to Value while Locked is true.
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
