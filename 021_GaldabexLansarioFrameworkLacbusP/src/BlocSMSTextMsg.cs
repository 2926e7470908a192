/*
 * Block holding a list of SMS texts, each pairing a recipient number with a message. AddSMSText
 * admits only entries whose text is not empty. GetSMSTextMsg and RemoveSMSMsgAt bound-check the
 * index, and RemoveSMSMsg matches by instance.
 */
using System;
using System.Collections.Generic;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocSMSTextMsg : BlocDataMsg
    {
        #region Private Attributs
        private List<SMSTextMsg> m_SmsTextTable;
        #endregion

        #region Public Attributs
        /// <summary>
        /// The setter swaps in a caller's list without checking its entries; after setting null,
        /// SmsMsgCount and the index methods throw.
        /// </summary>
        public List<SMSTextMsg> SMSTextTable
        {
            get
            {
                return m_SmsTextTable;
            }
            set
            {
                m_SmsTextTable = value;
            }
        }

        public Int32 SmsMsgCount
        {
            get
            {
                return m_SmsTextTable.Count;
            }
        }

        public override Boolean IsValid
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region Constructor
        public BlocSMSTextMsg()
        {
            m_SmsTextTable = new List<SMSTextMsg>();
        }
        #endregion

        #region Public Methods

        public Boolean AddSMSText(SMSTextMsg sms)
        {
            Boolean ret = false;

            // An SMS whose text is String.Empty is refused; a null text still passes, since
            // SMSTextMsg compares against String.Empty only.
            if (sms.IsValid)
            {
                m_SmsTextTable.Add(sms);
                ret = true;
            }
            else
                ret = false;

            return ret;
        }

        public SMSTextMsg GetSMSTextMsg(Int32 index)
        {
            if ((index >= 0) && (index < SmsMsgCount))
                return m_SmsTextTable[index];

            return null;
        }

        public Boolean RemoveSMSMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < SmsMsgCount))
            {
                m_SmsTextTable.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches by reference, as SMSTextMsg does not override Equals; returns false when the
        /// entry is absent.
        /// </summary>
        public Boolean RemoveSMSMsg(SMSTextMsg sms)
        {
            return m_SmsTextTable.Remove(sms);
        }
        #endregion
    }
}
