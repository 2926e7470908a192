using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Block for a functional action: flags for configuration and exploitation, an action type and
    /// RTU communication settings (delay, parameter string, support type). All are plain settable
    /// values with no validation, and IsValid is always true.
    /// </summary>
    public class BlocFunctionalActionMsg : BlocDataMsg
    {
        #region Private Attributs
        private Boolean m_Configuration;
        private Boolean m_Exploitation;
        #endregion

        #region Property
        public Boolean Configuration
        {
            get
            {
                return m_Configuration;
            }
            set
            {
                m_Configuration = value;
            }
        }

        public Boolean Exploitation
        {
            get
            {
                return m_Exploitation;
            }
            set
            {
                m_Exploitation = value;
            }
        }

        public override Boolean IsValid
        {
            get
            {
                return true;
            }
        }

        public FunctionalActionType FunctionalActionType { get; set; }

        public Int32 RtuCommDelay { get; set; }

        public string RtuCommParameters { get; set; }

        public Int32 RtuSupportType { get; set; }
        #endregion

        /// <summary>
        /// Only the two flags are set explicitly; the auto-properties start at 0, null and the zero
        /// value of FunctionalActionType.
        /// </summary>
        public BlocFunctionalActionMsg()
        {
            m_Configuration = false;
            m_Exploitation = false;
        }
    }
}
