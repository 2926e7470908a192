using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Communication supervision unit dialect.
    /// </summary>
    [Serializable]
    public class CommunicationModel
    {
        #region Attributes
        /// <summary>
        /// -2 marks a unit not yet stored; it stays -2 here because Id has no setter.
        /// </summary>
        private int m_Id = -2;
        private int m_NumberInNetwork;
        private string m_Label;
        /// <summary>
        /// The unit starts on PC number 1 and with an interrogation period of 60 until set
        /// otherwise.
        /// </summary>
        private int m_NumberPC = 1;
        private bool m_AuthenticationPwd;
        private bool m_AuthenticationChallenge;
        private string m_Pwd;
        private bool m_SecuredAuthentication;
        private int m_InterrogationPeriod = 60;
        private bool m_PLIAlarmAcknowledgement = true;
        private bool m_PLISettingDate = true;
        /// <summary>
        /// The live list is held privately so that changes go through the Add and Remove methods,
        /// which keep both sides of the link in step.
        /// </summary>
        private List<MediaSupportType> m_MediaSupportTypes = new List<MediaSupportType>();
        /// <summary>
        /// Media removed from the unit that already have a stored Id are kept here so that their
        /// deletion can be carried out later; new media with Id -2 never enter it.
        /// </summary>
        internal List<MediaSupportType> m_OldMediaSupportTypes = new List<MediaSupportType>();
        #endregion
        #region Operations

        #region Collection comportement
        /// <summary>
        /// list of support using by supervision unit to communicate with station
        /// </summary>
        private ReadOnlyCollection<MediaSupportType> m_RomediaSupportTypes;

        public ReadOnlyCollection<MediaSupportType> MediaSupportTypes
        {
            get
            {
                // The wrapper is built once and wraps the live list, so it shows later adds and
                // removes without being rebuilt.
                if (m_RomediaSupportTypes == null)
                {
                    m_RomediaSupportTypes = new ReadOnlyCollection<MediaSupportType>(m_MediaSupportTypes);
                }
                return m_RomediaSupportTypes;
            }
        }

        /// <summary>
        /// Adds a new <see cref="MediaSupportType"/> to the unit.
        /// </summary>
        /// <param name="newMediaSupportType">New supported transmission media.</param>
        public void AddMediaSupportTypes(MediaSupportType newMediaSupportType)
        {
            if (newMediaSupportType == null)
                return;

            // The Contains check stops the mutual calls between this method and the
            // MediaSupportType.CommunicationModel setter from adding the same item twice.
            if (!m_MediaSupportTypes.Contains(newMediaSupportType))
            {
                m_MediaSupportTypes.Add(newMediaSupportType);
                // The back link is set only when it differs, which ends the recursion started by
                // the setter.
                if (newMediaSupportType.CommunicationModel != this)
                {
                    newMediaSupportType.CommunicationModel = this;
                }

                // If item is already created remove it of Old(Use for create an delete)
                MediaSupportType card = m_OldMediaSupportTypes.Find(
                                        x => (newMediaSupportType.GetType().IsAssignableFrom(x.GetType()) && (x.Id == newMediaSupportType.Id)));
                // Adding back a medium that matches a pending deletion by type and Id cancels that
                // deletion.
                if (card != null)
                {
                    m_OldMediaSupportTypes.Remove(card);
                }
            }
        }

        /// <summary>
        /// Removes a <see cref="MediaSupportType"/> from the supervision unit.
        /// </summary>
        /// <param name="oldMediaSupportType">Transmission media which isn't anymore supported by the supervision unit.</param>
        public void RemoveMediaSupportTypes(MediaSupportType oldMediaSupportType)
        {
            if (oldMediaSupportType == null)
                return;

            // The Contains check makes a second call, coming back from the setter, a no-op.
            if (m_MediaSupportTypes != null && m_MediaSupportTypes.Contains(oldMediaSupportType))
            {
                m_MediaSupportTypes.Remove(oldMediaSupportType);
                // Clearing the back link here calls back into this method, and the Contains check
                // above then stops it.
                oldMediaSupportType.CommunicationModel = null;

                // Media that were never stored have nothing to delete, so they are dropped without
                // being tracked.
                if (oldMediaSupportType.Id != -2)
                {
                    m_OldMediaSupportTypes.Add(oldMediaSupportType);
                }
            }
        }

        /// <summary>
        /// Removes all <see cref="MediaSupportType"/> from the supervision unit.
        /// </summary>
        public void RemoveAllMediaSupportTypes()
        {
            if (m_MediaSupportTypes != null)
            {
                List<MediaSupportType> removedMediaSupportTypes = new List<MediaSupportType>(m_MediaSupportTypes);
                // Stored media are queued for deletion before the list is cleared, since after
                // Clear they can no longer be found.
                foreach (MediaSupportType card in m_MediaSupportTypes)
                {
                    if (card.Id != -2)
                {
                        m_OldMediaSupportTypes.Add(card);
                    }
                }
                m_MediaSupportTypes.Clear();
                // This loop covers only the media just removed, stored or not, and leaves those
                // queued by earlier calls untouched.
                foreach (MediaSupportType card in removedMediaSupportTypes)
                {
                    card.CommunicationModel = null;
                }
            }
        }
        #endregion

        #region Getters/Setters
        /// <summary>
        /// Gets the unique identifier of this communication unit.
        /// </summary>
        public int Id
        {
            get { return m_Id; }
        }


        /// <summary>
        /// Gets and sets the supervision unit's number in network.
        /// </summary>
        public int NumberInNetwork
        {
            get { return m_NumberInNetwork; }
            set { m_NumberInNetwork = value; }
        }

        /// <summary>
        /// Gets and sets the label of this unit.
        /// </summary>
        public string Label
        {
            get { return m_Label; }
            set
            {
                m_Label = value;
            }
        }

        #region
        /// <summary>
        /// Gets and sets the PC number of this unit.
        /// </summary>
        public int NumberPC
        {
            get { return m_NumberPC; }
            set { m_NumberPC = value; }
        }
        #endregion
        #region
        /// <summary>
        /// Gets and sets a value which specifies whether this unit supports password authentication or not.
        /// </summary>  
        public bool AuthenticationPwd
        {
            get { return m_AuthenticationPwd; }
            set { m_AuthenticationPwd = value; }
        }

        /// <summary>
        /// Gets and sets a value which specifies whether this unit supports challenge authentication or not.
        /// </summary>  
        public bool AuthenticationChallenge
        {
            get { return m_AuthenticationChallenge; }
            set { m_AuthenticationChallenge = value; }

        }

        public bool SecuredAuthentication
        {
            get { return m_SecuredAuthentication; }
            set { m_SecuredAuthentication = value; }

        }

        /// <summary>
        /// Gets and sets the password of this unit.
        /// </summary>  
        public string Pwd
        {
            get { return m_Pwd; }
            set { m_Pwd = value; }
        }

        #endregion

        #region
        /// <summary>
        /// Gets and sets the interrogation period of this unit.
        /// </summary>
        public int InterrogationPeriod
        {
            get { return m_InterrogationPeriod; }
            set { m_InterrogationPeriod = value; }
        }
        #endregion

        #region
        /// <summary>
        /// Gets and sets the acknowledgement of alarm.
        /// </summary>
        public bool PLIAlarmAcknowledgement
        {
            get { return m_PLIAlarmAcknowledgement; }
            set { m_PLIAlarmAcknowledgement = value; }
        }
        #endregion
        #region
        /// <summary>
        /// Gets and sets settingDate.
        /// </summary>
        public bool PLISettingDate
        {
            get { return m_PLISettingDate; }
            set { m_PLISettingDate = value; }
        }
        #endregion
        #endregion

        #region Overrides

        /// <summary>
        /// Runs the rules attached to this type through the shared validator and returns the
        /// result.
        /// </summary>
        public ValidateField<CommunicationModel> Validate()
        {
            return ValidatorHandler.Check(this).IsValid();
        }

        #endregion

        #endregion
    }
}
