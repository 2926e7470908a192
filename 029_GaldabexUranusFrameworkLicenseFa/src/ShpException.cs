/*
 * Defines an exception type that adds nothing to Exception, offering the usual empty, message and
 * inner-exception constructors plus serialization support.
 */
using System;
using System.Runtime.Serialization;

namespace Galdabex.Uranus.Framework.LicenseFactory
{
    [Serializable]
    public class ShpException : Exception
    {
        public ShpException()
        {
        }

        public ShpException(string message)
            : base(message)
        {
        }

        public ShpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Exception implements ISerializable, so deserialization calls this constructor to rebuild
        /// the instance.
        /// </summary>
        protected ShpException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
