/*
 * Defines a protocol exception that adds no state or behaviour to Exception; each constructor only
 * passes its arguments to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Galdabex.Lansario.Framework.BeepProtocol
{
    [Serializable]
    public class BeepProtocolException : Exception
    {
        public BeepProtocolException()
        {
        }

        public BeepProtocolException(string message) : base(message)
        {
        }

        public BeepProtocolException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the base Exception state from info when a serialized instance is deserialized.
        /// </summary>
        protected BeepProtocolException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
