/*
 * Block holding archived values as ArchivedInformationMsg records. AddArchive accepts a record
 * only when its IsValid holds, that is when both its Date and Value were filled. Indexed access
 * returns null, and removal returns false, outside 0 to count - 1.
 */
using System;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocInfosHistoryMsg : BlocDataMsg
    {
        #region Private Attributs
        private Collection<ArchivedInformationMsg> m_ArchiveInformations;
        #endregion

        #region Property
        /// <summary>
        /// Live collection; records added through it skip the AddArchive check.
        /// </summary>
        public Collection<ArchivedInformationMsg> ArchiveInformations
        {
            get
            {
                return m_ArchiveInformations;
            }
        }

        public Int32 ArchivedInformationMsgCount
        {
            get
            {
                return m_ArchiveInformations.Count;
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

        public BlocInfosHistoryMsg()
        {
            m_ArchiveInformations = new Collection<ArchivedInformationMsg>();
        }

        public Boolean AddArchive(ArchivedInformationMsg archive)
        {
            Boolean ret = false;

            // A record from the parameterless constructor fails here because its Date is still
            // DateTime.MinValue; a null archive throws NullReferenceException.
            if (archive.IsValid)
            {
                m_ArchiveInformations.Add(archive);
                ret = true;
            }
            else
                ret = false;

            return ret;
        }

        public ArchivedInformationMsg GetArchive(Int32 index)
        {
            if ((index >= 0) && (index < ArchivedInformationMsgCount))
                return m_ArchiveInformations[index];

            return null;
        }

        public Boolean RemoveArchivedMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < ArchivedInformationMsgCount))
            {
                m_ArchiveInformations.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// ArchivedInformationMsg keeps default reference equality, so an equal-looking copy is not
        /// removed and false is returned.
        /// </summary>
        public Boolean RemoveArchivedMsg(ArchivedInformationMsg archive)
        {
            return m_ArchiveInformations.Remove(archive);
        }
    }
}
