/*
 * Decodes the body of an archive SMS into a BlocInfosHistoryMsg of dated archive samples, which is
 * appended to the UI message's Blocs. Decode reads a 56-bit preamble (start date, information
 * number, period, sample count and archive type), stores it in fields, then calls SplitBloc once
 * per sample. Decode and SplitBloc share the bit position through m_Cursor. The running counter,
 * sample width, conversion and flow coefficient are set on the first sample and reused by later
 * ones, so samples must be read strictly in order. The ProtocoleVersion set by DecodeHeader
 * chooses the transmission type and the scaling, and rejects flow archives before version 2, with
 * errors surfacing as false plus an error code.
 */
using System;
using System.Globalization;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Driver de protocole de SMS
    /// </summary>
    public class SMSUiArchiveDrv : SMSDrv
    {
        #region Constructeurs

        /// <summary>
        /// Initializes a new instance of the <see cref="SMSUiArchiveDrv"/> class.
        /// </summary>
        public SMSUiArchiveDrv()
            : base()
        {
        }
        #endregion Constructeurs

        #region Structures internes
        /// <summary>
        /// The 3-bit archive type read in Decode is cast to this enum. Values 4 to 7 match no
        /// member and produce archives with no value read.
        /// </summary>
        private enum ArchivageType
        {
            IncrementalCounter = 0,
            FixCounteur = 1,
            IncrementalFlowCounter = 2,
            IncrementalFlow = 3,
        }
        #endregion Structures internes

        /// <summary>
        /// m_Cursor is the bit offset in m_RawStream where the next sample starts. Decode sets it
        /// past the preamble and SplitBloc advances it after each sample.
        /// </summary>
        private int m_Cursor = 0;
        private BitStream m_RawStream;
        private ArchivageType m_Type;
        private int m_NumberInfo;
        private DateTime m_Date;
        private int m_ArchPeriod;
        private int m_NbSamples;
        /// <summary>
        /// m_CptSamples is the zero-based index of the sample being read. Index 0 carries the
        /// absolute values and settings, and later samples carry deltas.
        /// </summary>
        private int m_CptSamples = 0;
        /// <summary>
        /// The running counter is rebuilt from the absolute first value plus each later delta.
        /// </summary>
        private int m_CurrentValue;
        private int m_SampleSize;
        /// <summary>
        /// m_conversion is the divisor for FixCounteur scaling; UInt16.MaxValue means no scaling.
        /// </summary>
        private int m_conversion;
        private int m_NumberInfoFlow;//pour FlowCounter et FlowIncr
        private float m_CoeffFlow;//pour FlowCounter et FlowIncr

        /// <summary>
        /// Methode de decodage du message
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <param name="errCode">code d'erreur</param>
        /// <returns>true si succes</returns>
        public override bool Decode(LacbusPcMsg msg, out int errCode)
        {
            //cf documentation
            //on init 
            errCode = 0;
            // The cursor and sample index are reset for each message. m_SampleSize, m_conversion
            // and m_CoeffFlow are reassigned only when sample 0 of the matching type is read.
            m_Cursor = 0;
            BlocInfosHistoryMsg blocIHM = new BlocInfosHistoryMsg(); //le conteneur IHM
            BitStream uiBody = new BitStream(msg.UiMsg.Body);
            m_RawStream = new BitStream(uiBody.ReadBytes(0, msg.UiMsg.Body.Length));//on recopie le body pour pouvoir s'en servir a l'interieur des methodes
            int cursor = m_Cursor;

            // The preamble holds day 5, month 4, year 7, hour 5 and minutes 6 bits, then info
            // number 10, period 8, sample count 8 and type 3 bits: 56 bits in all, so samples
            // start at bit 56.
            int day = (int)m_RawStream.ReadBits(cursor, 5);
            cursor += 5;
            int month = (int)m_RawStream.ReadBits(cursor, 4);
            cursor += 4;
            int year = (int)m_RawStream.ReadBits(cursor, 7);
            cursor += 7;
            int hour = (int)m_RawStream.ReadBits(cursor, 5);
            cursor += 5;
            int minutes = (int)m_RawStream.ReadBits(cursor, 6);
            cursor += 6;
            //reconstitution de la date 
            int iDate = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + year;
            // An out-of-range field, such as month 0 or day 31 in a 30-day month, makes the
            // DateTime constructor throw ArgumentOutOfRangeException, which the catch below does
            // not handle.
            m_Date = new DateTime(iDate, month, day, hour, minutes, 0);
            m_NumberInfo = (int)m_RawStream.ReadBits(cursor, 10);
            cursor += 10;
            m_ArchPeriod = (int)m_RawStream.ReadBits(cursor, 8);
            cursor += 8;
            m_NbSamples = (int)m_RawStream.ReadBits(cursor, 8);
            cursor += 8;
            m_Type = (ArchivageType)m_RawStream.ReadBits(cursor, 3);
            cursor += 3;
            m_Cursor = cursor;

            try
            {
                m_CptSamples = 0;
                // With a sample count of 0 the loop never runs, and an empty block is still added.
                // SplitBloc tells sample 0 from later samples by m_CptSamples, so the index is
                // incremented only after each call.
                while (m_CptSamples < m_NbSamples)
                {
                    SplitBloc(msg.UiMsg, blocIHM);
                    m_CptSamples++;
                }
                //on ajoute le bloc reconstitue avec FID 0
                msg.UiMsg.Blocs.Add(blocIHM);
                return true;
            }
            catch (CommProtocolDriverException ex)
            {
                errCode = ex.ErrorCode;
                return false;
            }
        }

        private void SplitBloc(UiMsg SplitBloc, BlocInfosHistoryMsg blocIHM)
        {
            try
            {
                if (SplitBloc.Stream != null)
                {
                    // Reads start at the shared cursor, and the local copy is written back only
                    // once the whole sample has been read.
                    int cursor = m_Cursor;

                    if (m_CptSamples != 0)
                    {
                        // Each later sample is dated m_ArchPeriod minutes after the previous one:
                        // with period 15 and a start at 10:00, three samples are dated 10:00,
                        // 10:15 and 10:30.
                        m_Date = m_Date.AddMinutes(m_ArchPeriod);
                    }

                    ArchivedInformationMsg archivedInformation = new ArchivedInformationMsg();
                    archivedInformation.Number = m_NumberInfo;
                    archivedInformation.Date = m_Date;
                    // Periodique holds for version 2 and later. Versions 0 and 1 replace it per
                    // archive type below.
                    archivedInformation.Type = TransmissionTypeMsg.Periodique;
                    switch (m_Type)
                    {
                        case ArchivageType.IncrementalCounter:
                            if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                archivedInformation.Type = TransmissionTypeMsg.CLTIncident;;
                            // Sample 0 carries a 32-bit absolute counter plus 2 skipped bits, in
                            // the position where later samples hold their size code.
                            if (m_CptSamples == 0)
                            {
                                m_CurrentValue = (int)m_RawStream.ReadBits(cursor, 32);
                                cursor += 32;
                                cursor += 2;
                            }
                            else
                            {
                                int val = 0;
                                // Size code 0 adds nothing and reads no bits, while 1, 2 and 3
                                // read a 6, 14 or 22-bit delta, so a sample takes 2, 8, 16 or 24
                                // bits. Example: counter 1000, then code 1 with delta 5, gives
                                // 1005.
                                int sampSize = (int)m_RawStream.ReadBits(cursor, 2);
                                cursor += 2;
                                switch (sampSize)
                                {
                                    case 1:
                                        val = (int)m_RawStream.ReadBits(cursor, 6);
                                        cursor += 6;
                                        break;
                                    case 2:
                                        val = (int)m_RawStream.ReadBits(cursor, 14);
                                        cursor += 14;
                                        break;
                                    case 3:
                                        val = (int)m_RawStream.ReadBits(cursor, 22);
                                        cursor += 22;
                                        break;
                                    default:
                                        break;
                                }
                                m_CurrentValue += val;
                            }
                            archivedInformation.Value = m_CurrentValue;
                            break;
                        case ArchivageType.FixCounteur:
                            if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                archivedInformation.Type = TransmissionTypeMsg.CLTIntervention;

                            if (m_CptSamples == 0)
                            {
                                // Sample 0 starts with an 8-bit type that selects 8, 10, 12 or
                                // 16-bit samples, and that width holds for every later sample. Any
                                // other type leaves m_SampleSize as it was.
                                int typeSample = (int)m_RawStream.ReadBits(cursor, 8);
                                cursor += 8;
                                // ajoute pour le coefficient
                                m_conversion = UInt16.MaxValue;
                                switch (typeSample)
                                {
                                    case 0: m_SampleSize = 8;
                                        if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                            m_conversion = 255;
                                        break;
                                    case 1: m_SampleSize = 10;
                                        if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                            m_conversion = 1023;
                                        break;
                                    case 2: m_SampleSize = 12; 
                                        if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                            m_conversion = 4095;
                                        break;
                                    case 3: m_SampleSize = 16;
                                        if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                            m_conversion = UInt16.MaxValue;
                                        break;
                                    default: break;
                                }
                            }
                            int curr = (int)m_RawStream.ReadBits(cursor, m_SampleSize);
                            cursor += m_SampleSize;
                            // Versions 0 and 1 stretch narrower samples to the 16-bit range: a
                            // 10-bit reading of 512 becomes 512 * 65535 / 1023 ≈ 32799.5.
                            if (m_conversion != UInt16.MaxValue)
                                archivedInformation.Value = curr * (double)UInt16.MaxValue / m_conversion;
                            else
                                archivedInformation.Value = curr;
                            break;
                        case ArchivageType.IncrementalFlowCounter:
                        case ArchivageType.IncrementalFlow:
                            if (SplitBloc.ProtocoleVersion == 0 || SplitBloc.ProtocoleVersion == 1)
                                throw new CommProtocolDriverException("SMSUiArchiveDrv : IncrementalFlowCounter et IncrementalFlow n'existe qu'en V2");

                            // Each flow sample yields two archives: this flow entry under
                            // m_NumberInfoFlow, added first, and the counter entry under
                            // m_NumberInfo, added at the end.
                            ArchivedInformationMsg flowArchivedInformation = new ArchivedInformationMsg();

                            if (m_CptSamples == 0)
                            {
                                // Sample 0 holds a 10-bit flow info number, a 32-bit float
                                // coefficient, a 32-bit absolute counter, then a 2-bit size code
                                // and a first delta of 0, 6, 14 or 22 bits.
                                m_NumberInfoFlow = (int)m_RawStream.ReadBits(cursor, 10);
                                cursor += 10;

                                // The 32 bits are reinterpreted by ReadSingle as the flow
                                // coefficient kept for all later samples.
                                BitStream conv = new BitStream(m_RawStream.ReadBits(cursor, 1, 32));//Dans l'énoncé du problème, il semblerait que le format soit en float
                                m_CoeffFlow = (Single)conv.ReadSingle(0);
                                cursor += 32;

                                m_CurrentValue = (int)m_RawStream.ReadBits(cursor, 32);
                                cursor += 32;

                                int sampSize = (int)m_RawStream.ReadBits(cursor, 2);
                                cursor += 2;

                                switch (sampSize)
                                {
                                    case 0: m_SampleSize = 0;
                                        break;
                                    case 1: m_SampleSize = 6;
                                        break;
                                    case 2: m_SampleSize = 14;
                                        break;
                                    case 3: m_SampleSize = 22;
                                        break;
                                    default: break;
                                }

                                // The first delta feeds only the flow archive. The counter archive
                                // of sample 0 keeps the absolute 32-bit value.
                                int value = (int)m_RawStream.ReadBits(cursor, m_SampleSize);
                                cursor += m_SampleSize;

                                flowArchivedInformation.Value = (Single)(value * m_CoeffFlow);
                                flowArchivedInformation.Date = m_Date;
                                flowArchivedInformation.Number = m_NumberInfoFlow;
                                flowArchivedInformation.Type = archivedInformation.Type;
                                blocIHM.AddArchive(flowArchivedInformation);

                                archivedInformation.Value = m_CurrentValue;
                            }
                            else
                            {
                                int val = 0;
                                int sampSize = (int)m_RawStream.ReadBits(cursor, 2);
                                cursor += 2;
                                switch (sampSize)
                                {
                                    case 1:
                                        val = (int)m_RawStream.ReadBits(cursor, 6);
                                        cursor += 6;
                                        break;
                                    case 2:
                                        val = (int)m_RawStream.ReadBits(cursor, 14);
                                        cursor += 14;
                                        break;
                                    case 3:
                                        val = (int)m_RawStream.ReadBits(cursor, 22);
                                        cursor += 22;
                                        break;
                                    default:
                                        break;
                                }
                                // Later samples add the delta to the counter and report its scaled
                                // value as flow: counter 1000 with delta 14 becomes 1014, and with
                                // coefficient 0.5 the flow is 7.
                                m_CurrentValue += val;

                                flowArchivedInformation.Value = (Single)(val * m_CoeffFlow);
                                flowArchivedInformation.Date = m_Date;
                                flowArchivedInformation.Number = m_NumberInfoFlow;
                                flowArchivedInformation.Type = archivedInformation.Type;
                                blocIHM.AddArchive(flowArchivedInformation);

                                archivedInformation.Value = m_CurrentValue;
                            }
                            break;
                        // Types 4 to 7 consume no bits, and the archive is added with only its
                        // number, date and type.
                        default:
                            break;
                    }
                    // The cursor is saved only when the sample finishes, so a throw earlier in the
                    // sample leaves m_Cursor at that sample's start.
                    m_Cursor = cursor;
                    blocIHM.AddArchive(archivedInformation);
                }
                else
                {
                    // Only Stream is checked here; the sample bits come from the copy of Body
                    // taken in Decode.
                    throw new CommProtocolDriverException("SMSUiArchiveDrv Stream null");
                }
            }

            catch (CommProtocolDriverException)
            {
                // The exception is rethrown unchanged so that Decode turns it into errCode and a
                // false result.
                throw;
            }
        }
    }
}
