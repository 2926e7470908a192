/*
 * Holds the decoded configuration of one station: its date, label and label sizes, serial number,
 * protocol, device type, version and configuration counters. Every field is a plain get/set pair
 * with no checking, so any value a caller assigns is kept as is. Validity rests on two fields
 * only: CurrentConfigurationUi must differ from int.MinValue, and Date from DateTime.MinValue.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public class UiConfigurationStationMsg : DataMsg
    {
        private System.DateTime m_Date;

        public System.DateTime Date
        {
          get { return this.m_Date; }
          set { this.m_Date = value; }
        }

        private int m_BatteryParameter;

        public int BatteryParameter
        {
            get { return this.m_BatteryParameter; }
            set { this.m_BatteryParameter = value; }
        }

        private int m_StationLabelSize;

        public int StationLabelSize
        {
            get { return this.m_StationLabelSize; }
            set { this.m_StationLabelSize = value; }
        }

        private int m_InformationLabelSize;

        public int InformationLabelSize
        {
            get { return this.m_InformationLabelSize; }
            set { this.m_InformationLabelSize = value; }
        }

        private int m_NumericInformationUnitSize;

        public int NumericInformationUnitSize
        {
            get { return this.m_NumericInformationUnitSize; }
            set { this.m_NumericInformationUnitSize = value; }
        }

        private int m_LogicalInformationSuffixeSize;

        public int LogicalInformationSuffixeSize
        {
            get { return this.m_LogicalInformationSuffixeSize; }
            set { this.m_LogicalInformationSuffixeSize = value; }
        }

        private int m_DerogationPeriodeMaxCount;

        public int DerogationPeriodeMaxCount
        {
            get { return this.m_DerogationPeriodeMaxCount; }
            set { this.m_DerogationPeriodeMaxCount = value; }
        }

        private string m_Label;

        public string Label
        {
            get { return this.m_Label; }
            set { this.m_Label = value; }
        }

        private ulong m_SerialNumber;

        /// <summary>
        /// Marked non CLS-compliant because ulong is not a CLS type.
        /// </summary>
        [System.CLSCompliant(false)]
        public ulong SerialNumber
        {
            get { return this.m_SerialNumber; }
            set { this.m_SerialNumber = value; }
        }

        private string m_Text;

        public string Text
        {
            get { return this.m_Text; }
            set { this.m_Text = value; }
        }

        /// <summary>
        /// Auto-property with no initializer, so it starts at LacbusSMS, the value 0, also named
        /// LacbusPcV2.
        /// </summary>
        public StationProtocol Protocol { get; set; }

        private int m_CurrentConfigurationUi;

        public int CurrentConfigurationUi
        {
            get { return this.m_CurrentConfigurationUi; }
            set { this.m_CurrentConfigurationUi = value; }
        }

        private int m_UiCount;

        public int UiCount
        {
            get { return this.m_UiCount; }
            set { this.m_UiCount = value; }
        }

        private DeviceType m_DeviceType;

        public DeviceType DeviceType
        {
            get { return this.m_DeviceType; }
            set { this.m_DeviceType = value; }
        }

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
            get
            {
                // A new instance fails this check: CurrentConfigurationUi starts at 0, which
                // passes, but Date starts at DateTime.MinValue, so Date must be assigned before
                // the message counts as valid.
                if (this.CurrentConfigurationUi != int.MinValue && this.m_Date != System.DateTime.MinValue)
                    return true;
                else
                    return false;
            }
        }

        public UiConfigurationStationMsg()
        {
            // Set explicitly because the zero default of DeviceType would read as LS; Unknow (-1)
            // shows that no device type has been assigned yet.
            this.m_DeviceType = DeviceType.Unknow;
        }
    }
}
