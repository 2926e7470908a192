/*
 * Block holding a list of WPMsg entries. Entries are added only when their own IsValid is true and
 * read by index, with null for an out-of-range index. They are removed by index (false when out of
 * range) or by instance. The list is created once in the constructor and has no setter, so it is
 * never null.
 */
using System;
using System.Collections.Generic;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocWPMsg : BlocDataMsg
    {
        #region Private Attributs
        private List<WPMsg> m_WPMsgTable;
        #endregion

        #region Public Attributs
        /// <summary>
        /// Returns the live list; entries added through it skip the validity check in AddWPMsg.
        /// </summary>
        public List<WPMsg> WPMsgTable
        {
            get
            {
                return m_WPMsgTable;
            }
        }

        public Int32 WPMsgCount
        {
            get
            {
                return m_WPMsgTable.Count;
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
        public BlocWPMsg()
        {
            m_WPMsgTable = new List<WPMsg>();
        }
        #endregion

        #region Public Methods

        public Boolean AddWPMsg(WPMsg wpmsg)
        {
            Boolean ret = false;

            // A null argument throws NullReferenceException.
            if (wpmsg.IsValid)
            {
                m_WPMsgTable.Add(wpmsg);
                ret = true;
            }
            else
                ret = false;

            return ret;
        }

        public WPMsg GetWPMsg(Int32 index)
        {
            if ((index >= 0) && (index < WPMsgCount))
                return m_WPMsgTable[index];

            return null;
        }

        public Boolean RemoveWPMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < WPMsgCount))
            {
                m_WPMsgTable.RemoveAt(index);
                return true;
            }

            return false;
        }

        public Boolean RemoveWPMsg(WPMsg wpmsg)
        {
            return m_WPMsgTable.Remove(wpmsg);
        }
        #endregion
    }
}
