using System;
using System.Runtime.Serialization;

namespace Galdabex.Uranus.Framework.Exception
{
    /// <summary>
    /// Raised when the exception manager cannot be loaded; the inner exception is the one that was being handled.
    /// </summary>
    [Serializable]
    public class ExceptionHandlerException : System.Exception
    {
        public ExceptionHandlerException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        protected ExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
