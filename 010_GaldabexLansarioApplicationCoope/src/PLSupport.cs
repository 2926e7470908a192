using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// A communication link of a PL station (IP address, retries, minimum interval).
    /// </summary>
    [Serializable]
    public class PLSupport
    {
        private PLStation m_PLStation;

        public string IPAdress { get; set; }

        public int NbRetry { get; set; }

        public int MinimumCommunicationInterval { get; set; }

        /// <summary>
        /// Gets or sets the owning station; setting it lists the support in the station.
        /// </summary>
        public PLStation PLStation
        {
            get { return m_PLStation; }
            set
            {
                m_PLStation = value;
                if (value != null)
                {
                    value.AddPLSupport(this);
                }
            }
        }
    }
}
