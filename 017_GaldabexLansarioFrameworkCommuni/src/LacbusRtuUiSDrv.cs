/*
 * Decodes the body of a supervision message into value-history blocs and appends them to the
 * message's bloc list. Decode runs the inherited header decoding first, wraps the body in a
 * BitStream kept in m_RawStream, then calls SplitBloc repeatedly. Each SplitBloc call reads one
 * bloc at byte offset m_Cursor and always moves m_Cursor forward, which is what lets Decode's loop
 * end. A bloc is a one-byte type, a two-byte length and that many body bytes; only periodic
 * histories and configuration blocs produce output, and every other type is skipped by its length.
 */
using System;
using System.Globalization;

using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// All decoding state lives in instance fields that each Decode call resets, so one instance
    /// must decode one message at a time.
    /// </summary>
    public class LacbusRtuUiSDrv : LacbusRtuDrv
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

        public LacbusRtuUiSDrv()
        { }

        #region "Override functions"

        /// <summary>
        /// This method encodes a supervision message (create the binary stream relative
        /// to msg parameter)
        /// </summary>
        /// <param name="msg">LacbusRtuPcMessage</param>
        /// <param name="errCode">Give the error code</param>
        /// <returns>True if succeeded</returns>
        public override bool Encode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;
            try
            {
               
                return true;
            }
            catch (CommProtocolDriverException ex)
            {
                errCode = ex.ErrorCode;
                return false;
            }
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
            // errCode takes whatever value HeaderDecode writes, and the body is decoded in every
            // case; only a CommProtocolDriverException below replaces that value.
            HeaderDecode(msg, out errCode);
            m_Message = msg;
            m_RawStream = new BitStream(((DataMsg)m_Message.UiMsg).Body);

            try
            {
                // The loop needs at least two bytes left, so an empty or one-byte body returns
                // true with no blocs. SplitBloc moves the cursor on every path: by one byte, to
                // the body end, or past a whole bloc.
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
                // constructor throw this. Blocs added before the failure stay in msg.Blocs, and
                // errCode keeps the header value.
                return false;
            }
        }

        #endregion

        #region "private functions"

        /// <summary>
        /// Copies one bloc's body into its own BitStream so that offsets inside the bloc start at
        /// zero, then decodes it by type. The local bit is a byte offset into that copy, and packed
        /// fields are read at bit * 8 plus a bit position.
        /// </summary>
        void SplitBloc(UiMsg msg)
        {
            BitStream buf = new BitStream(3);
            int lengthAsInt;
            BitStream temp;
            ManagedBlocS blocType;
            int bit;

            //3 is bloc type (1 byte) and bloc length (2 bytes).
            //The goal is to manage cases when stuffing bits are introduced
            if (m_Cursor + 3 >= m_RawStream.Length / 8)
            {
                // Length / 8 is compared as a body size in bytes. A header that would end at or
                // past it counts as padding, and one byte is skipped: a 10-byte body with cursor 7
                // steps to 8, then 9, and Decode's loop stops.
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
                // Moving the cursor to the body end stops Decode's loop, so this bloc and anything
                // after it are dropped. With a 20-byte body, cursor 5 and length 15, the end would
                // be 5 + 3 + 15 = 23, which exceeds 20.
                m_Cursor = ((DataMsg)msg).Body.Length;
                return;
            }
            temp = new BitStream(lengthAsInt);
            temp.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor + 3, lengthAsInt));
            blocType = (ManagedBlocS)buf.ReadByte(0);
            bit = 0;
            m_UiconfStationMsg = new UiConfigurationStationMsg();

            switch (blocType)
            {
                case ManagedBlocS.PeriodicInformationHistories:
                    BlocInfosHistoryMsg histoMsgp = new BlocInfosHistoryMsg();
                    byte[] histoArrayp = new byte[6];
                    histoArrayp = temp.ReadBytes(bit, 6);
                    // The six bytes are day, month, two-digit year, hour, minute and second. The
                    // full year is the first two digits of the current year times 100 plus the
                    // year byte, so the century follows the clock.
                    int histoCurrentYearp = (Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + histoArrayp[2]);
                    DateTime firstArchiveDatep = new DateTime(histoCurrentYearp, histoArrayp[1], histoArrayp[0], histoArrayp[3], histoArrayp[4], histoArrayp[5]);
                    bit += 6;
                    // This 16-bit word packs the information number in its first 12 bits, the data
                    // type in bits 13 and 14, and the direction flag in bit 15.
                    bool directionp = Convert.ToBoolean(temp.ReadBits(bit * 8 + 15, 1));
                    int dtPeriodicp = (int)temp.ReadBits(bit * 8 + 13, 2);
                    uint numberp = temp.ReadBits(bit * 8, 12);
                    bit += 2;
                    // A 16-bit period in minutes and a 4-byte float factor follow, and the rest of
                    // the bloc holds samples.
                    int timePeriodp = (int)temp.ReadBits(bit * 8, 16);
                    bit += 2;
                    float coeffAdjustementp = temp.ReadSingle(bit);
                    bit += 4;
                    int increment = 0;
                    while (bit < lengthAsInt)
                    {
                        ArchivedInformationMsg archInformation = new ArchivedInformationMsg();
                        int loopincrementp = 0;
                        switch (dtPeriodicp)
                        {
                            // One data type covers every sample: 0 is a 2-byte unsigned value, 1 a
                            // single byte, 2 an 8-byte double and 3 a 4-byte float.
                            case 0:
                                archInformation.Value = (double)temp.ReadUInt16(bit);
                                loopincrementp = 2;
                                break;
                            case 1:
                                // Only 0 and 0xFF map to 0 and 1; any other byte leaves Value
                                // unchanged before scaling.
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
                        // Sample n is dated n periods after the header date and then scaled. With
                        // a 15-minute period and factor 0.5, a raw 120 at n = 2 becomes 60, dated
                        // 30 minutes later.
                        archInformation.Date = firstArchiveDatep.AddMinutes(timePeriodp * increment);
                        archInformation.Value = archInformation.Value * coeffAdjustementp;
                        histoMsgp.AddArchive(archInformation);
                        increment++;
                    }
                    msg.Blocs.Add(histoMsgp);
                    break;

                // Uses the same date, number, direction, period and factor header as the periodic
                // case but reads no data type. A 32-bit start value follows, and the rest of the
                // bloc is delta-coded.
                case ManagedBlocS.Configuration:
                    BlocInfosHistoryMsg histoMsg = new BlocInfosHistoryMsg();
                    bit = 0;
                    int incrementConfig = 0;
                    byte[] histoArray = new byte[6];
                    histoArray = temp.ReadBytes(bit, 6);
                    int histoCurrentYear = (Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + histoArray[2]);
                    DateTime firstArchiveDate = new DateTime(histoCurrentYear, histoArray[1], histoArray[0], histoArray[3], histoArray[4], histoArray[5]);
                    bit += 6;
                    bool direction = Convert.ToBoolean(temp.ReadBits(bit * 8 + 15, 1));
                    uint number = temp.ReadBits(bit * 8, 12);
                    bit += 2;
                    int timePeriod = (int)temp.ReadBits(bit * 8, 16);
                    bit += 2;
                    float coeffAdjustementc = temp.ReadSingle(bit);
                    // Formatting with "e" keeps six mantissa decimals, and both conversions use
                    // the current culture. The float is therefore rounded to seven significant
                    // digits, so a float 0.1 becomes the double 0.1.
                    double coeffAdjustment = Convert.ToDouble(coeffAdjustementc.ToString("e"));
                    bit += 4;
                    int actualIncrement = (int)temp.ReadBits(bit * 8, 32);
                    bit += 4;
                    int counter = 0;

                    //Creation of the first archive
                    if (bit == lengthAsInt)
                    {
                        // This runs only when no delta bytes follow. Otherwise the loop's first
                        // pass creates the same archive, so the start value is archived exactly
                        // once.
                        ArchivedInformationMsg archInformation = new ArchivedInformationMsg();
                        archInformation.Direction = direction == true ? (int)InformationDirection.Value : (int)InformationDirection.Backup;
                        archInformation.Number = (int)number;
                        archInformation.Date = firstArchiveDate.AddMinutes(timePeriod * counter);
                        archInformation.Value = ((long)actualIncrement + incrementConfig) * coeffAdjustment;
                        histoMsg.AddArchive(archInformation);
                    }
                    while (bit < lengthAsInt)
                    {
                        ArchivedInformationMsg archInformation = new ArchivedInformationMsg();

                        if (counter != 0)
                        {
                            // From the second pass on, the first two bits of the current byte pick
                            // the delta width. Code 0 means no change in one byte, 1 a 6-bit delta
                            // in one byte, 2 a 14-bit delta over two bytes, and 3 a 22-bit delta
                            // over three bytes.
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

                        archInformation.Direction = direction == true ? (int)InformationDirection.Value : (int)InformationDirection.Backup;
                        archInformation.Number = (int)number;
                        archInformation.Date = firstArchiveDate.AddMinutes(timePeriod * counter);
                        // Summing as long keeps start plus deltas from overflowing int. For
                        // example, start 1000, factor 0.01 and deltas 5 then 20 give 10, 10.05 and
                        // 10.25, at 0, 1 and 2 periods.
                        archInformation.Value = ((long)actualIncrement + incrementConfig) * coeffAdjustment;
                        histoMsg.AddArchive(archInformation);
                        counter++;
                    }
                    msg.Blocs.Add((BlocDataMsg)histoMsg);
                    break;
            }
            // This runs for every type, including ones the switch ignores, so unknown blocs are
            // skipped whole.
            m_Cursor = m_Cursor + 3 + lengthAsInt;
        }
        #endregion

        /// <summary>
        /// Enumerates all managed blocs
        /// </summary>
        enum ManagedBlocS : int
        {
            /// <summary>
            /// These blocs are not managed
            /// </summary>
            Undef = 0x00,

            /// <summary>
            /// these blocs contain periodics informations histories
            /// </summary>
            PeriodicInformationHistories = 0x0048,

            /// <summary>
            /// these blocs contain configuration
            /// </summary>
            Configuration = 0x004b,
 
            /// <summary>
            /// These blocs are not managed
            /// </summary>
            None = Undef
        }
    }
}
