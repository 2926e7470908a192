using System;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Galdabex.Lansario.Framework.Validator;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines all informations relative a PLStation.
    /// </summary>
    [Serializable]
    [HasSelfValidation]
    public class PLStation : ExploitableStation
    {
        #region Fields
        /// <summary>
        /// The m_PLSupport :
        /// </summary>
        private List<PLSupport> m_PLSupport = new List<PLSupport>();
        internal List<PLSupport> m_OldPLSupport = new List<PLSupport>();
        private ReadOnlyCollection<PLSupport> m_RopLSupport;
        private bool m_IsNewPL;
        private Protocol m_Protocol;
        private CommunicationModel m_CommunicationModel;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor by default.
        /// </summary>
        public PLStation()
        {
        }
        #endregion

        #region Properties
        public CommunicationModel CommunicationModel
        {
            get { return m_CommunicationModel; }
            set { m_CommunicationModel = value; }
        }

        #region PLSupport

        /// <summary>
        /// Gets the PLSupports.
        /// </summary>
        /// <value>The PLSupports.</value>
        public ReadOnlyCollection<PLSupport> PLSupport
        {
            // The wrapper is built once and views the live list, so supports added or removed
            // later show through this same instance.
            get
            {
                if (m_RopLSupport == null)
                {
                    m_RopLSupport = new ReadOnlyCollection<PLSupport>(m_PLSupport);
                }
                return m_RopLSupport;
            }
        }

        /// <summary>
        /// Adds the new PLSupport.
        /// </summary>
        /// <param name="newPLSupport">The new PLSupport.</param>
        public void AddPLSupport(PLSupport newPLSupport)
        {
            // A null support is ignored rather than rejected.
            if (newPLSupport == null)
            {
                return;
            }
            // A support already in the list is skipped. If the PLStation setter of the support
            // calls back into this method, this check ends the round trip.
            if (!m_PLSupport.Contains(newPLSupport))
            {
                m_PLSupport.Add(newPLSupport);
                // The back reference is set only when it differs, so a support already pointing at
                // this station is not assigned again.
                if (newPLSupport.PLStation != this)
                {
                    newPLSupport.PLStation = this;
                }
            }
        }

        /// <summary>
        /// Removes the PLSupport.
        /// </summary>
        /// <param name="oldPLSupport">The old PLSupport.</param>
        public void RemovePLSupport(PLSupport oldPLSupport)
        {
            if (oldPLSupport == null)
            {
                return;
            }
            if ((m_PLSupport != null) && m_PLSupport.Contains(oldPLSupport))
            {
                m_PLSupport.Remove(oldPLSupport);
                // Clearing the back reference keeps the support from pointing at a station that no
                // longer lists it.
                oldPLSupport.PLStation = null;
            }
        }

        /// <summary>
        /// Removes all PLSupports.
        /// </summary>
        public void RemoveAllPLSupport()
        {
            // Only the list is emptied here; the PLStation reference of each support is left as it
            // is.
            if (m_PLSupport != null)
            {
                m_PLSupport.Clear();
            }
        }

        #endregion PLSupport

        #region IsNewPL
        /// <summary>
        /// Gets or sets a value indicating whether this instance is a new PL.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is new PL; otherwise, <c>false</c>.
        /// </value>
        public bool IsNewPL
        {
            get { return m_IsNewPL; }
            set { m_IsNewPL = value; }
        }
        #endregion

        #region Protocol

        /// <summary>
        /// Gets or sets the protocol.
        /// </summary>
        /// <value>The protocol.</value>
        public Protocol Protocol
        {
            get { return m_Protocol; }
            set { m_Protocol = value; }
        }

        #endregion
        #endregion
    }
}
