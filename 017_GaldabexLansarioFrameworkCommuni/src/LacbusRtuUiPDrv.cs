/*
 * Decodes a P command body, a chain of type/length/body blocs, into configuration data on the
 * UiMsg. Blocs depend on one another through driver fields. ChainUIDesc creates the station
 * message that later PL-identify, hardware and PL-identity blocs fill, and General sets the widths
 * that PL-identity and information blocs use, so both must come first. Decode reads only
 * station-level blocs and stops at the first information bloc or unknown type. FullDecode walks
 * every bloc and also builds UiConfigurationInformationMsg entries, stamping all of them with one
 * date.
 */
using System;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Lacbus Rtu Ui P command coder/decoder
    /// to be subclassed by each versions driver
    /// </summary>
    public class LacbusRtuUiPDrv : LacbusRtuDrv
    {
        /// <summary>
        /// Bloc type codes as header byte characters; a header byte outside these reaches the
        /// default case, which makes SplitBloc return false.
        /// </summary>
        private enum ManagedBlocP
        {
            Undef = 0,
            ChainPLIndentify = 'D',
            S4SerialNumber = 'N',
            ChainUIDesc = 'Z',
            General = 'G',
            HardwareParams = 'J',
            PLIdentity = 'I',
            InfoParameters = 'Q',
            InfoOldParameters = 'p',
            InfoNewParameters = 'q'
        }

        #region Error code management

        /// <summary>
        /// Managed messages are OK
        /// </summary>
        private const int SUCCESS = 0;

        /// <summary>
        /// Raised when a not supported bloc type is managed
        /// </summary>
        private const int NOTSUPPORTEDBLOCTYPE = 10;

        /// <summary>
        /// Raised when a managed bloc type is unexpected
        /// </summary>
        private const int UNEXPECTEDBLOCTYPE = 20;

        /// <summary>
        /// Raised when bloc UiChainDesc can't be built
        /// </summary>
        private const int CHAINUIDESCLOCBUILDERROR = 30;

        /// <summary>
        /// Raised when bloc GeneralBloc can't be built
        /// </summary>
        private const int GENERALBLOCBUILDERROR = 40;

        /// <summary>
        /// Raised when bloc HardwareParamsBloc can't be built
        /// </summary>
        private const int HARDWAREPARAMSBLOCBUILDERROR = 50;

        /// <summary>
        /// Raised when bloc PLIdentityBloc can't be built
        /// </summary>
        private const int PLIDENTITYBLOCBUILDERROR = 60;

        /// <summary>
        /// Raised when bloc InfoParameters can't be built
        /// </summary>
        private const int INFOPARAMETERSBLOCBUILDERROR = 70;

        /// <summary>
        /// Raised when a not implemented method is called
        /// </summary>
        private const int NOTSUPPORTEDFUNCTIONALACTION = 90;
        #endregion

        #region Constants

        /// <summary>
        /// Represent numerical Variable decimal precision
        /// </summary>
        private const int MINMAXPRECISION = 2;
        #endregion

        #region Atributes
        /// <summary>
        /// Parsed Message from a World point of view
        /// </summary>
        private LacbusPcMsg m_Message;
        /// <summary>
        /// Raw stream of a Message
        /// </summary>
        private BitStream m_RawStream;
        /// <summary>
        /// Byte width of a PL label, set by the General bloc and read by PLIdentity; it stays from
        /// one call to the next.
        /// </summary>
        private int m_PLLabelSize;
        /// <summary>
        /// Byte width of an information label, set by General and used for every information entry.
        /// </summary>
        private int m_InfoLabelSize;
        /// <summary>
        /// Byte width of a numerical information unit, set by General.
        /// </summary>
        private int m_UnitInfoNumSize;
        /// <summary>
        /// Byte width of each logical state suffix, set by General; logical entries carry two of
        /// them.
        /// </summary>
        private int m_SuffixeInfoLogSize;
        /// <summary>
        /// Maximum derogation count from the General bloc, copied into the station message by
        /// PLIdentity.
        /// </summary>
        private int m_NbMaxDerogation;
        /// <summary>
        /// Count of UI configurations from the ChainUIDesc bloc, copied into the station message
        /// again by PLIdentity.
        /// </summary>
        private int m_UiConfigurationCount;
        /// <summary>
        /// Current UI configuration index from the ChainUIDesc bloc.
        /// </summary>
        private int m_CurrentUiConfiguration;
        /// <summary>
        /// Serial number from the last ChainPLIdentify bloc, reused by PLIdentity.
        /// </summary>
        private ulong m_PLSerialNumber;

        /// <summary>
        /// Created by each ChainUIDesc bloc and added to UiConfMsg at once, so later blocs write
        /// into that registered object; on a new driver it stays null until a ChainUIDesc bloc is
        /// seen.
        /// </summary>
        private UiConfigurationStationMsg m_UiconfStationMsg;

        /// <summary>
        /// Both start at int.MinValue and take the version and revision of the last HardwareParams
        /// part that carried them.
        /// </summary>
        private int m_Version = -2147483648;
        private int m_Revision = -2147483648;

        #endregion Atributes

        #region Properties
        /// <summary>
        /// Maximum derogation count; any value set here is overwritten by the next General bloc.
        /// </summary>
        public int NbMaxDerogation
        {
            get
            {
                return m_NbMaxDerogation;
            }
            set
            {
                m_NbMaxDerogation = value;
            }
        }
        #endregion Properties

        #region Construct

        /// <summary>
        /// Construct a basic P command decoder
        /// </summary>
        public LacbusRtuUiPDrv()
        {
        }
        #endregion Construct

        #region Public Methods

        /// <summary>
        /// Always throws NotSupportedException; this driver only decodes.
        /// </summary>
        public override bool Encode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;
            throw new NotSupportedException("Encoding is not supported by this driver");
        }

        /// <summary>
        /// Decode a parsed message to a world view message
        /// </summary>
        /// <param name="msg">Parsed Message</param>
        /// <param name="errCode">if error return it in errCode</param>
        /// <returns>false if error</returns>
        public override bool Decode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;


            // The body is walked whatever this sets errCode to; only a CommProtocolDriverException
            // makes the result false.
            HeaderDecode(msg, out errCode);


            m_Message = msg;

            // Message decoding.
            m_RawStream = new BitStream(m_Message.UiMsg.Body);

            // Date use for subsequent block
            DateTime date = System.DateTime.Now;

            try
            {
                // The cursor is local and passed by reference, so the loop sees how far SplitBloc
                // moved it.
                int cursor = 0;

                while (cursor < msg.UiMsg.Body.Length - 1)
                {
                    // A false result ends the walk while Decode still returns true. This happens
                    // on stuffing bytes, on an InfoParameters or InfoNewParameters bloc (not
                    // decoded without fulldecode) or on an unknown type.
                    if (!SplitBloc(msg.UiMsg, false, date, ref cursor))
                    {
                        break;
                    }
                }
                return true;
            }
            catch (CommProtocolDriverException e)
            {
                errCode = e.ErrorCode;
                return false;
            }
        }

        /// <summary>
        /// Decode a parsed message to a world view message
        /// </summary>
        /// <param name="msg">Parsed Message</param>
        /// <param name="errCode">if error return it in errCode</param>
        /// <returns>false if error</returns>
        public bool FullDecode(LacbusPcMsg msg, DateTime date, out int errCode)
        {
            errCode = 0;
            m_Message = msg;

            // Message decoding.
            m_RawStream = new BitStream(m_Message.UiMsg.Body);


            HeaderDecode(msg, out errCode);


            try
            {
                int cursor = 0;

                while (cursor < msg.UiMsg.Body.Length - 1)
                {
                    SplitBloc(msg.UiMsg, true, date, ref cursor);
                }
                return true;
            }
            catch (CommProtocolDriverException e)
            {
                errCode = e.ErrorCode;
                return false;
            }
        }
        #endregion Public Methods

        #region Private Methods and Functions

        /// <summary>
        /// Shortens a field width so the field ends no later than the last byte of body. Example: a
        /// 20-byte body, offSet 15 and datasize 8 give offsetbody 3, so 5 is returned; a field that
        /// fits keeps datasize.
        /// </summary>
        private int GetDataSize(BitStream body, int offSet, int datasize)
        {
            // crop nowMsg data with stuffing bits: AA BB CC nowBody ### now23
            int offsetbody = offSet + datasize - body.Length / 8;
            int actualDataSize = datasize;
            if (offsetbody > 0)
            {
                actualDataSize = datasize - offsetbody;
            }
            return actualDataSize;
        }

        /// <summary>
        /// Cuts a fixed-width field at its first Separator and moves offset just past that
        /// separator; OriginalData is expected to be dataSize characters long. Example:
        /// 'A','B','\0','x','x' with dataSize 5 gives "AB" and moves offset by 3. With no separator
        /// the whole string is kept and offset moves by dataSize + 1.
        /// </summary>
        private string DecodeDataWithSeparator(string OriginalData, ref int offset, int dataSize, char Separator)
        {
            // Separator is '\0'
            int len = OriginalData.IndexOf(Separator);
            string newData;
            if (len != -1)
            {
                // Remove from ... without stufffing bits till data Length
                newData = OriginalData.Remove(len, dataSize - len);

                // Update Cursor
                offset = offset + len + 1;
            }
            else
            {
                // No remove
                newData = OriginalData;

                // Update Cursor
                offset = offset + dataSize + 1;
            }
            return newData;
        }
        /// <summary>
        /// Bloc splitting is the top level step of PD command decoding
        /// This method cut bloc is header and body and analyze
        /// bloc type to decode it with the right decoding method
        /// </summary>
        /// <param name="msg">the divided body to split in blocs</param>
        /// <param name="fulldecode">true if FullDecode method has been called</param>
        private bool SplitBloc(UiMsg msg, bool fulldecode, DateTime date, ref int cursor)
        {
            // Fewer than four bytes left (Length is in bits) are stuffing. The cursor steps one
            // byte and false is returned, so Decode stops here while FullDecode keeps stepping.
            if ((cursor + 3 >= (m_RawStream.Length / 8)))
            {
                string mess = string.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, cursor, 3);
                LogHandler.Write(0, 20483, mess, "DebugFile", SeverityLevel.Warning);
                cursor = cursor + 1;
                return false;
            }

            BitStream bloc = new BitStream(3);
            bloc.WriteBytes(0, m_RawStream.ReadBytes(cursor, 3));
            // Header byte 0 is the type and bytes 1-2 the body length; the body is copied into its
            // own stream indexed from 0.
            int blocLen = bloc.ReadUInt16(1);

            BitStream stream = new BitStream(blocLen);
            stream.WriteBytes(0, m_RawStream.ReadBytes(cursor + 3, blocLen));
            ManagedBlocP blocType = (ManagedBlocP)bloc.ReadByte(0);
            int readIdx = 0;
            // Stays true for every handled type; only the information blocs without fulldecode and
            // unknown types turn it false.
            bool succes = true;
            switch (blocType)
            {
                case ManagedBlocP.ChainUIDesc:
                    // ChainUIDesc: byte 0 is the configuration count and byte 1 the current
                    // configuration; a new station message is built and registered on UiConfMsg at
                    // once.
                    m_UiConfigurationCount = stream.ReadByte(readIdx);
                    m_CurrentUiConfiguration = stream.ReadByte(readIdx + 1);
                    m_UiconfStationMsg = new UiConfigurationStationMsg();
                    m_UiconfStationMsg.CurrentConfigurationUi = m_CurrentUiConfiguration;
                    m_UiconfStationMsg.UiCount = m_UiConfigurationCount;
                    m_UiconfStationMsg.Date = date;
                    m_UiconfStationMsg.Protocol = StationProtocol.Lacbus;

                    msg.UiConfMsg.AddStationMsg(m_UiconfStationMsg);

                    readIdx += 2;
                    break;
                case ManagedBlocP.General:
                    // General: five one-byte values kept in fields; for example, a PL label size
                    // of 20 makes a later PLIdentity bloc read a 20-byte label.
                    m_PLLabelSize = stream.ReadByte(readIdx);
                    m_InfoLabelSize = stream.ReadByte(readIdx + 1);
                    m_UnitInfoNumSize = stream.ReadByte(readIdx + 2);
                    m_SuffixeInfoLogSize = stream.ReadByte(readIdx + 3);
                    m_NbMaxDerogation = stream.ReadByte(readIdx + 4);
                    readIdx += 5;
                    break;
                case ManagedBlocP.ChainPLIndentify:
                    // Needs 9 body bytes: site (2), PL number (2) and serial (5); shorter bodies
                    // set nothing but are still skipped by length.
                    if (blocLen < readIdx + 4 + 5)
                    {
                        break;
                    }
                    int sitenumber = stream.ReadUInt16(readIdx);
                    int plnumber = stream.ReadUInt16(2 + readIdx);
                    byte[] serialNumber = stream.ReadBytes(4 + readIdx, 5);

                    BitStream serialBits = new BitStream(8);
                    // The 5 serial bytes fill the last five bytes of an 8-byte buffer behind three
                    // zero bytes and are read back as one 64-bit value.
                    serialBits.WriteBytes(3, serialNumber);
                    m_PLSerialNumber = serialBits.ReadUInt64(0);

                    readIdx += 9;
                    // Writes into the station message built by an earlier ChainUIDesc bloc, so
                    // that bloc must precede this one.
                    m_UiconfStationMsg.SerialNumber = m_PLSerialNumber;
                    msg.SerialNumber = m_PLSerialNumber;
                    msg.PLAddress = $"{msg.StationSiteNumber}/{sitenumber}/{plnumber}";
                    break;
                case ManagedBlocP.S4SerialNumber:
                    byte[] fullSerial = new byte[8];
                    byte[] tempSerial = stream.ReadBytes(readIdx, blocLen);

                    // Right-aligns the body in 8 bytes: blocLen 5 puts bytes 0-4 at 3-7, and
                    // blocLen 10 keeps only bytes 2-9.
                    for (int i = tempSerial.Length - 1; i >= 0 && i + 8 - blocLen >= 0; i--)
                    {
                        fullSerial[i + 8 - blocLen] = tempSerial[i];
                    }

                    BitStream s4SerialBits = new BitStream(8);
                    s4SerialBits.WriteBytes(0, fullSerial);
                    ulong sn = s4SerialBits.ReadUInt64(0);
                    readIdx = readIdx + blocLen;
                    msg.SerialNumber = sn;
                    break;
                case ManagedBlocP.HardwareParams:
                    {
                        // HardwareParams is a run of parts, each a type byte, a length byte and
                        // that many data bytes; curseur counts the bloc bytes still unread.
                        // Example with blocLen 11: a battery part (2+1), a device-type part (2+2)
                        // and a version part (2+2) bring it to 0 and end the loop.
                        int curseur = blocLen;
                        BlocHardwareParamsMsg bm = new BlocHardwareParamsMsg();
                        while (curseur > 0)
                        {
                            int type = stream.ReadByte(readIdx);
                            int partlen = stream.ReadByte(1 + readIdx);
                            readIdx = readIdx + 2;
                            curseur = curseur - (2 + partlen);
                            // Type 0 is a battery-type byte, 0xFF a 16-bit device type, and any
                            // other type a version byte followed by a revision byte.
                            if (type == 0)
                            {
                                int battype = stream.ReadByte(readIdx);
                                bm.BatteryType = battype;
                                m_UiconfStationMsg.BatteryParameter = bm.BatteryType;
                            }
                            else
                            {
                                switch (type)
                                {
                                    case 0xFF:
                                        {
                                            int dt = (int)stream.ReadBits(readIdx * 8, 16);
                                            bm.DeviceType = (DeviceType)dt;
                                            m_UiconfStationMsg.DeviceType = bm.DeviceType;
                                            break;
                                        }
                                    default:
                                        {
                                            int version = stream.ReadByte(readIdx);
                                            int revision = stream.ReadByte(readIdx + 1);
                                            bm.Version = version;
                                            bm.Revision = revision;
                                            m_UiconfStationMsg.Version = bm.Version;
                                            m_UiconfStationMsg.Revision = bm.Revision;
                                            m_Version = bm.Version;
                                            m_Revision = bm.Revision;
                                            break;
                                        }
                                }
                            }
                            // readIdx moves by the declared part length whatever was read, which
                            // keeps it in step with curseur.
                            readIdx = readIdx + partlen;
                        }
                        // msg gets bm's version and revision even when no version part appeared,
                        // in which case they are whatever a new BlocHardwareParamsMsg holds.
                        msg.Version = bm.Version;
                        msg.Revision = bm.Revision;
                        msg.Blocs.Add(bm);
                        break;
                    }

                case ManagedBlocP.PLIdentity:
                    {
                        // Copies every General and ChainUIDesc value into the station message, so
                        // those blocs must come before this one.
                        m_UiconfStationMsg.UiCount = m_UiConfigurationCount;
                        m_UiconfStationMsg.CurrentConfigurationUi = m_CurrentUiConfiguration;
                        m_UiconfStationMsg.StationLabelSize = m_PLLabelSize;
                        m_UiconfStationMsg.InformationLabelSize = m_InfoLabelSize;
                        m_UiconfStationMsg.LogicalInformationSuffixeSize = m_SuffixeInfoLogSize;
                        m_UiconfStationMsg.NumericInformationUnitSize = m_UnitInfoNumSize;
                        m_UiconfStationMsg.DerogationPeriodeMaxCount = m_NbMaxDerogation;
                        m_UiconfStationMsg.SerialNumber = m_PLSerialNumber;

                        // Body keeps 10 + label size + 100 raw bytes; NOTSUPPORTEDBLOCTYPE
                        // supplies the 10, which is also the number of leading bytes skipped
                        // before the label.
                        m_UiconfStationMsg.Body = stream.ReadBytes(readIdx, NOTSUPPORTEDBLOCTYPE + m_PLLabelSize + 100);

                        // Not decode unit plate type
                        readIdx = readIdx + NOTSUPPORTEDBLOCTYPE;
                        // With a zero label size, neither the label nor the 100-byte text that
                        // follows it is read.
                        if (m_PLLabelSize != 0)
                        {
                            m_UiconfStationMsg.Label = stream.ReadString(readIdx, m_PLLabelSize);
                            readIdx = readIdx + m_PLLabelSize;

                            m_UiconfStationMsg.Text = stream.ReadString(readIdx, 100);
                            readIdx += 100;
                        }
                        break;
                    }

                case ManagedBlocP.InfoParameters:
                    {
                        // Without fulldecode the bloc is left undecoded and false is returned
                        // before the cursor moves, which ends Decode.
                        if (!fulldecode)
                        {
                            succes = false;
                            return succes;
                        }
                        // Entries continue until readIdx reaches blocLen, each sized by the
                        // General widths. With label 16, unit 4 and suffix 8, a numerical output
                        // takes 2+2+16+4+8+1+2 = 35 bytes and a logical input takes 2+2+16+8+8+1+2
                        // = 39.
                        while (readIdx < blocLen)
                        {
                            UiConfigurationInformationMsg inform = new UiConfigurationInformationMsg();
                            inform.Date = date;

                            int pointnum = stream.ReadUInt16(readIdx);
                            readIdx += 2;

                            BitStream flagsByte = new BitStream(2);
                            flagsByte.WriteBytes(0, stream.ReadBytes(readIdx, 2));
                            readIdx += 2;

                            // Flag word bits: 15 is output (else input), 14 is numerical (else
                            // logical), 13 is PC modify, and 12 is RTU archiving by PL; a nonzero
                            // extracted byte reads as true.
                            byte[] temp = flagsByte.ReadBits(15, 1, 1);
                            inform.IsOutput = BitConverter.ToBoolean(temp, 0);
                            inform.IsInput = !BitConverter.ToBoolean(temp, 0);
                            temp = flagsByte.ReadBits(14, 1, 1);
                            inform.IsNumerical = BitConverter.ToBoolean(temp, 0);
                            inform.IsLogical = !BitConverter.ToBoolean(temp, 0);
                            temp = flagsByte.ReadBits(13, 1, 1);
                            inform.IsPCModify = BitConverter.ToBoolean(temp, 0);
                            temp = flagsByte.ReadBits(12, 1, 1);
                            inform.IsRtuArchivingByPL = BitConverter.ToBoolean(temp, 0);

                            // The information number comes from bits 0-11 of the flag word, not
                            // from the 16-bit field read before it.
                            inform.Number = (int)flagsByte.ReadBits(0, 12);

                            string data = stream.ReadString(readIdx, m_InfoLabelSize);
                            inform.Label = data;
                            readIdx += m_InfoLabelSize;

                            if (inform.IsNumerical)
                            {
                                inform.NumericUnit = stream.ReadString(readIdx, m_UnitInfoNumSize);
                                readIdx += m_UnitInfoNumSize;
                            }
                            if (inform.IsLogical)
                            {
                                inform.LogicalSuffixeStateZero = stream.ReadString(readIdx, m_SuffixeInfoLogSize);
                                readIdx += m_SuffixeInfoLogSize;
                                inform.LogicalSuffixeStateOne = stream.ReadString(readIdx, m_SuffixeInfoLogSize);
                                readIdx += m_SuffixeInfoLogSize;
                            }
                            if (inform.IsNumerical && inform.IsOutput)
                            {
                                // Minimum and maximum are 4-byte floats rounded to MINMAXPRECISION
                                // decimals, so 12.3456 becomes 12.35.
                                inform.RtuMinOutputNumericalValue = Math.Round((double)stream.ReadSingle(readIdx), MINMAXPRECISION);
                                readIdx += 4;
                                inform.RtuMaxOutputNumericalValue = Math.Round((double)stream.ReadSingle(readIdx), MINMAXPRECISION);
                                readIdx += 4;
                            }
                            inform.RtuExploitationParameter = stream.ReadByte(readIdx);
                            readIdx += 1;
                            // Two more bytes after the exploitation byte are stepped over without
                            // being read.
                            readIdx += 2;

                            msg.UiConfMsg.AddInformationMsg(inform);
                        }
                        break;
                    }

                case ManagedBlocP.InfoNewParameters:
                    {
                        // As for InfoParameters, Decode stops here without decoding this bloc or
                        // moving the cursor.
                        if (!fulldecode)
                        {
                            succes = false;
                            return succes;
                        }
                        // Same entry layout as InfoParameters, but each text field may end early
                        // at a NUL byte and is also cut at the bloc end.
                        while (readIdx < (blocLen))
                        {
                            UiConfigurationInformationMsg inform = new UiConfigurationInformationMsg();
                            inform.Date = date;

                            int pointnum = stream.ReadUInt16(readIdx);
                            readIdx += 2;

                            BitStream flagsByte = new BitStream(2);
                            flagsByte.WriteBytes(0, stream.ReadBytes(readIdx, 2));
                            readIdx += 2;

                            byte[] temp = flagsByte.ReadBits(15, 1, 1);
                            inform.IsOutput = BitConverter.ToBoolean(temp, 0);
                            inform.IsInput = !BitConverter.ToBoolean(temp, 0);
                            temp = flagsByte.ReadBits(14, 1, 1);
                            inform.IsNumerical = BitConverter.ToBoolean(temp, 0);
                            inform.IsLogical = !BitConverter.ToBoolean(temp, 0);
                            temp = flagsByte.ReadBits(13, 1, 1);
                            inform.IsPCModify = BitConverter.ToBoolean(temp, 0);
                            temp = flagsByte.ReadBits(12, 1, 1);
                            inform.IsRtuArchivingByPL = BitConverter.ToBoolean(temp, 0);

                            inform.Number = (int)flagsByte.ReadBits(0, 12);

                            // The label is up to m_InfoLabelSize bytes, clamped by GetDataSize.
                            // DecodeDataWithSeparator moves readIdx just past the NUL, so a
                            // 3-character label plus its NUL takes 4 bytes instead of 16 and the
                            // next field starts right after it.
                            int actualDataSize = GetDataSize(stream, readIdx, m_InfoLabelSize);
                            string data = stream.ReadString(readIdx, actualDataSize);

                            inform.Label = DecodeDataWithSeparator(data, ref readIdx, actualDataSize, '\0');

                            if (inform.IsNumerical)
                            {
                                // Unit and suffix fields use the same clamp-and-cut step, each
                                // starting where the previous text ended.
                                actualDataSize = GetDataSize(stream, readIdx, m_UnitInfoNumSize);
                                data = stream.ReadString(readIdx, actualDataSize);
                                inform.NumericUnit = DecodeDataWithSeparator(data, ref readIdx, actualDataSize, '\0');
                            }
                            if (inform.IsLogical)
                            {
                                actualDataSize = GetDataSize(stream, readIdx, m_SuffixeInfoLogSize);
                                data = stream.ReadString(readIdx, actualDataSize);
                                inform.LogicalSuffixeStateZero = DecodeDataWithSeparator(data, ref readIdx, actualDataSize, '\0');

                                actualDataSize = GetDataSize(stream, readIdx, m_SuffixeInfoLogSize);
                                data = stream.ReadString(readIdx, actualDataSize);
                                inform.LogicalSuffixeStateOne = DecodeDataWithSeparator(data, ref readIdx, actualDataSize, '\0');
                            }
                            if (inform.IsNumerical && inform.IsOutput)
                            {
                                inform.RtuMinOutputNumericalValue = Math.Round((double)stream.ReadSingle(readIdx), MINMAXPRECISION);
                                readIdx += 4;
                                inform.RtuMaxOutputNumericalValue = Math.Round((double)stream.ReadSingle(readIdx), MINMAXPRECISION);
                                readIdx += 4;
                            }
                            inform.RtuExploitationParameter = stream.ReadByte(readIdx);
                            readIdx += 1;
                            readIdx += 2;

                            msg.UiConfMsg.AddInformationMsg(inform);
                        }
                        break;
                    }
                case ManagedBlocP.InfoOldParameters:
                    // InfoOldParameters is accepted and skipped whole by its length.
                    break;
                default:
                    {
                        // Unknown types make SplitBloc return false, but the cursor still moves
                        // past them below.
                        succes = false;
                        break;
                    }
            }
            // Every handled bloc moves the cursor past its 3-byte header and body; cursor 0 with
            // blocLen 9 gives 12.
            cursor += 3 + blocLen;
            return succes;
        }
        #endregion
    }
}
