/*
 * Abstract base for block messages: it adds to DataMsg a collection of child DataMsg items and a
 * free integer BlocType, so blocks can nest other blocks. Children enter only through AddData when
 * their own IsValid is true. They leave by bounds-checked index or by instance.
 */
using System;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public abstract class BlocDataMsg : DataMsg
    {
        #region Private Attributs
        private Collection<DataMsg> m_Blocs;
        private Int32 m_BlocType;

        #endregion

        #region Property
        public Collection<DataMsg> Blocs
        {
            get
            {
                return m_Blocs;
            }
        }

        /// <summary>
        /// Always true at this level; the subclasses override it again, some with real checks such
        /// as BlocHourUpdateMsg.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                return true;
            }
        }

        public Int32 DataMsgCount
        {
            get
            {
                return m_Blocs.Count;
            }
        }

        /// <summary>
        /// No constructor sets it, so it starts at 0.
        /// </summary>
        public Int32 BlocType
        { get { return m_BlocType; } set { m_BlocType = value; } }
        #endregion

        public BlocDataMsg()
        {
            m_Blocs = new Collection<DataMsg>();
        }

        /// <summary>
        /// A null argument throws NullReferenceException on data.IsValid rather than returning
        /// false.
        /// </summary>
        public Boolean AddData(DataMsg data)
        {
            if (data.IsValid)
            {
                m_Blocs.Add(data);
                return true;
            }
            else
                return false;
        }

        public Boolean RemoveDataAt(Int32 index)
        {
            if ((index >= 0) && (index < DataMsgCount))
            {
                m_Blocs.RemoveAt(index);
                return true;
            }
            else
                return false;
        }

        public Boolean RemoveData(DataMsg data)
        {
            return m_Blocs.Remove(data);
        }
    }
}
