/*
 * Top-level message pairing a raw byte stream with a UiMsg. Each constructor fills at most one of
 * the two, and SetUi is equivalent to assigning the UiMsg property.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class LacbusPcMsg
    {
        #region Private Attributs
        private UiMsg m_UiMsg;
        private byte[] m_Stream;
        #endregion

        #region Public Property
        public UiMsg UiMsg
        {
            get
            {
                return m_UiMsg;
            }
            set
            {
                m_UiMsg = value;
            }
        }

        public byte[] Stream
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
        #endregion

        #region Constructor
        public LacbusPcMsg()
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor first, which sets nothing, so UiMsg stays null.
        /// </summary>
        public LacbusPcMsg(byte[] stream)
            : this()
        {
            Stream = stream;
        }

        /// <summary>
        /// Leaves Stream null.
        /// </summary>
        public LacbusPcMsg(UiMsg uiMsg)
            : this()
        {
            m_UiMsg = uiMsg;
        }
        #endregion

        #region Methods
        public void SetUi(UiMsg ui)
        {
            this.UiMsg = ui;
        }
        #endregion
    }
}
