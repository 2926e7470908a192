/*
 * Abstract base for message parts. It keeps the raw Stream alongside a split Header and Body, and
 * subclasses supply IsValid. IsDecode reports whether the split has been done, meaning both Header
 * and Body are non-null. The stream-only constructor leaves them null, so IsDecode stays false
 * until both are assigned.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public abstract class DataMsg
    {
        #region Private Attributs
        /// <summary>
        /// Raw bytes of the whole message; nothing here ties it to Header and Body, so keeping the
        /// three consistent is up to the caller.
        /// </summary>
        private Byte[] m_Stream;
        // Header of message
        private Byte[] m_Header;
        // Body of Message
        private Byte[] m_Body;

        #endregion

        #region Public Attributs
        public Byte[] Stream
        {
            get
            {
                return m_Stream;
            }
            set
            {
                m_Stream = value;
            }
        }

        public Byte[] Header
        {
            get
            {
                return m_Header;
            }
            set
            {
                m_Header = value;
            }
        }

        public Byte[] Body
        {
            get
            {
                return m_Body;
            }
            set
            {
                m_Body = value;
            }
        }

        public Boolean IsDecode
        {
            get
            {
                if ((m_Header != null) && (m_Body != null))
                    return true;

                return false;
            }
        }

        public abstract Boolean IsValid
        {
            get;
        }
        #endregion

        #region Constructor
        public DataMsg()
        {
        }

        public DataMsg(Byte[] stream)
        {
            Stream = stream;
        }

        /// <summary>
        /// Leaves Stream null; IsDecode is true at once when both arrays given are non-null.
        /// </summary>
        public DataMsg(Byte[] header, Byte[] body)
        {
            Header = header;
            Body = body;
        }
        #endregion
    }
}
