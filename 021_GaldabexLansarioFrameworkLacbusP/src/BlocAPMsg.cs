/*
 * Carries one numbered period as a block in the tree rooted at BlocDataMsg, plus a separate Date.
 * The start and the stop are each split into day, month, hour and minute bytes. The bytes are
 * plain storage with no range or ordering check, and IsValid is always true, so a start after its
 * stop or an hour of 25 is accepted as is. Callers must recognise the constructor defaults
 * themselves.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocAPMsg : BlocDataMsg
    {
        #region Private Attributs
        private Int32 m_Number;
        /// <summary>
        /// Not set by the constructor, so it keeps default(DateTime), which equals
        /// DateTime.MinValue.
        /// </summary>
        private DateTime m_Date;

        private byte m_StartDay;
        private byte m_StartMonth;
        private byte m_StartHour;
        private byte m_StartMinute;

        private byte m_StopDay;
        private byte m_StopMonth;
        private byte m_StopHour;
        private byte m_StopMinute;
        #endregion

        #region Public Property
        public Int32 Number
        {
            get
            {
                return m_Number;
            }
            set
            {
                m_Number = value;
            }
        }

        public DateTime Date
        {
            get
            {
                return m_Date;
            }
            set
            {
                m_Date = value;
            }
        }

        public byte StartDay
        {
            get
            {
                return m_StartDay;
            }
            set
            {
                m_StartDay = value;
            }
        }

        public byte StartMonth
        {
            get
            {
                return m_StartMonth;
            }
            set
            {
                m_StartMonth = value;
            }
        }

        public byte StartHour
        {
            get
            {
                return m_StartHour;
            }
            set
            {
                m_StartHour = value;
            }
        }

        public byte StartMinute
        {
            get
            {
                return m_StartMinute;
            }
            set
            {
                m_StartMinute = value;
            }
        }

        public byte StopDay
        {
            get
            {
                return m_StopDay;
            }
            set
            {
                m_StopDay = value;
            }
        }

        public byte StopMonth
        {
            get
            {
                return m_StopMonth;
            }
            set
            {
                m_StopMonth = value;
            }
        }

        public byte StopHour
        {
            get
            {
                return m_StopHour;
            }
            set
            {
                m_StopHour = value;
            }
        }

        public byte StopMinute
        {
            get
            {
                return m_StopMinute;
            }
            set
            {
                m_StopMinute = value;
            }
        }

        /// <summary>
        /// Always true, so BlocDataMsg.AddData accepts this block even while every start and stop
        /// field still holds its constructor default.
        /// </summary>
        public override Boolean IsValid
        {
            get
            {
                return true;
            }
        }
        #endregion

        // Constructeur
        public BlocAPMsg()
            : base()
        {
            // Day and month start at 0, which no calendar date uses. Hours start at 24 and minutes
            // at 60, one past the last clock values 23 and 59, so none of the defaults forms a
            // real date or time of day.
            Number = 0;

            StartDay = 0;
            StartMonth = 0;
            StartHour = 24;
            StartMinute = 60;

            StopDay = 0;
            StopMonth = 0;
            StopHour = 24;
            StopMinute = 60;
        }
    }
}
