using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Validator;


namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Station front end (comports , ip sockets , lans..).
    /// </summary>
    [Serializable]
    public abstract class FrontEnd
    {
        #region Attributes
        /// <summary>
        /// List of communication card installed on this front-end.
        /// </summary>
        private readonly List<CommunicationCard> m_CommunicationCards = new List<CommunicationCard>();
        /// <summary>
        /// Stored cards that were removed are kept here so that their deletion can be carried out
        /// later.
        /// </summary>
        internal List<CommunicationCard> m_OldCommunicationCards = new List<CommunicationCard>();
        private int m_Id = -2;
        /// <summary>
        /// A new front end starts with the label PCCom, PC number 1 and auto config PC number 2.
        /// </summary>
        private string m_Label = "PCCom";
        private string m_Type;
        private int m_PCNumber = 1;
        private int m_AutoConfigPCNumber = 2;
        private ReadOnlyCollection<CommunicationCard> m_RocommunicationCards;

        private bool m_Exploitation;

        #region TMd
        /// <summary>
        /// When set, every write through Add, Remove, RemoveAll and the setters below throws
        /// NotSupportedException; reads still work.
        /// </summary>
        private bool m_ReadOnly;
        #endregion
        #endregion

        #region Getters/Setters
        public bool Exploitation
        {
            get { return m_Exploitation; }
            set { m_Exploitation = value; }
        }

        #region TMD
        public bool ReadOnly
        {
            get { return m_ReadOnly; }
            set { m_ReadOnly = value; }
        }
        #endregion
        #endregion

        #region Abstract methods

        public abstract object Clone();

        #endregion

        #region General operations

        #region Communication cards items collection operations

        public ReadOnlyCollection<CommunicationCard> CommunicationCards
        {
            get
            {
                // The wrapper is built once over the live list, so it always shows the current
                // cards.
                if (m_RocommunicationCards == null)
                {
                    m_RocommunicationCards = new ReadOnlyCollection<CommunicationCard>(m_CommunicationCards);
                }
                return m_RocommunicationCards;
            }
        }

        /// <summary>
        /// Adds a new <see cref="CommunicationCard"/> to the front end.
        /// </summary>
        /// <param name="newCommunicationCard">New CommunicationCard.</param>
        /// <exception cref="NotSupportedException">
        /// Thrown if front end is read only
        /// </exception>
        public void AddCommunicationCards(CommunicationCard newCommunicationCard)
        {
            if (newCommunicationCard == null)
                return;

            #region Control memory consumption
            // The check sits after the null test, so a null card returns quietly even on a
            // read-only front end.
            if (ReadOnly) throw new System.NotSupportedException();
            #endregion

            // A card that already belongs to another front end is not listed: the card's setter
            // does not move it.
            if (!m_CommunicationCards.Contains(newCommunicationCard) && (newCommunicationCard.FrontEnd == null || newCommunicationCard.FrontEnd == this))
            {
                m_CommunicationCards.Add(newCommunicationCard);
                // The back link is set only when it differs, which ends any mutual call with the
                // card's FrontEnd setter.
                if (newCommunicationCard.FrontEnd != this)
                {
                    newCommunicationCard.FrontEnd = this;
                }

                // If card is already created remove it of Old(Use for create an delete)
                CommunicationCard card = m_OldCommunicationCards.Find(
                                        x => (newCommunicationCard.GetType().IsAssignableFrom(x.GetType()) && (x.Id == newCommunicationCard.Id)));
                // Adding back a card that matches a pending deletion by type and Id cancels that
                // deletion.
                if (card != null)
                {
                    m_OldCommunicationCards.Remove(card);
                }
            }
        }

        /// <summary>
        /// Removes a <see cref="CommunicationCard"/> from the front end.
        /// </summary>
        /// <param name="oldCommunicationCard">CommunicationCard to remove.</param>
        /// <exception cref="NotSupportedException">
        /// Thrown if front end is read only
        /// </exception>
        public void RemoveCommunicationCards(CommunicationCard oldCommunicationCard)
        {
            if (oldCommunicationCard == null)
                return;

            #region Control memory consumption
            if (ReadOnly) throw new System.NotSupportedException();
            #endregion

            if (m_CommunicationCards != null && m_CommunicationCards.Contains(oldCommunicationCard))
            {
                m_CommunicationCards.Remove(oldCommunicationCard);
                // Clearing the back link may call back in, and the Contains check above makes that
                // call a no-op.
                oldCommunicationCard.FrontEnd = null;

                // Cards with Id -2 were never stored, so nothing is queued for them.
                if (oldCommunicationCard.Id != -2)
                {
                    m_OldCommunicationCards.Add(oldCommunicationCard);
                }
            }
        }

        /// <summary>
        /// Removes all <see cref="CommunicationCard"/> to the front end.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// Thrown if front end is read only
        /// </exception>
        public void RemoveAllCommunicationCards()
        {
            #region Control memory consumption
            if (ReadOnly) throw new System.NotSupportedException();
            #endregion

            if (m_CommunicationCards != null)
            {
                List<CommunicationCard> removedCommunicationCards = new List<CommunicationCard>(m_CommunicationCards);
                // Stored cards are queued before Clear, since after it they can no longer be
                // found.
                foreach (CommunicationCard card in m_CommunicationCards)
                {
                    if (card.Id != -2)
                    {
                        m_OldCommunicationCards.Add(card);
                    }
                }
                m_CommunicationCards.Clear();
                // This clears the back link of only the cards just removed, stored or not, and
                // leaves those queued by earlier calls untouched.
                foreach (CommunicationCard card in removedCommunicationCards)
                {
                    card.FrontEnd = null;
                }
            }
        }

        #endregion
        #endregion


        #region Getters/Setters

        /// <summary>
        /// Gets and sets the Id.
        /// </summary>
        public int Id
        {
            get { return m_Id; }
            set
            {
                #region Control memory consumption
                // The Id can be set here, unlike on the cards, but only while the front end is
                // writable.
                if (ReadOnly) throw new System.NotSupportedException();
                #endregion
                m_Id = value;
            }
        }

        /// <summary>
        /// Gets and sets the label.
        /// </summary>
        public string Label
        {
            get { return m_Label; }
            set
            {
                #region Control memory consumption
                if (ReadOnly) throw new System.NotSupportedException();
                #endregion
                m_Label = value;
            }
        }
        /// <summary>
        /// Gets and sets the Information type.
        /// </summary>
        public string Type
        {
            get { return m_Type; }
            set
            {
                #region Control memory consumption
                if (ReadOnly) throw new System.NotSupportedException();
                #endregion
                m_Type = value;
            }
        }

        /// <summary>
        /// Number of PC
        /// </summary>
        public int PCNumber
        {
            get { return m_PCNumber; }
            set
            {
                #region Control memory consumption
                if (ReadOnly) throw new System.NotSupportedException();
                #endregion
                m_PCNumber = value;
            }
        }

        /// <summary>
        /// Number of auto config PC
        /// </summary>
        public int AutoConfigPCNumber
        {
            get { return m_AutoConfigPCNumber; }
            set
            {
                #region Control memory consumption
                if (ReadOnly) throw new System.NotSupportedException();
                #endregion
                m_AutoConfigPCNumber = value;
            }
        }
        #endregion

    }
}
