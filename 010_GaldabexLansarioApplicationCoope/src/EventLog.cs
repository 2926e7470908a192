using System;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Validator;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Represents an event logging
    /// </summary>
    [Serializable]
    public class EventLog
    {
        #region Attributes
        /// <summary>
        /// -2 marks an entry not yet stored; unlike the other objects this Id can be set from
        /// outside.
        /// </summary>
        private int m_Id = -2;
        /// <summary>
        /// The timestamp is kept as given and never converted, so its kind, local or UTC, depends
        /// on the caller.
        /// </summary>
        private DateTime m_Timestamp;
        private string m_Message;
        private int m_EventID;
        private string m_StationNumber;
        private string m_StationLabel;
        private string m_InformationNumber;
        private string m_InformationLabel;
        private string m_Source;
        /// <summary>
        /// Severity is a plain integer; no range is enforced here.
        /// </summary>
        private int m_Severity;
        /// <summary>
        /// Stored and returned as given; this class does not read it.
        /// </summary>
        private string m_complement5;
        #endregion

        #region Operations
        #region "Setters/Getters"
        /// <summary>
        /// Gets and sets the logging event unique identifier
        /// </summary>
        public int Id
        {
            get { return this.m_Id; }
            set { this.m_Id = value; }
        }
        /// <summary>
        /// Gets and sets the logging event's timestamp
        /// </summary>
        public DateTime Timestamp
        {
            get { return this.m_Timestamp; }
            set { this.m_Timestamp = value; }
        }

        /// <summary>
        /// Gets and sets the logging event's message
        /// </summary>
        public string Message
        {
            get { return this.m_Message; }
            set { this.m_Message = value; }
        }

        /// <summary>
        /// Gets and sets the logging event identification number
        /// </summary>
        public int EventID
        {
            get { return this.m_EventID; }
            set { this.m_EventID = value; }
        }

        /// <summary>
        /// Gets and sets the logging event's station number
        /// </summary>
        public string StationNumber
        {
            get { return this.m_StationNumber; }
            set { this.m_StationNumber = value; }
        }

        /// <summary>
        /// Gets and sets the logging event's station label
        /// </summary>
        public string StationLabel
        {
            get { return this.m_StationLabel; }
            set { this.m_StationLabel = value; }
        }

        /// <summary>
        /// Gets and sets the logging event information number
        /// </summary>
        public string InformationNumber
        {
            get { return this.m_InformationNumber; }
            set { this.m_InformationNumber = value; }
        }

        /// <summary>
        /// Gets and sets the logging event information label
        /// </summary>
        public string InformationLabel
        {
            get { return this.m_InformationLabel; }
            set { this.m_InformationLabel = value; }
        }

        /// <summary>
        /// Gets and sets the logging event's source
        /// </summary>
        public string Source
        {
            get { return this.m_Source; }
            set { this.m_Source = value; }
        }

        /// <summary>
        /// Gets and sets the logging event's severity
        /// </summary>
        public int Severity
        {
            get { return this.m_Severity; }
            set { this.m_Severity = value; }
        }
        /// <summary>
        /// Gets and sets the logging event's complement5
        /// </summary>
        public string Complement5
        {
            get { return this.m_complement5; }
            set { this.m_complement5 = value; }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Runs the rules attached to EventLog through the shared validator and returns the result.
        /// </summary>
        public ValidateField<EventLog> Validate()
        {
            return ValidatorHandler.Check(this).IsValid();
        }

        #endregion

        #endregion
    }
}
