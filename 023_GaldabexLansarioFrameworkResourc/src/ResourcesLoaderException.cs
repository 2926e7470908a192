/*
 * An exception type that passes its message, inner exception or serialization data to
 * System.Exception and adds no state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Galdabex.Lansario.Framework.ResourcesLoading
{
    [Serializable]
    public class ResourcesLoaderException : Exception
    {
        public ResourcesLoaderException()
        {

        }

        public ResourcesLoaderException(string message)
            : base(message)
        {
        }

        public ResourcesLoaderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Binary serialization calls this to rebuild the exception, restoring only the base
        /// Exception fields.
        /// </summary>
        protected ResourcesLoaderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
