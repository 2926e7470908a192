using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// ActionParameter
    /// </summary>
    [Serializable]
    public class ActionParameter
    {
        #region attribute
        /// <summary>
        /// The m_ label.
        /// </summary>
        private string m_Label;

        /// <summary>
        /// The m_ value.
        /// </summary>
        private object m_Value;


        #endregion
        #region methods

        #region Property
        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>The label.</value>
        public String Label
        {
            // Nothing here makes labels unique within an action.
            get { return m_Label; }
            set { m_Label = value; }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public object Value
        {
            // Any object is accepted, and value types are boxed. The reader must know the expected
            // type to cast it back.
            get { return m_Value; }
            set { m_Value = value; }
        }
        #endregion

        #endregion
    }
}
