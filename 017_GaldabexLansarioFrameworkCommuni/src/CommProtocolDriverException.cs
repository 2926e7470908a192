/*
 * Driver exception that can carry an integer error code besides the message and inner exception;
 * constructors without a code leave it at 0, and it can be set only at construction.
 */
using System;
using System.Runtime.Serialization; // SerializationInfo

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    [Serializable]
    public class CommProtocolDriverException : Exception
    {
        #region Attribut

        /// <summary>
        /// Marked NonSerialized, so the formatter skips it and a deserialized instance reports 0
        /// whatever code it was thrown with.
        /// </summary>
        [NonSerialized]
        private int m_ErrorCode = 0;

        #endregion

        #region Proprie

        public int ErrorCode { get { return m_ErrorCode; } }

        #endregion

        #region Constructor

        public CommProtocolDriverException() : base() { }
        public CommProtocolDriverException(String message) : base(message) { }
        public CommProtocolDriverException(String message, Exception innerException) : base(message, innerException) { }

        public CommProtocolDriverException(int errCode) : base() { m_ErrorCode = errCode; }
        public CommProtocolDriverException(String message, int errCode) : base(message) { m_ErrorCode = errCode; }
        public CommProtocolDriverException(String message, int errCode, Exception innerException) : base(message, innerException) { m_ErrorCode = errCode; }

        /// <summary>
        /// Restores only the base Exception state; ErrorCode is not read back here.
        /// </summary>
        protected CommProtocolDriverException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #endregion
    }
}
