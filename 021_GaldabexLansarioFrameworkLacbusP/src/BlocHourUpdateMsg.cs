/*
 * Block carrying the date and time to apply as a clock update. It is valid only once UpdateDate
 * differs from DateTime.MinValue, the value the constructor sets.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocHourUpdateMsg : BlocDataMsg
    {
        #region Variables
        // Date for updating hour
        private DateTime m_UpdateDate;
        #endregion

        #region Property
        public DateTime UpdateDate
        {
            get
            {
                return m_UpdateDate;
            }
            set
            {
                m_UpdateDate = value;
            }

        }

        public override Boolean IsValid
        {
            get
            {
                return (m_UpdateDate != DateTime.MinValue);
            }
        }
        #endregion

        #region Constructor

        public BlocHourUpdateMsg()
        {
            // Starting unset means AddData rejects the block until a date is given.
            m_UpdateDate = DateTime.MinValue;
        }

        #endregion
    }
}
