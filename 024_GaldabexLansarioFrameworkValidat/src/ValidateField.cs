using System.Collections.Generic;

namespace Galdabex.Lansario.Framework.Validator
{
    /// <summary>
    /// Classe de base pour valider une propriété.
    /// </summary>
    public class ValidateField<T>
    {
        private T m_Value;
        private IList<string> m_ValidResults;

        public bool IsValid
        {
            get
            {
                // Valid means no message was recorded; every extension adds to this list and
                // returns the same instance, so chained checks accumulate.
                return m_ValidResults.Count == 0;
            }
        }

        public IList<string> ValidResults
        {
            get
            {
                return m_ValidResults;
            }
        }

        public T Value
        {
            get { return m_Value; }
        }

        #region ctor

        /// <summary>
        /// Constructeur par défaut vide
        /// </summary>
        private ValidateField()
        {
            // Results start as an empty list so that extensions can add without a null check.
            m_Value = default(T);
            m_ValidResults = new List<string>();
        }

        /// <summary>
        /// INitialize a <see cref="ValidateField{T}"/>
        /// </summary>
        /// <param name="instance">Valeur à tester</param>
        public ValidateField(T instance)
            : this()
        {
            m_Value = instance;
        }

        #endregion
    }
}
