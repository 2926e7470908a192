using System;
using System.Runtime.Serialization;

namespace Galdabex.Lansario.Framework.Validator
{
    /// <summary>
    /// Exception du Handler Validator
    /// </summary>
    [Serializable]
    public class ValidatorHandlerException : Exception
    {
        public ValidatorHandlerException()
            : base()
        { }
        //Pour être conforme aux normes de sérialisation .NET, il faut aussi ajouter 
        //ces deux constructeurs lorsqu’on définit une Exception personnalisée: 
        public ValidatorHandlerException(string message)
            : base(message)
        { }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so its stack trace is preserved.
        /// </summary>
        public ValidatorHandlerException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Deserialization calls this constructor; without it, a serialized instance of this
        /// exception cannot be rebuilt.
        /// </summary>
        protected ValidatorHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
