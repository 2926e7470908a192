using System;
using System.Collections.Generic;

namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Information reçue d'une station.
    /// </summary>
    public class ReceivedInformationTOD : ITOD
    {
        public int StationSiteNumber { get; set; }
        public ulong StationSerialNumber { get; set; }
        public string StationAdress { get; set; }
        public int TransferNumber { get; set; }
        public TransmissionTypeTOD Type { get; set; }
        public DataTypeTOD DataType { get; set; }
        public double Value { get; set; }
        public DateTime Date { get; set; }
        public PLLockState IsPlLocked { get; set; }
    }

    /// <summary>
    /// Diagnostic du frontal (Number = -1 : non renseigné).
    /// </summary>
    public class ReceivedFrontEndDiagTOD
    {
        public int Number { get; set; }
        public bool Value { get; set; }
        public DateTime Date { get; set; }
        public string Address { get; set; }

        public ReceivedFrontEndDiagTOD()
        {
            // An entry still at -1 also holds the defaults false and DateTime.MinValue, which are
            // not readings.
            Number = -1;
        }
    }

    /// <summary>
    /// Etats du frontal reçus.
    /// </summary>
    public class ReceivedFrontEndStatesTOD : ITOD
    {
        public ReceivedFrontEndDiagTOD IPDiag { get; set; }
        public ReceivedFrontEndDiagTOD FrontalDiag { get; set; }
        /// <summary>
        /// The tables have private setters and are only assigned in the constructor, so they are
        /// never null and are filled in place.
        /// </summary>
        public List<ReceivedFrontEndDiagTOD> MainPLSupportDiagTable { get; private set; }
        public List<ReceivedFrontEndDiagTOD> SecondaryPLSupportDiagTable { get; private set; }
        public List<ReceivedFrontEndDiagTOD> PLDiagTable { get; private set; }
        public List<ReceivedFrontEndDiagTOD> ModemDiagTable { get; private set; }
        public List<ReceivedFrontEndDiagTOD> CommunicationStatePLTable { get; private set; }

        public ReceivedFrontEndStatesTOD()
        {
            // The two single diagnostics start as placeholders with Number -1, not null. Their
            // setters are public, so callers can replace them.
            IPDiag = new ReceivedFrontEndDiagTOD();
            FrontalDiag = new ReceivedFrontEndDiagTOD();
            MainPLSupportDiagTable = new List<ReceivedFrontEndDiagTOD>();
            SecondaryPLSupportDiagTable = new List<ReceivedFrontEndDiagTOD>();
            PLDiagTable = new List<ReceivedFrontEndDiagTOD>();
            ModemDiagTable = new List<ReceivedFrontEndDiagTOD>();
            CommunicationStatePLTable = new List<ReceivedFrontEndDiagTOD>();
        }
    }
}
