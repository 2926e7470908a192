/*
 * Carries one unit message: station site number, unit type, reference time, sub-protocol and
 * version, serial numbers, addressing data, a list of data blocks and an attached unit
 * configuration. The constructor creates an empty block list and a fresh UiConfigurationMsg, so
 * both are non-null until a caller replaces them through their setters. Validity depends only on
 * StationSiteNumber.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    using System.Collections.Generic;using System.Collections.ObjectModel; 

    public class UiMsg : DataMsg
    {
        private int m_StationSiteNumber;
        private int m_UiType;
        private System.DateTime m_HoursReference;
        /// <summary>
        /// Starts at LacbusPC, the zero value of SubProtocol, which is also the code named
        /// UNDEFINED.
        /// </summary>
        private SubProtocol m_ProtocoleType;
        private int m_ProtocoleVersion;
        private Collection<BlocDataMsg> m_Blocs;
        private string m_PhoneNumber;
        private UiConfigurationMsg m_UiConfMsg;
        private ulong m_PLSMSSerialNumber;
        private ulong m_SerialNumber;

        public SubProtocol ProtocoleType
        {
            get { return this.m_ProtocoleType; }
            set { this.m_ProtocoleType = value; }
        }

        public int ProtocoleVersion
        {
            get { return this.m_ProtocoleVersion; }
            set { this.m_ProtocoleVersion = value; }
        }

        public int StationSiteNumber
        {
            get { return this.m_StationSiteNumber; }
            set { this.m_StationSiteNumber = value; }
        }

        public int UiType
        {
            get { return this.m_UiType; }
            set { this.m_UiType = value; }
        }

        public System.DateTime HoursReference
        {
            get { return this.m_HoursReference; }
            set { this.m_HoursReference = value; }
        }

        [System.CLSCompliant(false)]
        public ulong PLSMSSerialNumber
        {
            get { return this.m_PLSMSSerialNumber; }
            set { this.m_PLSMSSerialNumber = value; }
        }

        [System.CLSCompliant(false)]
        public ulong SerialNumber
        {
            get { return this.m_SerialNumber; }
            set { this.m_SerialNumber = value; }
        }

        private string m_PLAddress;

        public string PLAddress
        {
            get { return this.m_PLAddress; }
            set { this.m_PLAddress = value; }
        }

        [System.CLSCompliant(false)]
        public byte Service { get; set; }

        [System.CLSCompliant(false)]
        public byte Report { get; set; }

        private int m_Version;

        public int Version
        {
            get { return this.m_Version; }
            set { this.m_Version = value; }
        }

        private int m_Revision;

        public int Revision
        {
            get { return this.m_Revision; }
            set { this.m_Revision = value; }
        }

        public override bool IsValid
        {
            // A new instance passes this check, since StationSiteNumber starts at 0; only an
            // explicit assignment of int.MinValue makes it invalid.
            get { return (StationSiteNumber != int.MinValue); }
        }

        public Collection<BlocDataMsg> Blocs
        {
            get { return this.m_Blocs; }
            set { this.m_Blocs = value; }
        }

        public string PhoneNumber
        {
            // The getter left-aligns the stored number in a 25-character field padded with spaces,
            // so "0612" reads back followed by 21 spaces; longer values come back whole, and a
            // null stored value reads back as 25 spaces.
            get { return string.Format("{0,-25}", this.m_PhoneNumber); }
            set { this.m_PhoneNumber = value; }
        }

        public UiConfigurationMsg UiConfMsg
        {
            get { return m_UiConfMsg; }
            set
            {
                m_UiConfMsg = value;
            }
        }

        public string NodeName { get; set; }

        public string NodeValue { get; set; }

        public UiMsg()
        {
            // Both are created here so that Blocs.Add and the members of UiConfMsg can be used
            // right after construction.
            this.m_Blocs = new Collection<BlocDataMsg>();
            this.m_UiConfMsg = new UiConfigurationMsg();
        }
    }
}
