/*
 * Action describes a named call: a module name, a method name and a list of ActionParameter label
 * and value pairs. Parameters change only through the add and remove methods and are read through
 * a read-only view of the same list. The IMessage members and Identifier throw
 * NotSupportedException, so code that handles an Action as a general message must not call them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Galdabex.Lansario.Framework.Common.Interfaces;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    [Serializable]
    public class Action : IMessage
    {
        #region IMessage Members

        /// <summary>
        /// Always throws NotSupportedException and does not compare the compared and updated
        /// messages.
        /// </summary>
        public bool UpdateWithDiff(IMessage compared, IMessage updated)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException instead of returning a copy.
        /// </summary>
        public object CloneExploitation()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region attribute

        /// <summary>
        /// The m_ moduleName.
        /// </summary>
        private string m_ModuleName;

        /// <summary>
        /// The m_ methodeName.
        /// </summary>
        private string m_MethodName;


        #region Parameters


        /// <summary>
        /// Backing list for Parameters and the only list that the add and remove methods change.
        /// </summary>
        private List<ActionParameter> m_Parameters = new List<ActionParameter>();
        internal List<ActionParameter> m_OldParameters = new List<ActionParameter>();
        /// <summary>
        /// Cached read-only wrapper, built the first time Parameters is read.
        /// </summary>
        private ReadOnlyCollection<ActionParameter> m_Roparameters;
        #endregion

        #endregion
        #region methods

        #region Property
        #region Property::Parameters

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public ReadOnlyCollection<ActionParameter> Parameters
        {
            get
            {
                if (m_Roparameters == null)
                {
                    // ReadOnlyCollection wraps the list without copying it, so parameters added or
                    // removed later still show through this one cached instance.
                    m_Roparameters = new ReadOnlyCollection<ActionParameter>(m_Parameters);
                }
                return m_Roparameters;
            }
        }

        /// <summary>
        /// Adds the new parameters.
        /// </summary>
        /// <param name="newActionParameter">The new parameters.</param>
        public void AddParameters(ActionParameter newActionParameter)
        {
            if (newActionParameter == null)
            {
                // A null parameter is ignored rather than rejected.
                return;
            }
            // ActionParameter does not override Equals, so Contains compares references: two
            // separate parameters with the same Label and Value can both be added.
            if (!m_Parameters.Contains(newActionParameter))
            {
                m_Parameters.Add(newActionParameter);
            }
        }

        /// <summary>
        /// Removes the parameters.
        /// </summary>
        /// <param name="oldActionParameter">The old parameters.</param>
        public void RemoveParameters(ActionParameter oldActionParameter)
        {
            if (oldActionParameter == null)
            {
                return;
            }
            if ((m_Parameters != null) && m_Parameters.Contains(oldActionParameter))
            {
                m_Parameters.Remove(oldActionParameter);
            }
        }

        /// <summary>
        /// Removes all parameters.
        /// </summary>
        public void RemoveAllParameters()
        {
            if (m_Parameters != null)
            {
                // Clearing the backing list also empties the view that Parameters returns.
                m_Parameters.Clear();
            }
        }

        #endregion


        /// <summary>
        /// Gets or sets the moduleName.
        /// </summary>
        /// <value>The moduleName.</value>
        public string ModuleName
        {
            get { return m_ModuleName; }
            set { m_ModuleName = value; }
        }

        /// <summary>
        /// Gets or sets the methodeName.
        /// </summary>
        /// <value>The methodeName.</value>
        public string MethodName
        {
            get { return m_MethodName; }
            set { m_MethodName = value; }
        }

		/// <summary>
		/// Both accessors throw NotSupportedException, so an Action carries no identifier.
		/// </summary>
		public int Identifier
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

        #endregion

        #endregion

    }
}
