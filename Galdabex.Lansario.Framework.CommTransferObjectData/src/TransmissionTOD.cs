using System;
using System.Collections.Generic;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Objet de transfert (marqueur).
    /// </summary>
    public interface ITOD
    {
    }

    /// <summary>
    /// Donnée à transmettre à une station.
    /// </summary>
    public class TransmissionTOD : ITOD
    {
        public int StationSiteNumber { get; set; }
        public ulong StationSerialNumber { get; set; }
        public string StationAddress { get; set; }
        public int TransferNumber { get; set; }
        public SubProtocol Protocol { get; set; }
        public string NodeName { get; set; }
        public string NodeValue { get; set; }
    }

    /// <summary>
    /// Consigne (information) à transmettre.
    /// </summary>
    public class TransmissionInformationTOD : TransmissionTOD
    {
        public DataTypeTOD DataType { get; set; }
        public TransmissionTypeTOD InformationType { get; set; }
        public InformationDirectionTOD TransferType { get; set; }
        /// <summary>
        /// Value is an untyped object, and nothing here checks it against DataType.
        /// </summary>
        public object Value { get; set; }
        public PLLockState PLLock { get; set; }
        public bool PLLockIHM { get; set; }
        public ConversionType ConversionType { get; set; }
        public double AffineCoefficiantA { get; set; }
        public double AffineCoefficiantB { get; set; }
        public double MultiplicationGain { get; set; }

        public TransmissionInformationTOD()
        {
            // Sans conversion, coefficients neutres
            AffineCoefficiantA = 1;
            MultiplicationGain = 1;
        }
    }

    /// <summary>
    /// Période hebdomadaire à transmettre.
    /// </summary>
    public class WPTOD : TransmissionExploitationParameterTOD
    {
        public List<WPDayTOD> WPDayList { get; set; }

        /// <summary>
        /// Starts empty. Nothing limits it to seven entries or to one entry per DayOfWeek.
        /// </summary>
        public WPTOD()
        {
            WPDayList = new List<WPDayTOD>();
        }
    }

    public class WPDayTOD
    {
        public DayOfWeek DayOfWeek { get; set; }
        public List<WPTimeSliceTOD> WPDayTimeSlice { get; set; }

        public WPDayTOD()
        {
            WPDayTimeSlice = new List<WPTimeSliceTOD>();
        }
    }

    public class WPTimeSliceTOD
    {
        /// <summary>
        /// Repeats the day of the enclosing WPDayTOD. The two are separate fields and can disagree.
        /// </summary>
        public DayOfWeek DayOfWeek { get; set; }
        /// <summary>
        /// Nothing checks that EndTime follows StartTime or stays within one day.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }

    /// <summary>
    /// Période annuelle à transmettre.
    /// </summary>
    public class APTOD : TransmissionExploitationParameterTOD
    {
        /// <summary>
        /// Plain bytes with no calendar check, so StartDay 31 with StartMonth 2, or StartHour 25,
        /// are accepted.
        /// </summary>
        public byte StartDay { get; set; }
        public byte StartMonth { get; set; }
        public byte StartHour { get; set; }
        public byte StartMinute { get; set; }
        public byte StopDay { get; set; }
        public byte StopMonth { get; set; }
        public byte StopHour { get; set; }
        public byte StopMinute { get; set; }
    }

    /// <summary>
    /// Paramètre d'exploitation reçu d'une station.
    /// </summary>
    public class TransmissionExploitationParameterTOD : TransmissionTOD
    {
        /// <summary>
        /// Derives from TransmissionTOD, so WPTOD and APTOD carry the station fields,
        /// TransferNumber and Protocol along with Date.
        /// </summary>
        public DateTime Date { get; set; }
    }

    public class SMSTextTOD
    {
        public string Message { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class SupportParameterTOD
    {
        public string IPAdress { get; set; }
        public string PhoneNumber { get; set; }
    }
}
