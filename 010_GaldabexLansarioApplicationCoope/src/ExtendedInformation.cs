using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Extension of an information (transmission settings, diagnostic...). Information and
    /// Information.ExtendedInformation are the two ends of one link: setting either sets the other.
    /// </summary>
    [Serializable]
    public abstract class ExtendedInformation
    {
        public abstract int Id { get; }

        private Information m_Information;

        public Information Information
        {
            get { return m_Information; }
            set
            {
                m_Information = value;
                if (value != null && value.ExtendedInformation != this)
                {
                    value.ExtendedInformation = this;
                }
            }
        }
    }
}
