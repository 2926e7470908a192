using System;
using System.Runtime.Serialization;

namespace Galdabex.Lansario.Framework.Distributor
{
    /// <summary>
    /// Exception class for ServiceDistributor
    /// </summary>
    [Serializable]
    public class ServiceDistributorException : Exception
    {
        #region Constructors

        /// <summary>
        /// ServiceDistributorException
        /// </summary>
        public ServiceDistributorException()
        {
        }

        /// <summary>
        /// ServiceDistributorException
        /// </summary>
        /// <param name="message">message</param>
        public ServiceDistributorException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// ServiceDistributorException
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="innerException">innerException</param>
        public ServiceDistributorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// ServiceDistributorException
        /// </summary>
        /// <param name="info">info</param>
        /// <param name="context">context</param>
        protected ServiceDistributorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
