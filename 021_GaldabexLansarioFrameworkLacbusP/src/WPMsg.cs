/*
 * Models a weekly period: a period number plus an ordered list of day slices, each with a start
 * and stop time. AddWPSlice appends a slice only when it passes its own check, and GetWPSlice
 * reads slices back by index. Both classes mark unset data with a MinValue, and each IsValid
 * reports whether that marker has been replaced.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    using System;
    using System.Collections.Generic;

    public class WPMsg
    {
        private int m_PeriodeNumber;

        public int PeriodeNumber
        {
            get { return this.m_PeriodeNumber; }
            set { this.m_PeriodeNumber = value; }
        }

        private System.Collections.Generic.List<WPSliceMsg> m_SliceTable;

        public System.Collections.Generic.List<WPSliceMsg> SliceTable
        {
            get { return this.m_SliceTable; }
            set { this.m_SliceTable = value; }
        }

        public bool IsValid
        {
            get
            {
                // Needs both a period number other than Int32.MinValue and at least one slice;
                // WPMsg(3) with no slices is still invalid.
                if (this.m_PeriodeNumber != Int32.MinValue && this.m_SliceTable.Count > 0)
                    return true;
                else
                    return false;
            }
        }

        public int WPSliceCount()
        {
            return this.m_SliceTable.Count;
        }

        private DateTime m_Date;

        public DateTime Date
        {
            get { return this.m_Date; }
            set { this.m_Date = value; }
        }

        public WPMsg()
        {
            // Marks the period number as unset, so IsValid stays false until it is assigned.
            this.m_PeriodeNumber = Int32.MinValue;
            this.m_SliceTable = new System.Collections.Generic.List<WPSliceMsg>();
        }

        public WPMsg(int periodNumber)
        {
            this.m_PeriodeNumber = periodNumber;
            this.m_SliceTable = new System.Collections.Generic.List<WPSliceMsg>();
        }

        public bool AddWPSlice(WPSliceMsg wpSlice)
        {
            bool isValid = false;

            // An invalid slice is not stored and the call returns false, leaving the list
            // unchanged.
            if (wpSlice.IsValid)
            {
                this.m_SliceTable.Add(wpSlice);

                isValid = true;
            }
            else
                isValid = false;

            return isValid;
        }

        public WPSliceMsg GetWPSlice(int Index)
        {
            // Out-of-range indexes return null rather than throwing: with two slices, index 2 or
            // -1 gives null.
            if (Index >= 0 && Index < this.WPSliceCount())
                return  this.m_SliceTable[Index];
            else
                return null;
        }
    }

    public class WPSliceMsg
    {
        private DayOfWeek m_DayOfWeek;

        public DayOfWeek DayOfWeek
        {
            get { return this.m_DayOfWeek; }
            set { this.m_DayOfWeek = value; }
        }

        private TimeSpan m_StartTime;

        public TimeSpan StartTime
        {
            get { return this.m_StartTime; }
            set { this.m_StartTime = value; }
        }

        private TimeSpan m_StopTime;

        public TimeSpan StopTime
        {
            get { return this.m_StopTime; }
            set { this.m_StopTime = value; }
        }

        public bool IsValid
        {
            get
            {
                // Only checks that both times were set; a slice whose start is after its stop
                // still passes.
                if (this.m_StartTime != TimeSpan.MinValue && this.m_StopTime != TimeSpan.MinValue)
                    return true;
                else
                    return false;
            }
        }

        public WPSliceMsg()
        {
            // Both times start at TimeSpan.MinValue, so a slice from this constructor is invalid
            // until both are assigned.
            m_DayOfWeek = DayOfWeek.Monday;
            m_StartTime = TimeSpan.MinValue;
            m_StopTime = TimeSpan.MinValue;
        }

        public WPSliceMsg(DayOfWeek day, TimeSpan startTime, TimeSpan stopTime)
        {
            this.m_DayOfWeek = day;
            this.m_StartTime = startTime;
            this.m_StopTime = stopTime;
        }

        public WPSliceMsg(DayOfWeek day, int startHour, int startMinute, int stopHour, int stopMinute)
        {
            this.m_DayOfWeek = day;
            // Seconds are fixed at 0, and the TimeSpan constructor carries overflow into larger
            // units: (8, 30) gives 08:30:00, while (25, 0) gives one day and one hour.
            this.m_StartTime = new TimeSpan(startHour, startMinute, 0);
            this.m_StopTime = new TimeSpan(stopHour, stopMinute, 0);
        }
    }
}
