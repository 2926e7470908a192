using System;
using Galdabex.Lansario.Framework.Distributor;
using Galdabex.Lansario.Framework.Common.Interfaces;


namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Communication ethernet card.
    /// </summary>
    [Serializable]
    public class EthernetCard : CommunicationCard
    {
        #region Attributes
        /// <summary>
        /// -2 marks a card not yet stored; there is no setter on this class.
        /// </summary>
        private int m_Id = -2;
        /// <summary>
        /// New cards start with this fixed address, mask and gateway, so two unedited cards get the
        /// same address.
        /// </summary>
        private string m_IPAddress = "192.168.0.1";
        private string m_Mask = "255.255.255.0";
        private string m_Gateway = "192.168.0.1";
        private string m_PrimaryDNS = "0.0.0.0";
        private string m_SecondaryDNS = "0.0.0.0";
        /// <summary>
        /// Every new card starts with this administrator password until it is changed.
        /// </summary>
        private string m_Password = "ADMINI";
        #endregion

        #region Getters/Setters

        /// <summary>
        /// Gets the card unique identifier. Returns NoItem if card is a new card.
        /// </summary>
        public int Id
        {
            get { return m_Id; }
        }

        /// <summary>
        /// Gets and sets the IP address of this card.
        /// </summary>
        public string IPAddress
        {
            get { return m_IPAddress; }
            set { m_IPAddress = value; }
        }

        /// <summary>
        /// Gets and sets the network mask of this card.
        /// </summary>
        public string Mask
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        /// <summary>
        /// Gets and sets the gateway IP address of this card.
        /// </summary>
        public string Gateway
        {
            get { return this.m_Gateway; }
            set { this.m_Gateway = value; }
        }

        /// <summary>
        /// Gets and sets the primary dns of this card.
        /// </summary>
        public string PrimaryDNS
        {
            get { return this.m_PrimaryDNS; }
            set { this.m_PrimaryDNS = value; }
        }

        /// <summary>
        /// Gets and sets the secondary dns of this card.
        /// </summary>
        public string SecondaryDNS
        {
            get { return this.m_SecondaryDNS; }
            set { this.m_SecondaryDNS = value; }
        }

        /// <summary>
        /// Gets and sets the administrator password of this card.
        /// </summary>
        public string Password
        {
            get { return this.m_Password; }
            set { this.m_Password = value; }
        }

        #endregion
    }
}
