/*
 * Decodes the body of a supervision message into station identity, hardware parameters, current
 * values and three kinds of value history. Decode runs the inherited header decoding, wraps the
 * body in a BitStream kept in m_RawStream, and calls SplitBloc until fewer than two bytes remain
 * past m_Cursor. Each call reads a one-byte type and a two-byte length at m_Cursor, decodes that
 * bloc and moves the cursor past it. Identity and hardware blocs write serial number, address,
 * version and revision straight onto the message, while the other handled types append bloc
 * objects to msg.Blocs; unrecognised types are skipped by their length. Encoding is refused.
 */
using System;
using System.Globalization;

using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Instance fields carry the state of one Decode call, so an instance must decode only one
    /// message at a time.
    /// </summary>
    public class LacbusRtuUiVDrv : LacbusRtuDrv
    {
        /// <summary>
        /// Message to translate
        /// </summary>
        LacbusPcMsg m_Message;
        /// <summary>
        /// Message stack
        /// </summary>
        BitStream m_RawStream;
        /// <summary>
        /// Commute header to data
        /// </summary>
        int m_Cursor;
        /// <summary>
        /// Serial Number of station
        /// </summary>
        ulong m_PLSerialNumber;
        /// <summary>
        /// Gives the uiconfiguration station
        /// </summary>
        UiConfigurationStationMsg m_UiconfStationMsg;

        public LacbusRtuUiVDrv()
        { }

        #region "Override functions"

        /// <summary>
        /// Always throws NotSupportedException, so callers get an exception rather than a false
        /// result.
        /// </summary>
        public override bool Encode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;
            throw new NotSupportedException("Encoding is not supported by this driver");
        }

        /// <summary>
        /// This method decodes a supervision message (create the LacbusRtuPcMessage instance
        /// containing data relative to the binary stream msg)
        /// </summary>
        /// <param name="msg">LacbusRtuPcMessage</param>
        /// <param name="errCode">Give the error code</param>
        /// <returns>True if succeeded</returns>
        public override bool Decode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;
            // errCode ends up as whatever HeaderDecode writes. The body is decoded afterwards in
            // every case, and only a CommProtocolDriverException overwrites that value.
            HeaderDecode(msg, out errCode);
            m_Message = msg;
            m_RawStream = new BitStream(((DataMsg)m_Message.UiMsg).Body);

            try
            {
                // A body shorter than two bytes decodes to true with nothing added. SplitBloc
                // moves m_Cursor forward on every path (by one byte, to the end, or past a bloc),
                // which guarantees the loop ends.
                m_Cursor = 0;
                //While there is enough for a minimal bloc
                while (m_Cursor < ((DataMsg)msg.UiMsg).Body.Length - 1)
                {
                    SplitBloc(msg.UiMsg);
                }
                return true;
            }
            catch (CommProtocolDriverException ex)
            {
                errCode = ex.ErrorCode;
                return false;
            }
            catch (ArgumentOutOfRangeException)
            {
                // An invalid day, month or time byte in a history date makes the DateTime
                // constructor throw this. Blocs and message fields set before the failure remain
                // on the message.
                return false;
            }
        }

        #endregion

        #region "private functions"

        /// <summary>
        /// Splits off one bloc at m_Cursor into its own zero-based BitStream and decodes it by
        /// type. The local bit is a byte offset into the bloc, and packed fields are read at bit *
        /// 8 plus a bit position. m_UiconfStationMsg is replaced for every bloc, so values set on
        /// it hold only the current bloc's data.
        /// </summary>
        void SplitBloc(UiMsg msg)
        {
            BitStream buf = new BitStream(3);
            int lengthAsInt;
            BitStream temp;
            ManagedBlocV blocType;
            int bit;

            //3 is bloc type (1 byte) and bloc length (2 bytes).
            //The goal is to manage cases when stuffing bits are introduced
            if (m_Cursor + 3 >= m_RawStream.Length / 8)
            {
                // Length / 8 is used as the body size in bytes. A header that would end at or past
                // it is treated as padding and one byte is skipped: 10 bytes with cursor 7 step to
                // 8, then 9, ending the loop.
                string message = string.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}",
                                    m_RawStream.Length, m_Cursor, 3);
                LogHandler.Write(0, 20483, message, "DebugFile", (SeverityLevel)3);
                m_Cursor++;
                return;
            }
            buf.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor, 3));
            lengthAsInt = buf.ReadUInt16(1);
            //The bloc length must fit in the remaining data
            if (m_Cursor + 3 + lengthAsInt > m_RawStream.Length / 8)
            {
                string message = string.Format("Bloc length exceeds remaining data: total length {0}, cursor position {1}, requested length {2}",
                                    m_RawStream.Length, m_Cursor, 3 + lengthAsInt);
                LogHandler.Write(0, 20483, message, "DebugFile", (SeverityLevel)3);
                // Setting the cursor to the body length ends Decode's loop, dropping this bloc and
                // everything after it. With 20 bytes, cursor 5 and length 15, the end would be 5 +
                // 3 + 15 = 23, which exceeds 20.
                m_Cursor = ((DataMsg)msg).Body.Length;
                return;
            }
            temp = new BitStream(lengthAsInt);
            temp.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor + 3, lengthAsInt));
            blocType = (ManagedBlocV)buf.ReadByte(0);
            bit = 0;
            m_UiconfStationMsg = new UiConfigurationStationMsg();
            // Captured once, so every current value in this bloc gets the same timestamp.
            DateTime now = DateTime.Now;

            switch (blocType)
            {
                case ManagedBlocV.ChainPLIndentify:
                    // Needs 9 bytes: two 16-bit numbers and a 5-byte serial. A shorter bloc sets
                    // nothing and is still skipped by its declared length.
                    if (lengthAsInt < bit + 4 + 5)
                    {
                        break;
                    }
                    int majorStation = temp.ReadUInt16(bit);
                    int minorStation = temp.ReadUInt16(bit + 2);
                    byte[] bestValue = temp.ReadBytes(bit + 4, 5);
                    BitStream buff = new BitStream(8);
                    // The five serial bytes fill the last five positions of a zeroed 8-byte buffer
                    // so they can be read back as one 64-bit number.
                    buff.WriteBytes(3, bestValue);
                    m_PLSerialNumber = buff.ReadUInt64(0);
                    bit = bit + 9;
                    m_UiconfStationMsg.SerialNumber = m_PLSerialNumber;
                    msg.SerialNumber = m_PLSerialNumber;
                    // Joins the station site number with the two 16-bit values, so site 12 with 3
                    // and 7 gives "12/3/7".
                    msg.PLAddress = string.Format("{0}/{1}/{2}", msg.StationSiteNumber, majorStation, minorStation);
                    break;

                case ManagedBlocV.HardwareParams:
                    int dataTotalLength = lengthAsInt;
                    BlocHardwareParamsMsg hardMsg = new BlocHardwareParamsMsg();
                    // The body is a list of entries, each a code byte, a length byte and that many
                    // data bytes. dataTotalLength drops by 2 plus the entry length, and the loop
                    // stops at zero or below. Length 7 holding (0, 1, x) and (5, 2, v, r) goes 7,
                    // 4, 0.
                    while (dataTotalLength > 0)
                    {
                        int codeIdent = temp.ReadByte(bit);
                        int dataLength = temp.ReadByte(1 + bit);
                        bit += 2;
                        dataTotalLength = dataTotalLength - (2 + dataLength);
                        //StationBatteryParameters
                        if (codeIdent == 0)
                        {
                            // Code 0 carries the battery type, code 255 a 16-bit device type, and
                            // every other code a version byte followed by a revision byte.
                            int batteryType = temp.ReadByte(bit);
                            hardMsg.BatteryType = batteryType;
                            m_UiconfStationMsg.BatteryParameter = hardMsg.BatteryType;
                        }
                        else if (codeIdent == 255)
                        {
                            //DataInitVersion
                            int PLType = (int)temp.ReadBits(bit * 8, 16);
                            hardMsg.DeviceType = (DeviceType)PLType;
                            m_UiconfStationMsg.DeviceType = hardMsg.DeviceType;
                        }
                        else
                        {
                            //VersionRevisionStationSoftware
                            int version = temp.ReadByte(bit);
                            int revision = temp.ReadByte(bit + 1);
                            hardMsg.Version = version;
                            hardMsg.Revision = revision;
                            m_UiconfStationMsg.Version = hardMsg.Version;
                            m_UiconfStationMsg.Revision = hardMsg.Revision;
                        }
                        // The offset moves by the declared entry length whatever the branch read,
                        // so any extra entry bytes are stepped over.
                        bit += dataLength;
                    }
                    //Message values
                    msg.Version = hardMsg.Version;
                    // These take hardMsg's values, which stay as constructed when no version entry
                    // appeared.
                    msg.Revision = hardMsg.Revision;
                    msg.Blocs.Add(hardMsg);
                    break;

                case ManagedBlocV.ParametersInformations:
                    // Each entry is a 16-bit word, then the value, then a lock byte only when the
                    // direction flag is set. The word holds the number in its first 12 bits, the
                    // data type in bits 13 and 14 and the flag in bit 15. An entry starts only
                    // while at least two bytes remain.
                    BlocCurrentStateMsg informationCurState = new BlocCurrentStateMsg();
                    while (bit < lengthAsInt - 1)
                    {
                        bool directionInfo = Convert.ToBoolean(temp.ReadBits(bit * 8 + 15, 1));
                        int dtPeriodic = (int)temp.ReadBits(bit * 8 + 13, 2);
                        uint number = temp.ReadBits(bit * 8, 12);
                        bit += 2;
                        InformationMsg DataValueLecture = new InformationMsg();

                        if (directionInfo)
                            DataValueLecture.Direction = InformationDirection.Value;
                        else
                            DataValueLecture.Direction = InformationDirection.Backup;
                        DataValueLecture.Number = (int)number;
                        DataValueLecture.Type = (DataType)dtPeriodic;
                        DataValueLecture.Date = now;
                        int increment = 0;
                        // Type 0 has no value bytes here. Type 1 is a byte where only 0 and 0xFF
                        // set false or true, type 2 an 8-byte double and type 3 a 4-byte float.
                        switch (dtPeriodic)
                        {
                            case 1:
                                byte intermediateValue = temp.ReadByte(bit);
                                increment = 1;
                                if (intermediateValue == 0)
                                    DataValueLecture.Value = false;
                                else if (intermediateValue == 0xff)
                                    DataValueLecture.Value = true;
                                break;
                            case 2:
                                DataValueLecture.Value = temp.ReadDouble(bit);
                                increment = 8;
                                break;
                            case 3:
                                DataValueLecture.Value = temp.ReadSingle(bit);
                                increment = 4;
                                break;
                        }
                        bit = bit + increment;

                        if (directionInfo)
                        {
                            int plLock = temp.ReadByte(bit);
                            // Enum.Parse on the decimal text accepts any byte value, including
                            // ones that name no PLLockState member.
                            DataValueLecture.PLLock = (PLLockState)Enum.Parse(typeof(PLLockState), plLock.ToString());
                            bit++;
                        }
                        informationCurState.InformationMessages.Add(DataValueLecture);
                    }
                    msg.Blocs.Add(informationCurState);
                    break;

                case ManagedBlocV.InformationHistories:
                    // A six-byte date heads the bloc, then each entry carries its own number word
                    // and value. Every entry gets that same date and no scaling.
                    BlocInfosHistoryMsg histoMsg = new BlocInfosHistoryMsg();
                    byte[] histoArray = new byte[6];
                    histoArray = temp.ReadBytes(bit, 6);
                    // The bytes are day, month, two-digit year, hour, minute and second. The
                    // century comes from the clock: the first two digits of the present year times
                    // 100, plus the year byte.
                    int histoCurrentYear = (Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + histoArray[2]);
                    DateTime firstArchiveDate = new DateTime(histoCurrentYear, histoArray[1], histoArray[0], histoArray[3], histoArray[4], histoArray[5]);
                    bit = bit + 6;
                    while (bit < lengthAsInt)
                    {
                        bool direction = Convert.ToBoolean(temp.ReadBits(bit * 8 + 15, 1));
                        int dtPeriodic = (int)temp.ReadBits(bit * 8 + 13, 2);
                        uint number = temp.ReadBits(bit * 8, 12);
                        bit += 2;
                        ArchivedInformationMsg archInformation = new ArchivedInformationMsg();
                        archInformation.Direction = direction == true ? (int)InformationDirection.Value : (int)InformationDirection.Backup;
                        archInformation.Number = (int)number;
                        archInformation.DataType = (DataType)dtPeriodic;
                        archInformation.Date = firstArchiveDate;
                        int increment = 0;
                        switch (dtPeriodic)
                        {
                            case 1:
                                byte intermediateValue = temp.ReadByte(bit);
                                increment = 1;
                                if (intermediateValue == 0)
                                    archInformation.Value = 0;
                                else if (intermediateValue == 0xFF)
                                    archInformation.Value = 1;
                                break;
                            case 2:
                                archInformation.Value = temp.ReadDouble(bit);
                                increment = 8;
                                break;
                            case 3:
                                archInformation.Value = (double)temp.ReadSingle(bit);
                                increment = 4;
                                break;
                        }
                        bit += increment;
                        histoMsg.AddArchive(archInformation);
                    }
                    msg.Blocs.Add(histoMsg);
                    break;

                case ManagedBlocV.PeriodicInformationHistories:
                    // After the date header comes one number word for the whole series, a 16-bit
                    // period in minutes and a 4-byte float factor. Fixed-width samples of a single
                    // data type follow until the bloc ends.
                    BlocInfosHistoryMsg histoMsgp = new BlocInfosHistoryMsg();
                    byte[] histoArrayp = new byte[6];
                    histoArrayp = temp.ReadBytes(bit, 6);
                    int histoCurrentYearp = (Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + histoArrayp[2]);
                    DateTime firstArchiveDatep = new DateTime(histoCurrentYearp, histoArrayp[1], histoArrayp[0], histoArrayp[3], histoArrayp[4], histoArrayp[5]);
                    bit = bit + 6;
                    bool directionp = Convert.ToBoolean(temp.ReadBits(bit * 8 + 15, 1));
                    int dtPeriodicp = (int)temp.ReadBits(bit * 8 + 13, 2);
                    uint numberp = temp.ReadBits(bit * 8, 12);
                    bit += 2;
                    int timePeriodp = (int)temp.ReadBits(bit * 8, 16);
                    bit += 2;
                    float coeffAdjustementp = temp.ReadSingle(bit);
                    bit += 4;
                    int periodIndex = 0;
                    while (bit < lengthAsInt)
                    {
                        ArchivedInformationMsg archInformation = new ArchivedInformationMsg();
                        int loopincrementp = 0;
                        switch (dtPeriodicp)
                        {
                            // Unlike current values, type 0 here is a 2-byte unsigned sample.
                            case 0:
                                archInformation.Value = (double)temp.ReadUInt16(bit);
                                loopincrementp = 2;
                                break;
                            case 1:
                                byte intermediateValuep = temp.ReadByte(bit);
                                loopincrementp = 1;
                                if (intermediateValuep == 0)
                                    archInformation.Value = 0;
                                else if (intermediateValuep == 0xFF)
                                    archInformation.Value = 1;
                                break;
                            case 2:
                                archInformation.Value = temp.ReadDouble(bit);
                                loopincrementp = 8;
                                break;
                            case 3:
                                archInformation.Value = (double)temp.ReadSingle(bit);
                                loopincrementp = 4;
                                break;
                        }
                        bit += loopincrementp;
                        archInformation.Direction = directionp == true ? (int)InformationDirection.Value : (int)InformationDirection.Backup;
                        archInformation.Number = (int)numberp;
                        archInformation.DataType = (DataType)dtPeriodicp;
                        // Sample n is dated n periods after the header date and scaled by the
                        // factor. With a 15-minute period and factor 0.5, a raw 120 at n = 2
                        // becomes 60, dated 30 minutes later.
                        archInformation.Date = firstArchiveDatep.AddMinutes(timePeriodp * periodIndex);
                        archInformation.Value = archInformation.Value * coeffAdjustementp;
                        histoMsgp.AddArchive(archInformation);
                        periodIndex++;
                    }
                    msg.Blocs.Add(histoMsgp);
                    break;

                case ManagedBlocV.IncrementalInformationHistories:
                    // Uses the periodic header without a data type, followed by a 32-bit start
                    // value and variable-width deltas. Each archive is the start plus the deltas
                    // so far, times the factor.
                    BlocInfosHistoryMsg histoMsgc = new BlocInfosHistoryMsg();
                    bit = 0;
                    int incrementConfig = 0;
                    byte[] histoArrayc = new byte[6];
                    histoArrayc = temp.ReadBytes(bit, 6);
                    int histoCurrentYearc = (Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + histoArrayc[2]);
                    DateTime firstArchiveDatec = new DateTime(histoCurrentYearc, histoArrayc[1], histoArrayc[0], histoArrayc[3], histoArrayc[4], histoArrayc[5]);
                    bit = bit + 6;
                    bool directionc = Convert.ToBoolean(temp.ReadBits(bit * 8 + 15, 1));
                    uint numberc = temp.ReadBits(bit * 8, 12);
                    bit += 2;
                    int timePeriodc = (int)temp.ReadBits(bit * 8, 16);
                    bit += 2;
                    float coeffAdjustementc = temp.ReadSingle(bit);
                    // Round-tripping through "e" format (six mantissa decimals, current culture
                    // both ways) rounds the float to seven significant digits, so a float 0.1
                    // becomes the double 0.1.
                    double coeffAdjustment = Convert.ToDouble(coeffAdjustementc.ToString("e"));
                    bit += 4;
                    int actualIncrement = (int)temp.ReadBits(bit * 8, 32);
                    bit += 4;
                    int counter = 0;

                    //Creation of the first archive
                    if (bit == lengthAsInt)
                    {
                        // Reached only when no delta bytes follow. Otherwise the loop's first pass
                        // makes the same archive, so the start value is archived exactly once.
                        ArchivedInformationMsg archInformationFirst = new ArchivedInformationMsg();
                        archInformationFirst.Direction = directionc == true ? (int)InformationDirection.Value : (int)InformationDirection.Backup;
                        archInformationFirst.Number = (int)numberc;
                        archInformationFirst.Date = firstArchiveDatec.AddMinutes(timePeriodc * counter);
                        archInformationFirst.Value = ((long)actualIncrement + incrementConfig) * coeffAdjustment;
                        histoMsgc.AddArchive(archInformationFirst);
                    }
                    while (bit < lengthAsInt)
                    {
                        ArchivedInformationMsg archInformation = new ArchivedInformationMsg();

                        if (counter != 0)
                        {
                            // From the second pass on, the first two bits of the current byte pick
                            // the delta width. Code 0 means no change in one byte, 1 a 6-bit delta
                            // in one byte, 2 a 14-bit delta over two bytes, and 3 a 22-bit delta
                            // over three bytes; deltas are never negative.
                            int incrementTimeType = (int)temp.ReadBits(bit * 8, 2);
                            int loopincrement = 0;

                            switch (incrementTimeType)
                            {
                                case 0:
                                    loopincrement = 0;
                                    bit++;
                                    break;
                                case 1:
                                    loopincrement = (int)temp.ReadBits(bit * 8 + 2, 6);
                                    bit++;
                                    break;
                                case 2:
                                    loopincrement = (int)temp.ReadBits(bit * 8 + 2, 14);
                                    bit += 2;
                                    break;
                                case 3:
                                    loopincrement = (int)temp.ReadBits(bit * 8 + 2, 22);
                                    bit += 3;
                                    break;
                            }
                            incrementConfig = incrementConfig + loopincrement;
                        }

                        archInformation.Direction = directionc == true ? (int)InformationDirection.Value : (int)InformationDirection.Backup;
                        archInformation.Number = (int)numberc;
                        archInformation.Date = firstArchiveDatec.AddMinutes(timePeriodc * counter);
                        // The sum is taken as long so start plus deltas cannot overflow int. For
                        // example, start 1000, factor 0.01 and deltas 5 and 20 give 10, 10.05 and
                        // 10.25 at 0, 1 and 2 periods.
                        archInformation.Value = ((long)actualIncrement + incrementConfig) * coeffAdjustment;
                        histoMsgc.AddArchive(archInformation);
                        counter++;
                    }
                    msg.Blocs.Add(histoMsgc);
                    break;
            }
            // This runs for every type, including ones the switch ignores, so an unknown bloc is
            // skipped as a whole.
            m_Cursor = m_Cursor + 3 + lengthAsInt;
        }
        #endregion

        /// <summary>
        /// Enumerates all managed blocs
        /// </summary>
        enum ManagedBlocV : int
        {
            /// <summary>
            /// These blocs are not managed
            /// </summary>
            Undef = 0x00,

            /// <summary>
            /// These blocs contains pl serial number
            /// </summary>
            ChainPLIndentify = 0x0044,

            /// <summary>
            /// these blocs contain hardware
            /// </summary>
            HardwareParams = 0x004a,

            /// <summary>
            /// these blocs contain parameters informations
            /// </summary>
            ParametersInformations = 0x0042,

            /// <summary>
            /// these blocs contain historics information
            /// </summary>
            InformationHistories = 0x0045,

            /// <summary>
            /// these blocs contain periodics informations histories
            /// </summary>
            PeriodicInformationHistories = 0x0048,

            /// <summary>
            /// these blocs contain incrementals informations histories
            /// </summary>
            IncrementalInformationHistories = 0x0054,

            /// <summary>
            /// These blocs are not managed
            /// </summary>
            None = Undef
        }
    }
}
