/*
 * Keeps a snapshot of current values as InformationMsg items in the same way as BlocConsigneMsg.
 * Items pass through IsValid on add, and out-of-range indexes give null or false.
 */
using System;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocCurrentStateMsg : BlocDataMsg
    {
        #region Private Attributs
        private Collection<InformationMsg> m_InformationMessages;
        #endregion

        #region Property
        /// <summary>
        /// Live collection: anything added through it bypasses the validity check in
        /// AddInformation.
        /// </summary>
        public Collection<InformationMsg> InformationMessages
        {
            get
            {
                return m_InformationMessages;
            }
        }

        public Int32 InformationMsgCount
        {
            get
            {
                return m_InformationMessages.Count;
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

        public BlocCurrentStateMsg()
        {
            m_InformationMessages = new Collection<InformationMsg>();
        }

        public Boolean AddInformation(InformationMsg information)
        {
            Boolean ret = false;

            // An item built with the parameterless InformationMsg constructor is refused, since
            // its Direction is Undef; a null item throws.
            if (information.IsValid)
            {
                m_InformationMessages.Add(information);
                ret = true;
            }
            else
                ret = false;

            return ret;
        }

        /// <summary>
        /// For example, index -1 or any index equal to the count returns null.
        /// </summary>
        public InformationMsg GetInformation(Int32 index)
        {
            if ((index >= 0) && (index < InformationMsgCount))
                return m_InformationMessages[index];

            return null;
        }

        public Boolean RemoveInformationMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < InformationMsgCount))
            {
                m_InformationMessages.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the given InformationMsg by reference, since that class keeps object equality,
        /// and returns false when the item is absent.
        /// </summary>
        public Boolean RemoveSMSMsg(InformationMsg info)
        {
            return m_InformationMessages.Remove(info);
        }
    }
}
