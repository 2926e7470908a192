using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Internal block carrying a single RTU communication delay. Int32.MinValue marks it unset, so
    /// the parameterless form is invalid, while any other delay, 0 included, makes IsValid true.
    /// </summary>
    class BlocInterrogationRtuMsg : BlocDataMsg
    {
        #region Private Attributs
        private Int32 m_RtuComDelay;
        #endregion

        #region Public Attributs
        public Int32 RtuComDelay
        {
            get
            {
                return m_RtuComDelay;
            }
            set
            {
                m_RtuComDelay = value;
            }
        }

        public override Boolean IsValid
        {
            get
            {
                if (m_RtuComDelay != Int32.MinValue)
                    return true;

                return false;
            }
        }
        #endregion

        #region Constructor
        public BlocInterrogationRtuMsg()
        {
            m_RtuComDelay = Int32.MinValue;
        }

        /// <summary>
        /// Passing Int32.MinValue gives an invalid block, just as the parameterless constructor
        /// does.
        /// </summary>
        public BlocInterrogationRtuMsg(Int32 comdelay)
        {
            m_RtuComDelay = comdelay;
        }
        #endregion
    }
}
