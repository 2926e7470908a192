using System;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Lacbus Rtu Ui I command coder/decoder
    /// to be subclassed by each versions driver
    /// </summary>
    public class LacbusRtuUiIDrv : LacbusRtuDrv
    {
        /// <summary>
        /// Bloc type codes, each the character value of the first header byte; a header byte
        /// matching none of these falls through the switch, so the bloc is skipped whole.
        /// </summary>
        private enum ManagedBlocI
        {
            Undef = 0,
            ChainPLIndentify = (int)'D',
            S4SerialNumber = (int)'N',
            HardwareParams = (int)'J',
            ParametersInformations = (int)'B',
            None = Undef
        }

        /// <summary>
        /// Parsed Message from a World point of view
        /// </summary>
        private LacbusPcMsg m_Message;
        /// <summary>
        /// Raw stream of a Message
        /// </summary>
        private BitStream m_RawStream;
        /// <summary>
        /// Cursor of Raw stream
        /// </summary>
        private int m_Cursor;

        /// <summary>
        /// Construct a basic I command decoder
        /// </summary>
        public LacbusRtuUiIDrv()
        {
        }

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
            // raised during the walk makes Decode return false.
            HeaderDecode(msg, out errCode);


            m_Message = msg;

            // Message decoding.
            m_RawStream = new BitStream(m_Message.UiMsg.Body);
            try
            {
                // m_Cursor is a byte offset into the body that SplitBloc always advances by at
                // least one byte, so the loop ends; a 10-byte body is walked while the cursor is
                // below 9.
                m_Cursor = 0;

                while (m_Cursor < msg.UiMsg.Body.Length - 1)
                {
                    SplitBloc(msg.UiMsg);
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
        /// Bloc splitting is the top level step of I command decoding
        /// This method cut bloc is header and body and analyze
        /// bloc type to decode it with the right decoding method
        /// </summary>
        /// <param name="msg">the divided body to split in blocs</param>
        private void SplitBloc(UiMsg msg)
        {
            // Length is in bits, hence the /8; fewer than four bytes left cannot hold a header
            // plus body, so they are treated as stuffing and skipped one at a time. Example:
            // 10-byte body, cursor 7: 7 + 3 >= 10, so the cursor moves to 8.
            if ((m_Cursor + 3 >= (m_RawStream.Length / 8)))
            {
                string mess = string.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, m_Cursor, 3);
                LogHandler.Write(0, 20483, mess, "DebugFile", SeverityLevel.Warning);
                m_Cursor = m_Cursor + 1;
                return;
            }
            BitStream bloc = new BitStream(3);
            bloc.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor, 3));
            // Header byte 0 is the bloc type and bytes 1-2 the body length; the body is then
            // copied into its own stream, so readIdx counts from 0 within the bloc.
            int blocLen = bloc.ReadUInt16(1);

            BitStream stream = new BitStream(blocLen);
            stream.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor + 3, blocLen));
            ManagedBlocI blocType = (ManagedBlocI)bloc.ReadByte(0);
            int readIdx = 0;
            // One timestamp is taken per bloc, so every information in a ParametersInformations
            // bloc carries the same Date.
            System.DateTime blockDate = System.DateTime.Now;

            switch (blocType)
            {
                case ManagedBlocI.ChainPLIndentify:
                    {
                        // A PL identify body needs 9 bytes: site number (2), PL number (2) and
                        // serial (5); shorter bodies set nothing but are still skipped by their
                        // length.
                        if (blocLen < readIdx + 4 + 5)
                        {
                            break;
                        }
                        int sitenumber = stream.ReadUInt16(readIdx);
                        int plnumber = stream.ReadUInt16(2 + readIdx);
                        byte[] serialNumber = stream.ReadBytes(4 + readIdx, 5);
                        BitStream serialBits = new BitStream(8);
                        // The 5 serial bytes are written at offset 3 of an 8-byte buffer, so they
                        // fill its last five bytes behind three zero bytes and read back as one
                        // 64-bit value.
                        serialBits.WriteBytes(3, serialNumber);
                        ulong sn = serialBits.ReadUInt64(0);
                        readIdx = readIdx + 9;
                        msg.SerialNumber = sn;
                        // Joins the station site number with this bloc's site and PL numbers, e.g.
                        // 12/3/45.
                        msg.PLAddress = $"{msg.StationSiteNumber}/{sitenumber}/{plnumber}";
                    }
                    break;
                case ManagedBlocI.S4SerialNumber:
                    {
                        byte[] fullSerial = new byte[8];
                        byte[] tempSerial = stream.ReadBytes(readIdx, blocLen);

                        // Right-aligns the body in 8 bytes. With blocLen 5, bytes 0-4 land at 3-7.
                        // With blocLen 10, the loop stops at i = 2, so only bytes 2-9 are kept,
                        // landing at 0-7.
                        for (int i = tempSerial.Length - 1; i >= 0 && i + 8 - blocLen >= 0; i--)
                        {
                            fullSerial[i + 8 - blocLen] = tempSerial[i];
                        }

                        BitStream serialBits = new BitStream(8);
                        serialBits.WriteBytes(0, fullSerial);
                        ulong sn = serialBits.ReadUInt64(0);
                        readIdx = readIdx + blocLen;
                        msg.SerialNumber = sn;
                    }
                    break;
                case ManagedBlocI.HardwareParams:
                    // type is not used
                    stream.ReadByte(readIdx);
                    // A hardware part is one ignored type byte, one length byte, then the data;
                    // only a 1-byte data part creates a BlocHardwareParamsMsg, and any other
                    // length is skipped.
                    int partlen = stream.ReadByte(1 + readIdx);
                    readIdx = readIdx + 2;
                    if (partlen == 1)
                    {
                        BlocHardwareParamsMsg bm = new BlocHardwareParamsMsg(stream.ReadByte(readIdx), 0, 0);
                        msg.Blocs.Add(bm);
                    }
                    readIdx = readIdx + partlen;
                    break;
                case ManagedBlocI.ParametersInformations:
                    BlocCurrentStateMsg bcurr = new BlocCurrentStateMsg();
                    // Each information is a 2-byte descriptor, then a value whose width depends on
                    // its type, then a lock byte for outputs; the loop runs while at least two
                    // bytes remain.
                    while (readIdx < (blocLen - 1))
                    {
                        // Fields decoding
                        bool isOut = Convert.ToBoolean(stream.ReadBits(readIdx * 8 + 15, 1));
                        // Descriptor bit offsets: bit 15 marks an output, bits 13-14 give the
                        // value type, and bits 0-11 give the information number.
                        int typeState = (int)stream.ReadBits(readIdx * 8 + 13, 2);
                        uint num = stream.ReadBits(readIdx * 8, 12);
                        readIdx = readIdx + 2;
                        InformationMsg im = new InformationMsg();
                        im.Direction = isOut ? InformationDirection.Output : InformationDirection.Input;
                        im.Number = (int)num;
                        im.Type = (DataType)typeState;
                        im.Date = blockDate;
                        // Type 1 takes 1 byte, type 2 takes 8 and type 3 takes 4; type 0 has no
                        // value bytes and leaves Value unset.
                        int len = 0;
                        switch (typeState)
                        {
                            // Type boolean => TIC on 1 byte 255 is true 0 is false
                            case 1:
                                {
                                    byte state = stream.ReadByte(readIdx);
                                    len = 1;
                                    // A boolean byte other than 0 or 255 leaves Value unset but
                                    // still consumes its byte.
                                    if (state == 0)
                                    {
                                        im.Value = false;
                                    }
                                    else if (state == 255)
                                    {
                                        im.Value = true;
                                    }
                                    break;
                                }
                            // Type double
                            case 2:
                                {
                                    im.Value = stream.ReadDouble(readIdx);
                                    len = 8;
                                    break;
                                }
                            // Type float
                            case 3:
                                {
                                    im.Value = stream.ReadSingle(readIdx);
                                    len = 4;
                                    break;
                                }
                        }
                        readIdx = readIdx + len;

                        if (isOut)
                        {
                            // Outputs carry one extra byte: 1 means not locked, and any other
                            // value means locked.
                            if (stream.ReadByte(readIdx) == 1)
                            {
                                im.PLLock = PLLockState.NotLock;
                            }
                            else
                            {
                                im.PLLock = PLLockState.Lock;
                            }

                            readIdx++;
                        }

                        bcurr.InformationMessages.Add(im);
                    }
                    msg.Blocs.Add(bcurr);
                    break;
            }

            // Every bloc, decoded or not, moves the cursor past its 3-byte header and body; cursor
            // 0 with blocLen 9 gives 12.
            m_Cursor = m_Cursor + 3 + blocLen;
        }
    }
}
