/*
 * Complete UI configuration message: two independent collections, one of station entries and one
 * of UiConfigurationInformationMsg entries. Each is filled only through an Add method that checks
 * the entry's IsValid. It derives from DataMsg directly rather than BlocDataMsg, so it has no
 * Blocs child list, and it reports itself always valid. Removal works by bounds-checked index or
 * by instance.
 */
using System;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class UiConfigurationMsg : DataMsg
    {
        #region Private Attributs
        /// <summary>
        /// Both collections are created in the constructor and have no setter, so the count
        /// properties never see null.
        /// </summary>
        private Collection<UiConfigurationStationMsg> m_StationMsgs;
        private Collection<UiConfigurationInformationMsg> m_InformationMsgs;
        #endregion

        #region Public Attributs
        /// <summary>
        /// Returns the live collection; entries added through it bypass the validity check in
        /// AddStationMsg.
        /// </summary>
        public Collection<UiConfigurationStationMsg> StationMsgs
        {
            get
            {
                return m_StationMsgs;
            }
        }

        public Collection<UiConfigurationInformationMsg> InformationMsgs
        {
            get
            {
                return m_InformationMsgs;
            }
        }
        #endregion

        #region Property
        public override Boolean IsValid
        {
            get
            {
                return true;
            }
        }

        public Int32 StationMsgCount
        {
            get
            {
                return m_StationMsgs.Count;
            }
        }

        public Int32 InformationMsgCount
        {
            get
            {
                return m_InformationMsgs.Count;
            }
        }
        #endregion

        #region Constructor
        // Constructeur
        public UiConfigurationMsg()
        {
            m_StationMsgs = new Collection<UiConfigurationStationMsg>();
            m_InformationMsgs = new Collection<UiConfigurationInformationMsg>();
        }
        #endregion

        #region Public Methods
        public Boolean AddStationMsg(UiConfigurationStationMsg data)
        {
            if (data.IsValid)
            {
                m_StationMsgs.Add(data);
                return true;
            }
            else
                return false;
        }

        public Boolean RemoveStationMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < StationMsgCount))
            {
                m_StationMsgs.RemoveAt(index);
                return true;
            }
            else
                return false;
        }

        public Boolean RemoveStationMsg(UiConfigurationStationMsg data)
        {
            return m_StationMsgs.Remove(data);
        }

        /// <summary>
        /// An entry is refused while its Date is DateTime.MinValue or its CurrentConfigurationUi is
        /// Int32.MinValue; a null argument throws NullReferenceException.
        /// </summary>
        public Boolean AddInformationMsg(UiConfigurationInformationMsg data)
        {
            if (data.IsValid)
            {
                m_InformationMsgs.Add(data);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Only index 0 to InformationMsgCount - 1 is accepted; with two entries, index 2 returns
        /// false and changes nothing.
        /// </summary>
        public Boolean RemoveInformationMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < InformationMsgCount))
            {
                m_InformationMsgs.RemoveAt(index);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// UiConfigurationInformationMsg keeps reference equality, so only the very same instance
        /// is removed.
        /// </summary>
        public Boolean RemoveInformationMsg(UiConfigurationInformationMsg data)
        {
            return m_InformationMsgs.Remove(data);
        }
        #endregion
    }
}
