/*
 * Declares an exception for the logger that adds no members of its own; every constructor only
 * forwards its arguments to Exception.
 */
using System;


namespace Galdabex.Lansario.Framework.Logger
{
    [Serializable]
    public class LogHandlerException : Exception
    {
        public LogHandlerException()
        {
        }

        public LogHandlerException(string message)
            : base(message)
        {
        }

        public LogHandlerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Runtime serialization calls this to rebuild the exception from stored data.
        /// </summary>
        protected LogHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
