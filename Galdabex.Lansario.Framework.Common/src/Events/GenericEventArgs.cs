using System;

namespace Galdabex.Lansario.Framework.Common.Events
{
    /// <summary>
    /// Arguments d'événement portant une donnée de type T.
    /// </summary>
    public class GenericEventArgs<T> : EventArgs
    {
        private readonly T m_Data;

        public GenericEventArgs(T data)
        {
            m_Data = data;
        }

        public T Data
        {
            get { return m_Data; }
        }
    }

    /// <summary>
    /// Trame reçue par le protocole (Beep).
    /// </summary>
    public class MessageReceived
    {
        private readonly byte[] m_MessageContent;

        /// <param name="payloadSize">Taille de la charge utile (celle de data)</param>
        /// <param name="data">Charge utile, null si la trame n'a pu être lue</param>
        public MessageReceived(int payloadSize, byte[] data)
        {
            m_MessageContent = data;
        }

        public byte[] MessageContent
        {
            get { return m_MessageContent; }
        }
    }
}
