/*
 * Decodes RTU user interfaces whose body carries identification, serial number, hardware
 * parameter, information history and alarm log blocs; Encode always throws NotSupportedException.
 * Decode runs the inherited HeaderDecode, keeps the message and its body as a BitStream in
 * instance fields, then calls SplitBloc repeatedly. Each call reads one bloc at the shared byte
 * cursor m_Cursor and moves it forward. Blocs either set fields of the UiMsg directly or append
 * history blocs to its Blocs, and ReadTimeStamp gives each history its date. Because the cursor
 * and stream live in fields, one instance must not decode two messages at the same time.
 */
using System;
using System.Linq;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using System.Globalization;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    public class LacbusRtuUiHDrv : LacbusRtuDrv
    {
        #region Constants
        private const int ERR_ID_MALFORMEDBLOC = 20;

        private enum ManagedBlocH
        {
            Undef = 0x00,
            ChainPLIndentify = 0x44,
            S4SerialNumber = 0x4E,
            HardwareParams = 0x4A,
            InformationHistories = 0x45,
            AlarmeLogs = 0x46,
            None = 0x00
        }
        #endregion Constants
        #region Members

        private LacbusPcMsg m_Message = null;
        private BitStream m_RawStream = null;
        /// <summary>
        /// m_Cursor is a byte offset into m_RawStream. BitStream.Length is in bits, hence the
        /// divisions by 8 in SplitBloc.
        /// </summary>
        private int m_Cursor;

        #endregion Members
        #region Public methods

        public LacbusRtuUiHDrv()
        {
       
        }

        /// <summary>
        /// Encodes the specified message.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public override bool Encode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;
            throw new NotSupportedException();
        }

        /// <summary>
        /// Decode the specified message.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns></returns>
        public override bool Decode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;

            HeaderDecode(msg, out errCode);

            m_Message = msg;
            m_RawStream = new BitStream(msg.UiMsg.Body);

            try
            {
                m_Cursor = 0;
                // Every SplitBloc call advances m_Cursor by at least one byte, so the loop ends.
                // It stops when one byte or less remains.
                while (m_Cursor < msg.UiMsg.Body.Length - 1)
                {
                    SplitBloc(msg.UiMsg);
                }

                return true;
            }
            catch (CommProtocolDriverException ex)
            {
                // A malformed bloc stops decoding, and blocs added before it remain in the
                // message.
                errCode = ex.ErrorCode;
                return false;
            }
        }

        #endregion Public Methods

        #region Private methods

        private void SplitBloc(UiMsg msg)
        {
            // Fewer than four remaining bytes are treated as stuffing. A warning is logged and the
            // cursor moves one byte, so the caller's loop consumes them byte by byte.
            if (m_Cursor + 3 >= m_RawStream.Length/8)
            {
                string log = string.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, m_Cursor, 3);
                LogHandler.Write(0, 20483, log, "DebugFile", SeverityLevel.WARNING_LOW);
                m_Cursor += 1;
                return;
            }

            BitStream blocHeader = new BitStream(3);
            blocHeader.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor, 3));

            int l = blocHeader.ReadUInt16(1); // bloc length
            // A declared length reaching past the body raises ERR_ID_MALFORMEDBLOC before any body
            // byte is read.
            if (m_Cursor + 3 + l > m_RawStream.Length / 8)
            {
                throw new CommProtocolDriverException(string.Format(CultureInfo.InvariantCulture, "Bloc length {0} exceeds message length at position {1}", l, m_Cursor), ERR_ID_MALFORMEDBLOC);
            }
            BitStream blocData = new BitStream(l);
            blocData.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor + 3, l));

            ManagedBlocH blocType = (ManagedBlocH)blocHeader.ReadByte(0);

            int cursor = 0;
            // Needs at least 9 body bytes: a 16-bit network, a 16-bit address and a 5-byte serial.
            // The serial goes into bytes 3-7 of a zeroed 8-byte stream, so it is read as a 64-bit
            // value right-aligned within 8 bytes.
            if (blocType == ManagedBlocH.ChainPLIndentify && l >= cursor + 4 + 5)
            {
                int network = blocData.ReadUInt16(cursor);
                int address = blocData.ReadUInt16(cursor + 2);
                byte[] sn = blocData.ReadBytes(cursor + 4, 5);
                BitStream bs = new BitStream(8);
                bs.WriteBytes(3, sn);
                ulong serialNumber = bs.ReadUInt64(0); // 64 bits max
                
                cursor += 9;

                msg.SerialNumber = serialNumber;
                // The address is the site number currently in UiMsg, the network and the address,
                // so site 12, network 3 and address 45 give "12/3/45".
                msg.PLAddress = string.Format("{0}/{1}/{2}", msg.StationSiteNumber, network, address);
            }
            else
            if (blocType == ManagedBlocH.S4SerialNumber)
            {
                // Right-aligns the l serial bytes into 8: sn[i] goes to index i + 8 - l, so 5
                // bytes land at indexes 3-7. With more than 8 bytes only the last 8 are kept, and
                // with none the serial is 0.
                byte[] normalizedSn = new byte[8];
                byte[] sn = blocData.ReadBytes(cursor, l);
                for (int i = sn.Length - 1; i >= 0 && i + 8 - l >= 0; i--)
                    normalizedSn[i + 8 - l] = sn[i];

                BitStream bs = new BitStream(8);
                bs.WriteBytes(0, normalizedSn);
                ulong serialNumber = bs.ReadUInt64(0);

                cursor += l;

                msg.SerialNumber = serialNumber;
            }
            else 
            if (blocType == ManagedBlocH.HardwareParams)
            {
                int mask = blocData.ReadByte(cursor);
                int count = blocData.ReadByte(cursor + 1);
                
                cursor += 2;

                // Only a single parameter byte becomes a BlocHardwareParamsMsg; other counts add
                // nothing.
                if (count == 1)
                {
                    BlocHardwareParamsMsg bloccvg = new BlocHardwareParamsMsg((int)blocData.ReadByte(cursor), 0, 0);
                    msg.Blocs.Add(bloccvg);
                }
                cursor += count;
            }
            else 
            if (blocType == ManagedBlocH.InformationHistories)
            {
                // A 6-byte time stamp shared by all entries comes first. Then each entry is a
                // 16-bit descriptor followed by a value whose size depends on its type.
                BlocInfosHistoryMsg bloc = new BlocInfosHistoryMsg();
                DateTime dtTemp = ReadTimeStamp(blocData, cursor, l);
                cursor += 6;

                while (cursor + 2 <= l) // There are 2 bytes of address in a dynamique table and 1 byte for type
                {
                    // Descriptor bits 0-11 hold the address, bits 13-14 the type and bit 15 the
                    // direction.
                    bool direction = Convert.ToBoolean(blocData.ReadBits(cursor * 8 + 15, 1));
                    int dataType = (int)blocData.ReadBits(cursor * 8 + 13, 2);
                    uint addressInfo = blocData.ReadBits(cursor * 8, 12);
                    cursor += 2;

                    ArchivedInformationMsg archive = new ArchivedInformationMsg();
                    archive.Direction = (direction == true) ? 1 : 0;
                    archive.Number    = (int)addressInfo;
                    archive.DataType  = (DataType)dataType;
                    archive.Date      = dtTemp;

                    int offset = 0;
                    switch (dataType)
                    {
                        // SOR takes one byte: 0x00 gives 0.0, 0xFF gives 1.0, and any other byte
                        // leaves Value unset. Type 2 reads 8 bytes as a double, type 3 reads 4
                        // bytes as a float, and type 0 consumes no value bytes.
                        case 1: // SOR
                            byte typeSor = blocData.ReadByte(cursor);
                            offset = 1;

                            if (typeSor == 0x00)
                                archive.Value = 0.0;
                            else if (typeSor == 0xFF)
                                archive.Value = 1.0;

                            cursor += offset;
                            break;

                        case 2: // DOUBLE
                            archive.Value = blocData.ReadDouble(cursor);
                            offset = 8;
                            cursor += offset;
                            break;
                        case 3: // FLOAT
                            archive.Value = blocData.ReadSingle(cursor);
                            offset = 4;
                            cursor += offset;
                            break;
                    }

                    bloc.AddArchive(archive);
                }

                msg.Blocs.Add((BlocDataMsg)bloc);
            }
            else 
            if (blocType == ManagedBlocH.AlarmeLogs)
            {
                // After the time stamp come 4-byte entries: a big-endian 16-bit status, then a
                // big-endian 16-bit address. For example, 00 01 00 2A gives status 1 and address
                // 42.
                BlocInfosHistoryMsg bloc = new BlocInfosHistoryMsg();
                DateTime dtTemp = ReadTimeStamp(blocData, cursor, l);
                cursor += 6;


                while (cursor + 4 <= l)
                {
                    uint status = (uint)(blocData.ReadBytes(0, blocData.Length / 8)[cursor + 1] | (blocData.ReadBytes(0, blocData.Length / 8)[cursor] << 8));
                    cursor += 2;
                    uint addressInfo = (uint)(blocData.ReadBytes(0, blocData.Length / 8)[cursor + 1] | (blocData.ReadBytes(0, blocData.Length / 8)[cursor] << 8));
                    cursor += 2;
                        
                    // Only status 1 (Value 1.0) and status 2 (Value 0.0) become SOR archives;
                    // entries with any other status are consumed and dropped.
                    if ((status == 1) || (status == 2))
                    {
                        ArchivedInformationMsg archive = new ArchivedInformationMsg();
                        archive.Direction = 1;
                        archive.Number = (int)addressInfo;
                        archive.DataType = DataType.SOR;
                        archive.Date = dtTemp;
                        archive.Value = (double)(((status == 1) ? 1 : 0));

                        bloc.AddArchive(archive);
                    }
                }
                
                msg.Blocs.Add((BlocDataMsg)bloc);
            }

            // Every bloc, known or not, is passed over by its declared length, so unknown types
            // are skipped without error.
            m_Cursor += 3 + l;
        }

        /// <summary>
        /// The time stamp bytes are day, month, two-digit year, hour, minute and second. The
        /// century is the first two digits of the current year, so the year is century * 100 + byte
        /// 2.
        /// </summary>
        private static DateTime ReadTimeStamp(BitStream blocData, int cursor, int l)
        {
            if (cursor + 6 > l)
                throw new CommProtocolDriverException(string.Format(CultureInfo.InvariantCulture, "Bloc length {0} too short for time stamp", l), ERR_ID_MALFORMEDBLOC);

            byte[] timeStamp = blocData.ReadBytes(cursor, 6);
            // century taken from the current year
            int year = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + timeStamp[2];

            // Month is checked first and || stops at the first failing test, so DaysInMonth never
            // receives a month outside 1-12. Any invalid field raises ERR_ID_MALFORMEDBLOC rather
            // than letting the DateTime constructor throw.
            if (timeStamp[1] < 1 || timeStamp[1] > 12 || timeStamp[0] < 1 || timeStamp[0] > DateTime.DaysInMonth(year, timeStamp[1])
                || timeStamp[3] > 23 || timeStamp[4] > 59 || timeStamp[5] > 59)
                throw new CommProtocolDriverException("Invalid time stamp in bloc", ERR_ID_MALFORMEDBLOC);

            return new DateTime(year, timeStamp[1], timeStamp[0], timeStamp[3], timeStamp[4], timeStamp[5]);
        }

        #endregion Private methods
    }
}
