using System;
using System.Runtime.Serialization;

namespace Galdabex.Lansario.Framework.LacbusPcManager
{
    /// <summary>
    /// Exception liée à la gestion de la plateforme matérielle Lacbus.
    /// </summary>
    [Serializable]
    public class LacbusPcManagerException : Exception
    {
        ///<summary>
        ///Initializes a new instance of the <see cref="LacbusPcManagerException"/> class.
        ///</summary>
        public LacbusPcManagerException()
            : base()
        {
        }

        ///<summary>
        ///Initializes a new instance of the <see cref="LacbusPcManagerException"/> class.
        ///</summary>
        ///<param name="message">The message that describes the error.</param>
        public LacbusPcManagerException(String message)
            : base(message)
        {
        }

        ///<summary>
        ///Initializes a new instance of the <see cref="LacbusPcManagerException"/> class.
        ///</summary>
        ///<param name="message">The message that describes the error.</param>
        ///<param name="innerException">The inner exception that occured.</param>
        public LacbusPcManagerException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LacbusPcManagerException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected LacbusPcManagerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
