using Galdabex.Lansario.Framework.Validator;
using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// This class defines all informations relative the weeklyperiod's time slice of each station.
    /// </summary>
    [System.Serializable]
    public class WPTimeSlice
    {
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;
        private TimeSpan m_StartTime;
        private TimeSpan m_EndTime;

        #region OneToMany composition::WeeklyPeriodDay

        /// <summary>
        /// The m_ weeklyPeriodDay.
        /// </summary>
        private WPDay m_WeeklyPeriodDay;
        /// <summary>
        /// Counts attempts to move the slice to another day while it already has one. It is never
        /// reset.
        /// </summary>
        private int m_NbSetweeklyPeriodDay;
        #endregion

        #region Properties
        #region WeeklyPeriodDay
        /// <summary>
        /// Gets or sets the parent WeeklyPeriodDay.
        /// </summary>
        /// <value>The WeeklyPeriodDay.</value>
        public WPDay WeeklyPeriodDay
        {
            get { return m_WeeklyPeriodDay; }
            set
            {
                // A non-null value takes effect only when the slice has no day yet.
                if ((value == null) || (m_WeeklyPeriodDay == null))
                {
                    if (m_WeeklyPeriodDay != null)
                    {
                        WPDay oldWeeklyPeriodDay = m_WeeklyPeriodDay;
                        // The field is cleared before the old day is told, so the back call into
                        // this setter does nothing.
                        m_WeeklyPeriodDay = null;
                        oldWeeklyPeriodDay.RemoveWeeklyPeriodTimeSlices(this);
                    }
                    if (value != null)
                    {
                        // The field is set before the day is told, so AddWeeklyPeriodTimeSlices
                        // sees the link already in place and does not set it again.
                        m_WeeklyPeriodDay = value;
                        m_WeeklyPeriodDay.AddWeeklyPeriodTimeSlices(this);
                    }
                }
                else if (!ReferenceEquals(value, m_WeeklyPeriodDay))
                {
                    // The first attempt to move to another day is ignored. The second throws
                    // InvalidOperationException.
                    m_NbSetweeklyPeriodDay = m_NbSetweeklyPeriodDay + 1;
                    if (m_NbSetweeklyPeriodDay > 1)
                    {
                        throw new InvalidOperationException();
                    }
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
            get { return m_Id; }
        }

        /// <summary>
        /// Gets or sets the StartTime.
        /// </summary>
        /// <value>The StartTime.</value>
        public TimeSpan StartTime
        {
            get { return m_StartTime; }
            set { m_StartTime = value; }
        }

        /// <summary>
        /// Gets or sets the EndTime.
        /// </summary>
        /// <value>The EndTime.</value>
        public TimeSpan EndTime
        {
            get { return m_EndTime; }
            set { m_EndTime = value; }
        }
        #endregion

        #region validator

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <returns>ValidateField</returns>
        public ValidateField<WPTimeSlice> Validate()
        {
            // Runs the validators registered for WPTimeSlice and returns the outcome as a
            // ValidateField.
            return ExtensionsValidator.IsValid<WPTimeSlice>(ValidatorHandler.Check<WPTimeSlice>(this));
        }

        #endregion
    }
}
