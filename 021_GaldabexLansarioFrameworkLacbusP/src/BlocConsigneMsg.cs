/*
 * Groups InformationMsg items as one block, adding only items whose IsValid is true and giving
 * bounds-checked access by index.
 */
using System;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class BlocConsigneMsg : BlocDataMsg
    {
        #region Private Attributs
        /// <summary>
        /// Created once in the constructor and never reassigned, so Informations and
        /// InformationMsgCount never see null.
        /// </summary>
        private Collection<InformationMsg> m_Informations;
        #endregion

        #region Property
        /// <summary>
        /// Returns the live collection, so items added through it skip the IsValid check done in
        /// AddInformation.
        /// </summary>
        public Collection<InformationMsg> Informations
        {
            get
            {
                return m_Informations;
            }
        }

        public Int32 InformationMsgCount
        {
            get
            {
                return m_Informations.Count;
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

        public BlocConsigneMsg()
        {
            m_Informations = new Collection<InformationMsg>();
        }

        public Boolean AddInformation(InformationMsg information)
        {
            Boolean ret = false;

            // A null argument throws NullReferenceException here instead of returning false.
            if (information.IsValid)
            {
                m_Informations.Add(information);
                ret = true;
            }
            else
                ret = false;

            return ret;
        }

        /// <summary>
        /// An index outside 0 to Count - 1, for example 3 on a three-item list, yields null rather
        /// than an exception.
        /// </summary>
        public InformationMsg GetInformation(Int32 index)
        {
            if ((index >= 0) && (index < InformationMsgCount))
                return m_Informations[index];

            return null;
        }

        public Boolean RemoveInformationMsgAt(Int32 index)
        {
            if ((index >= 0) && (index < InformationMsgCount))
            {
                m_Informations.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// InformationMsg does not override Equals, so only the very same instance is removed;
        /// false means it was not present.
        /// </summary>
        public Boolean RemoveInformation(InformationMsg info)
        {
            return m_Informations.Remove(info);
        }
    }
}
