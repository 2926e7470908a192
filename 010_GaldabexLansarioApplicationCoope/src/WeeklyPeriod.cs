using System;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Galdabex.Lansario.Framework.Validator;
using System.Collections.ObjectModel;


namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines all informations relative the weeklyperiod of each station.
    /// </summary>
    [Serializable]
    [HasSelfValidation]
    public class WeeklyPeriod : ExploitationParameter
    {
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;

        

        #region WPDay

        /// <summary>
        /// Holds days removed from this period whose Id differs from -2. Adding a matching day
        /// again takes it back out of this list.
        /// </summary>
        internal List<WPDay> m_OldWeeklyPeriodDays = new List<WPDay>();

        /// <summary>
        /// The m_ weeklyPeriodDays.
        /// </summary>
        private readonly List<WPDay> m_WeeklyPeriodDays = new List<WPDay>();

        private ReadOnlyCollection<WPDay> m_RoweeklyPeriodDays;

        #endregion

        /// <summary>
        /// Constructor by default.
        /// </summary>
        public WeeklyPeriod()
        {
        }

        #region Property
        /// <summary>
        /// Gets the weeklyPeriodDays.
        /// </summary>
        /// <value>The weeklyPeriodDays.</value>
        public ReadOnlyCollection<WPDay> WeeklyPeriodDays
        {
            get
            {
                if (m_RoweeklyPeriodDays == null)
                {
                    // Built once over the live list, so later adds and removes show through it.
                    m_RoweeklyPeriodDays = new ReadOnlyCollection<WPDay>(m_WeeklyPeriodDays);
                }
                return m_RoweeklyPeriodDays;
            }
        }

        /// <summary>
        /// Adds the new weeklyPeriodDays.
        /// </summary>
        /// <param name="newWPDay">The new weeklyPeriodDays.</param>
        public void AddWeeklyPeriodDays(WPDay newWPDay)
        {
            if (newWPDay == null)
            {
                return;
            }
            // The day is put in the list before its parent is set, so the setter's call back into
            // this method stops at the Contains check. A day that already belongs to another
            // period is not listed: the WPDay setter does not move it.
            if (!m_WeeklyPeriodDays.Contains(newWPDay) && (newWPDay.WeeklyPeriod == null || newWPDay.WeeklyPeriod == this))
            {
                m_WeeklyPeriodDays.Add(newWPDay);
                if (newWPDay.WeeklyPeriod != this)
                {
                    newWPDay.WeeklyPeriod = this;
                }

                // An old day matches when its type is the new day's type or derives from it, and
                // its Id is equal. Removing it cancels its pending removal.
                WPDay obj = m_OldWeeklyPeriodDays.Find(delegate(WPDay x) { return (newWPDay.GetType().IsAssignableFrom(x.GetType()) && (x.Id == newWPDay.Id)); });
                if (obj != null)
                {
                    m_OldWeeklyPeriodDays.Remove(obj);
                }
            }
        }

        /// <summary>
        /// Removes the weeklyPeriodDays.
        /// </summary>
        /// <param name="oldWPDay">The old weeklyPeriodDays.</param>
        public void RemoveWeeklyPeriodDays(WPDay oldWPDay)
        {
            if (oldWPDay == null)
            {
                return;
            }
            if ((m_WeeklyPeriodDays != null) && m_WeeklyPeriodDays.Contains(oldWPDay))
            {
                // The day leaves the list before its parent is cleared, so the setter's call back
                // into this method finds nothing and returns.
                m_WeeklyPeriodDays.Remove(oldWPDay);
                oldWPDay.WeeklyPeriod = null;

                // Days whose Id is still -2 are dropped without being remembered.
                if (oldWPDay.Id != -2)
                {
                    m_OldWeeklyPeriodDays.Add(oldWPDay);
                }
            }
        }

        /// <summary>
        /// Removes all weeklyPeriodDays.
        /// </summary>
        public void RemoveAllWeeklyPeriodDays()
        {
            if (m_WeeklyPeriodDays != null)
            {
                List<WPDay> removedDays = new List<WPDay>(m_WeeklyPeriodDays);
                foreach (WPDay item in m_WeeklyPeriodDays)
                {
                    if (item.Id != -2)
                    {
                        m_OldWeeklyPeriodDays.Add(item);
                    }
                }
                m_WeeklyPeriodDays.Clear();

                foreach (WPDay item in removedDays)
                {
                    item.WeeklyPeriod = null;
                }
            }
        }

        #endregion
        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        public int Id
        {
            // Nothing in this class writes m_Id, so it always stays -2.
            get { return m_Id; }
        }

        #region validator

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>ValidateField</returns>
        public ValidateField<WeeklyPeriod> Validate()
        {
            return ExtensionsValidator.IsValid<WeeklyPeriod>(ValidatorHandler.Check<WeeklyPeriod>(this));
        }

        #endregion
    }
}
