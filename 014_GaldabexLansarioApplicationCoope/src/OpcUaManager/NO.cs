/*
 * Declares OPC UA object type 1014, a numeric output derived from NumericValue; it mirrors LO,
 * with Double Value and HValue plus a Locked flag.
 */
using System;
using NormeTra.UaServer;
using NormeTra.UaBase;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// A numeric output.
    ///</summary>
    [UaTypeDefinition(NodeId = 1014, NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
    public class NO : NumericValue
    {
        #region Constructors
        public NO()
            : this(null)
        {
        }

        /// <summary>
        /// Only forwards template; Value, HValue and Locked are not copied in this constructor.
        /// </summary>
        public NO(NO template)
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
        /// If true, you cannot determine manually the numeric output.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public bool Locked
        {
            // Locked is a plain stored flag; the Value setter below does not consult it, so any
            // lock must be enforced by the code that writes Value.
            get;
            set;
        }
        
        /// <summary>
        /// Value.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://galdabex/Lansario/STFOpcModel/")]
        public Double Value
        {
            get;
            set;
        }

        #endregion
    }
}
