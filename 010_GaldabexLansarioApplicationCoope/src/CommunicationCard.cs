using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// CommunicationCard
    /// </summary>
    [Serializable]
    public abstract class CommunicationCard
    {
        private FrontEnd m_FrontEnd;
        private int m_NbSetfrontEnd;

        /// <summary>
        /// Gets and sets the front end
        /// of the Communication Card
        /// </summary>
        public FrontEnd FrontEnd
        {
            get
            {
                return m_FrontEnd;
            }
            set
            {
                // Null detaches. When there is no current front end, any value attaches. Assigning
                // the same front end again does nothing.
                if (value == null || m_FrontEnd == null)
                {
                    if (m_FrontEnd != null)
                    {
                        FrontEnd toBeRemoved = m_FrontEnd;
                        // Cleared before the call, so if RemoveCommunicationCards sets FrontEnd
                        // back to null, this setter finds no current front end and does not
                        // recurse.
                        m_FrontEnd = null;
                        toBeRemoved.RemoveCommunicationCards(this);
                    }
                    if (value != null)
                    {
                        m_FrontEnd = value;
                        return;
                    }
                }
                else if (!ReferenceEquals(value, m_FrontEnd))
                {
                    m_NbSetfrontEnd++;
                    // The first assignment of a different front end is silently ignored and the
                    // card stays where it is; every later one throws. The count is never reset,
                    // even after the card is detached.
                    if (m_NbSetfrontEnd <= 1)
                    {
                        return;
                    }
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Sets and gets the number in network
        /// of the Communication Card
        /// </summary>
        public int NumberInNetwork { get; set; }

        /// <summary>
        /// Sets and gets the label
        /// of the Communication Card
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Sets and gets the position
        /// of the Communication Card
        /// </summary>
        public RackSlots Position { get; set; }

        /// <summary>
        /// Gets the id of the CommunicationCard.
        /// </summary>
        public int Id { get; private set; } = -2;

        /// <summary>
        /// Sets the type of the CommunicationCard.
        /// </summary>
        public string Type { get; set; }
    }
}
