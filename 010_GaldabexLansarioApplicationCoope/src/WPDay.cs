/*
 * WPDay is one day of a WeeklyPeriod and owns a list of WPTimeSlice entries. Both links are
 * two-way: the list methods set each slice's WeeklyPeriodDay, the slice setter calls back into
 * them, and the WeeklyPeriod setter here does the same with the period's day methods. Each side
 * ends the loop through a Contains or null check. A slice whose Id is not -2 is recorded in
 * m_OldWeeklyPeriodTimeSlices when it leaves the day, and dropped from that list again when it is
 * re-added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines all informations relative the weeklyperiod days of each station.
    /// </summary>
    [Serializable]
    public class WPDay
    {
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;
        private DayOfWeek m_DayOfWeek;
        private WeeklyPeriod m_WeeklyPeriod;
        private int m_NbSetweeklyPeriod;
        #region WeeklyPeriodTimeSlice

        /// <summary>
        /// Holds removed slices whose Id differs from -2. A slice still at its initial -2 is never
        /// recorded here.
        /// </summary>
        internal List<WPTimeSlice> m_OldWeeklyPeriodTimeSlices = new List<WPTimeSlice>();

        /// <summary>
        /// The m_ weeklyPeriodTimeSlices.
        /// </summary>
        private readonly List<WPTimeSlice> m_WeeklyPeriodTimeSlices = new List<WPTimeSlice>();

        /// <summary>
        /// Cached wrapper over the slice list, built on first read. It shares the list, so later
        /// changes show through it.
        /// </summary>
        private ReadOnlyCollection<WPTimeSlice> m_RoweeklyPeriodTimeSlices;
        #endregion

        #region Property

        #region Property::WeeklyPeriodTimeSlices
        /// <summary>
        /// Gets the weeklyPeriodTimeSlices.
        /// </summary>
        /// <value>The weeklyPeriodTimeSlices.</value>
        public ReadOnlyCollection<WPTimeSlice> WeeklyPeriodTimeSlices
        {
            get
            {
                if (m_RoweeklyPeriodTimeSlices == null)
                {
                    m_RoweeklyPeriodTimeSlices = new ReadOnlyCollection<WPTimeSlice>(m_WeeklyPeriodTimeSlices);
                }
                return m_RoweeklyPeriodTimeSlices;
            }
        }
        #endregion

        /// <summary>
        /// Adds the new weeklyPeriodTimeSlices.
        /// </summary>
        /// <param name="newWPTimeSlice">The new weeklyPeriodTimeSlices.</param>
        public void AddWeeklyPeriodTimeSlices(WPTimeSlice newWPTimeSlice)
        {
            if (newWPTimeSlice == null)
            {
                return;
            }
            // A slice that already belongs to another day is not listed: the WPTimeSlice setter
            // does not move it.
            if (!m_WeeklyPeriodTimeSlices.Contains(newWPTimeSlice) && (newWPTimeSlice.WeeklyPeriodDay == null || newWPTimeSlice.WeeklyPeriodDay == this))
            {
                m_WeeklyPeriodTimeSlices.Add(newWPTimeSlice);
                if (newWPTimeSlice.WeeklyPeriodDay != this)
                {
                    // The slice setter sees no current day, stores this one and calls back here.
                    // Contains now succeeds, so the call ends.
                    newWPTimeSlice.WeeklyPeriodDay = this;
                }

                // Matches on Id and on a type that the new slice's type can hold. Re-adding a
                // slice with Id 5 drops an old entry with Id 5, while a slice at -2 never matches
                // because such slices are never recorded.
                WPTimeSlice obj = m_OldWeeklyPeriodTimeSlices.Find(delegate(WPTimeSlice x) { return (newWPTimeSlice.GetType().IsAssignableFrom(x.GetType()) && (x.Id == newWPTimeSlice.Id)); });
                if (obj != null)
                {
                    m_OldWeeklyPeriodTimeSlices.Remove(obj);
                }
            }
        }

        /// <summary>
        /// Removes the weeklyPeriodTimeSlices.
        /// </summary>
        /// <param name="oldWPTimeSlice">The old weeklyPeriodTimeSlices.</param>
        public void RemoveWeeklyPeriodTimeSlices(WPTimeSlice oldWPTimeSlice)
        {
            if (oldWPTimeSlice == null)
            {
                return;
            }
            if ((m_WeeklyPeriodTimeSlices != null) && m_WeeklyPeriodTimeSlices.Contains(oldWPTimeSlice))
            {
                // Removing the slice from the list before clearing its day makes the setter's call
                // back into this method fail the Contains check. The slice is therefore recorded
                // in the old list only once.
                m_WeeklyPeriodTimeSlices.Remove(oldWPTimeSlice);
                oldWPTimeSlice.WeeklyPeriodDay = null;

                if (oldWPTimeSlice.Id != -2)
                {
                    m_OldWeeklyPeriodTimeSlices.Add(oldWPTimeSlice);
                }
            }
        }

        /// <summary>
        /// Removes all weeklyPeriodTimeSlices.
        /// </summary>
        public void RemoveAllWeeklyPeriodTimeSlices()
        {
            if (m_WeeklyPeriodTimeSlices != null)
            {
                List<WPTimeSlice> removedWPTimeSlices = new List<WPTimeSlice>(m_WeeklyPeriodTimeSlices);
                foreach (WPTimeSlice item in m_WeeklyPeriodTimeSlices)
                {
                    if (item.Id != -2)
                    {
                        m_OldWeeklyPeriodTimeSlices.Add(item);
                    }
                }
                // The list is cleared before the slices are detached, so each setter's call back
                // to RemoveWeeklyPeriodTimeSlices finds nothing and no slice is recorded twice.
                m_WeeklyPeriodTimeSlices.Clear();

                foreach (WPTimeSlice item in removedWPTimeSlices)
                {
                    item.WeeklyPeriodDay = null;
                }
            }
        }



        #region WeeklyPeriod
        /// <summary>
        /// Gets or sets the parent WeeklyPeriod.
        /// </summary>
        /// <value>The WeeklyPeriod.</value>
        public WeeklyPeriod WeeklyPeriod
        {
            get { return m_WeeklyPeriod; }
            set
            {
                if ((value == null) || (m_WeeklyPeriod == null))
                {
                    // The field is set to null before calling RemoveWeeklyPeriodDays. When that
                    // method assigns null back through this setter, there is nothing to detach and
                    // the call returns.
                    if (m_WeeklyPeriod != null)
                    {
                        WeeklyPeriod oldWeeklyPeriod = m_WeeklyPeriod;
                        m_WeeklyPeriod = null;
                        oldWeeklyPeriod.RemoveWeeklyPeriodDays(this);
                    }
                    if (value != null)
                    {
                        m_WeeklyPeriod = value;
                        // AddWeeklyPeriodDays sees this day already pointing at the period, so it
                        // lists the day without setting the property again.
                        m_WeeklyPeriod.AddWeeklyPeriodDays(this);
                    }
                }
                else if (!ReferenceEquals(value, m_WeeklyPeriod))
                {
                    // A move to a different period never happens. The first attempt is silently
                    // ignored, and the second and any later attempt throw
                    // InvalidOperationException. Assigning the same period again does nothing.
                    m_NbSetweeklyPeriod = m_NbSetweeklyPeriod + 1;
                    if (m_NbSetweeklyPeriod > 1)
                    {
                        throw new InvalidOperationException();
                    }
                }
            }
        }
        #endregion

        #endregion
        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        public int Id
        {
            get { return m_Id; }
        }

        /// <summary>
        /// Gets or sets the DayOfWeek.
        /// </summary>
        /// <value>The DayOfWeek.</value>
        public DayOfWeek DayOfWeek
        {
            get { return m_DayOfWeek; }
            set { m_DayOfWeek = value; }
        }
    }
}
