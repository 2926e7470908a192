using System;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Framework.LacbusPcManager
{
    /// <summary>
    /// Represents the RVC message event arguments.
    /// </summary>
    public class RvcMsgEventArgs : EventArgs
    {
        #region Attributes

        private ReadOnlyCollection<byte> m_Data;

        private Int32 m_Size;

        #endregion Attributes

        #region Properties

        /// <summary>
        /// Gets the RVC message raw data.
        /// </summary>
        public ReadOnlyCollection<byte> Data
        {
            get { return m_Data; }
        }

        /// <summary>
        /// Gets the RVC message size.
        /// </summary>
        public Int32 Size
        {
            get { return m_Size; }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// <see cref="RvcMsgEventArgs"/> Initializes a new instance of the RvcMsgEventArgs class.
        /// </summary>
        public RvcMsgEventArgs(Byte[] data, Int32 size)
        {
            // The array is wrapped rather than copied, so later writes to it show through Data. A
            // null array throws ArgumentNullException.
            this.m_Data = new ReadOnlyCollection<byte>(data);
            // Size is stored as given and never checked against the array length, so it can differ
            // from Data.Count.
            this.m_Size = size;
        }

        #endregion Constructor
    }
}
