using System;

namespace Galdabex.Lansario.Framework.ComIpManager
{
    /// <summary>
    /// Generic exception thrown by the ComIpManager when an error appears
    /// </summary>
    [Serializable]
    public class ComIpManagerException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ComIpManagerException()
        {
        }

        /// <summary>
        /// constructor with error message
        /// </summary>
        /// <param name="message"></param>
        public ComIpManagerException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with error message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ComIpManagerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor used for deserialization
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ComIpManagerException(System.Runtime.Serialization.SerializationInfo info,
                                            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
