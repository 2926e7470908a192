using System;
using System.Collections.Generic;

namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Configuration reçue d'une station (flux brut ou fichier) et son décodage.
    /// </summary>
    public class ReceivedConfigurationTOD : ITOD
    {
        public int StationSiteNumber { get; set; }
        public ulong StationSerialNumber { get; set; }
        public string StationAdress { get; set; }
        /// <summary>
        /// The raw stream and the file path are independent: either, both or neither may be set.
        /// </summary>
        public byte[] Binarystream { get; set; }
        public string DataFileFullPath { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// UiCount and CurrentConfigurationUi are repeated on each station and information message.
        /// These are separate fields that nothing here keeps equal.
        /// </summary>
        public int UiCount { get; set; }
        public int CurrentConfigurationUi { get; set; }
        public List<UiConfigurationStationMsgTOD> UiConfigurationStationMsgList { get; set; }
        public List<UiConfigurationInformationMsgTOD> UiConfigurationInformationMsgList { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, but their setters are public, so a caller can
        /// still replace them with null.
        /// </summary>
        public ReceivedConfigurationTOD()
        {
            UiConfigurationStationMsgList = new List<UiConfigurationStationMsgTOD>();
            UiConfigurationInformationMsgList = new List<UiConfigurationInformationMsgTOD>();
        }
    }

    /// <summary>
    /// No constructor: strings start null, Date at DateTime.MinValue and numbers at zero.
    /// </summary>
    public class UiConfigurationStationMsgTOD
    {
        public DateTime Date { get; set; }
        public int BatteryParameter { get; set; }
        public int StationLabelSize { get; set; }
        public int InformationLabelSize { get; set; }
        public int NumericInformationUnitSize { get; set; }
        public int LogicalInformationSuffixeSize { get; set; }
        public int DerogationPeriodMaxCount { get; set; }
        public string Label { get; set; }
        public ulong SerialNumber { get; set; }
        public string Text { get; set; }
        public ProtocolTOD Protocol { get; set; }
        public DeviceTypeTOD DeviceTypeTOD { get; set; }
        public int CurrentConfigurationUi { get; set; }
        public int UiCount { get; set; }
    }

    public class UiConfigurationInformationMsgTOD
    {
        public DateTime Date { get; set; }
        public string Label { get; set; }
        public int Number { get; set; }
        public double SMSConversionMax { get; set; }
        public double SMSConversionReelMax { get; set; }
        public int SMSInformationRef { get; set; }
        public double SMSConversionRealCoef { get; set; }
        public int SMSTypeConversion { get; set; }
        public int RtuExploitationParameter { get; set; }
        public bool IsRtuArchivingByPL { get; set; }
        public bool IsSMSArchivingByPC { get; set; }
        public bool IsInput { get; set; }
        public bool IsOutput { get; set; }
        public bool IsLogical { get; set; }
        public bool IsNumerical { get; set; }
        public bool IsPCModify { get; set; }
        public string LogicalSuffixStateZero { get; set; }
        public string LogicalSuffixStateOne { get; set; }
        public double RtuMinOutputNumericalValue { get; set; }
        public double RtuMaxOutputNumericalValue { get; set; }
        public int CurrentConfigurationUi { get; set; }
        public string NumericUnit { get; set; }
        public TransmissionTypeTOD TransmissionType { get; set; }
    }
}
