using Galdabex.Lansario.Framework.Validator;
using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Call Event log
    /// </summary>
    [Serializable]
    public class CallEventLog
    {
        /// <summary>
        /// Sets and gets the id of
        /// the Call Event Log
        /// </summary>
        public int Id { get; set; } = -2;

        /// <summary>
        /// Sets and gets the timestamp
        /// of the Call Event Log
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Sets and gets the message of
        /// the Call Event Log
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Sets and gets the event id of
        /// the Call Event Log
        /// </summary>
        public int EventID { get; set; }

        /// <summary>
        /// Sets and gets the station number of
        /// the Call Event Log
        /// </summary>
        public string StationNumber { get; set; }

        /// <summary>
        /// Sets and gets the station label of
        /// the Call Event Log
        /// </summary>
        public string StationLabel { get; set; }

        /// <summary>
        /// Sets and gets the source of
        /// the Call Event Log
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Sets and gets the severity of
        /// the Call Event Log
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// Sets and gets the result of
        /// the Call Event Log
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// Validates the current instance.
        /// </summary>
        /// <returns></returns>
        public ValidateField<CallEventLog> Validate()
        {
            // The result comes back as a ValidateField<CallEventLog> rather than a bool, so
            // callers must inspect it to learn the outcome; this method itself changes no field of
            // the entry.
            return ValidatorHandler.Check(this).IsValid();
        }
    }
}
