using System;

namespace Galdabex.Lansario.Framework.ExceptionHandling
{
    /// <summary>
    /// Erreur d'un traitement de communication (le message nomme le traitement).
    /// </summary>
    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CommunicationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
