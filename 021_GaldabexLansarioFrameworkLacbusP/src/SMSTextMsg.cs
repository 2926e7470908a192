/*
 * One SMS to send: a recipient number and a text, both String.Empty after construction. IsValid
 * looks only at the text, so a message with an empty recipient passes, while one with empty text
 * is refused by BlocSMSTextMsg.AddSMSText.
 */
using System;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class SMSTextMsg
    {
        #region Private Attributs
        private String m_RecipientPhoneNumber; // Numéro de telephone SMS destination
        private String m_SMSText; // texte du SMS
        #endregion

        #region Public Attributs
        public String RecipientPhoneNumber
        {
            get
            {
                return m_RecipientPhoneNumber;
            }
            set
            {
                m_RecipientPhoneNumber = value;
            }
        }

        public String SMSText
        {
            get
            {
                return m_SMSText;
            }
            set
            {
                m_SMSText = value;
            }
        }

        public Boolean IsValid
        {
            get
            {
                // Compares with String.Empty only, so a null text counts as valid.
                return (m_SMSText != String.Empty);
            }
        }
        #endregion

        #region Constructor
        public SMSTextMsg()
        {
            m_RecipientPhoneNumber = String.Empty;
            m_SMSText = String.Empty;
        }
        #endregion
    }
}
