/*
 * Decodes the body of a command into a LacbusPcMsg after the common header. The body is a chain of
 * blocs, each a type byte and a 16-bit length followed by the body. Decode walks the chain through
 * SplitBloc with a shared byte cursor that only SplitBloc advances. Serial-number and hardware
 * blocs set fields of the UiMsg. A weekly-period bloc becomes one BlocWPMsg holding a schedule per
 * entry, and an annual-period bloc adds one BlocAPMsg per entry. Other types are skipped by their
 * length, and encoding always throws.
 */
using System;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Lacbus Rtu Ui J command coder/decoder
    /// to be subclassed by each versions driver
    /// </summary>
    public class LacbusRtuUiKDrv : LacbusRtuDrv
    {
        /// <summary>
        /// Bloc type codes as character values of the first header byte; any other byte matches no
        /// case, so that bloc is skipped whole.
        /// </summary>
        private enum ManagedBlocJ
        {
            Undef = 0,
            S4SerialNumber = (int)'N',
            HardwareParams = (int)'J',
            WeeklyPeriod = (int)'p',
            AnnualPeriod = (int)'u',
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
        /// Construct a basic J command decoder
        /// </summary>
        public LacbusRtuUiKDrv()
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
            // from the walk makes Decode return false.
            HeaderDecode(msg, out errCode);


            m_Message = msg;

            // Message decoding.
            m_RawStream = new BitStream(m_Message.UiMsg.Body);
            try
            {
                // SplitBloc always advances m_Cursor by at least one byte, so the loop ends once
                // the cursor reaches the last body byte.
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
        /// Bloc splitting is the top level step of J command decoding
        /// This method cut bloc is header and body and analyze
        /// bloc type to decode it with the right decoding method
        /// </summary>
        /// <param name="msg">the divided body to split in blocs</param>
        private void SplitBloc(UiMsg msg)
        {
            // Length is in bits; fewer than four remaining bytes cannot form a bloc, so they are
            // skipped one byte per call. Example: 10-byte body, cursor 8: 8 + 3 >= 10, so the
            // cursor becomes 9 and the loop ends.
            if ((m_Cursor + 3 >= (m_RawStream.Length / 8)))
            {
                string mess = string.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, m_Cursor, 3);
                LogHandler.Write(0, 20483, mess, "DebugFile", SeverityLevel.Warning);
                m_Cursor = m_Cursor + 1;
                return;
            }
            BitStream bloc = new BitStream(3);
            bloc.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor, 3));
            // Header byte 0 is the type and bytes 1-2 the body length; the body gets its own
            // stream, so readIdx starts at 0.
            int blocLen = bloc.ReadUInt16(1);

            BitStream stream = new BitStream(blocLen);
            stream.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor + 3, blocLen));
            ManagedBlocJ blocType = (ManagedBlocJ)bloc.ReadByte(0);
            int readIdx = 0;
            switch (blocType)
            {
                case ManagedBlocJ.HardwareParams:
                    // type is not used
                    stream.ReadByte(readIdx);
                    // One ignored type byte and one length byte precede the data; only a 1-byte
                    // data part produces a BlocHardwareParamsMsg.
                    int partlen = stream.ReadByte(1 + readIdx);
                    readIdx = readIdx + 2;
                    if (partlen == 1)
                    {
                        BlocHardwareParamsMsg bm = new BlocHardwareParamsMsg(stream.ReadByte(readIdx), 0, 0);
                        msg.Blocs.Add(bm);
                    }
                    readIdx = readIdx + partlen;
                    break;
                case ManagedBlocJ.S4SerialNumber:
                    byte[] fullSerial = new byte[8];
                    byte[] tempSerial = stream.ReadBytes(readIdx, blocLen);
                    // Right-aligns the body in 8 bytes: blocLen 5 puts bytes 0-4 at 3-7, and
                    // blocLen 10 keeps only bytes 2-9.
                    for (int i = tempSerial.Length - 1; i >= 0 && i + 8 - blocLen >= 0; i--)
                    {
                        fullSerial[i + 8 - blocLen] = tempSerial[i];
                    }

                    BitStream serialBits = new BitStream(8);
                    serialBits.WriteBytes(0, fullSerial);
                    ulong sn = serialBits.ReadUInt64(0);
                    readIdx = readIdx + blocLen;
                    msg.SerialNumber = sn;
                    break;
                case ManagedBlocJ.WeeklyPeriod:
                    BlocWPMsg bwpm = new BlocWPMsg();
                    // Header and Body keep the first 3 and first 114 bytes of the bloc, taken once
                    // from offset 0 before any entry is walked; 114 bytes is one entry: a 2-byte
                    // id plus 7 days of 4 slices of 4 bytes.
                    bwpm.Header = stream.ReadBytes(readIdx, 3);
                    bwpm.Body = stream.ReadBytes(readIdx, 7 * 16 + 2);
                    // Entries follow each other while at least two bytes remain; each consumes 114
                    // bytes, so a 228-byte bloc gives two WPMsg.
                    while (readIdx < (blocLen - 1))
                    {
                        ushort id = stream.ReadUInt16(readIdx);
                        readIdx += 2;
                        int startHour;
                        int startMinut;
                        int stopHour;
                        int stopMinut;
                        WPMsg wf = new WPMsg(id) { Date = DateTime.Now };
                        // Day index 0 is Monday and index 6 is Sunday, in the bloc's own order
                        // rather than DayOfWeek's numbering, where Sunday is 0.
                        for (int i = 0; i < 7; ++i)
                        {
                            System.DayOfWeek days;
                            switch (i)
                            {
                                case 0: days = System.DayOfWeek.Monday; break;
                                case 1: days = System.DayOfWeek.Tuesday; break;
                                case 2: days = System.DayOfWeek.Wednesday; break;
                                case 3: days = System.DayOfWeek.Thursday; break;
                                case 4: days = System.DayOfWeek.Friday; break;
                                case 5: days = System.DayOfWeek.Saturday; break;
                                case 6: days = System.DayOfWeek.Sunday; break;
                                default: days = DayOfWeek.Monday; break;
                            }
                            // Each day has exactly four slices of start hour, start minute, stop
                            // hour and stop minute, one byte each, read as plain numbers.
                            for (int j = 0; j < 4; ++j)
                            {
                                startHour = stream.ReadByte(readIdx);
                                startMinut = stream.ReadByte(readIdx + 1);
                                stopHour = stream.ReadByte(readIdx + 2);
                                stopMinut = stream.ReadByte(readIdx + 3);
                                readIdx += 4;
                                WPSliceMsg wfs = new WPSliceMsg(days, startHour, startMinut, stopHour, stopMinut);
                                wf.AddWPSlice(wfs);
                            }
                        }
                        bwpm.AddWPMsg(wf);
                    }
                    msg.Blocs.Add(bwpm);
                    break;
                case ManagedBlocJ.AnnualPeriod:
                    // Each annual entry is 10 bytes: a 16-bit number, then start day, month, hour
                    // and minute, then stop day, month, hour and minute; a 20-byte bloc yields two
                    // BlocAPMsg.
                    while (readIdx < (blocLen - 1))
                    {
                        BlocAPMsg bap = new BlocAPMsg { Date = System.DateTime.Now };
                        // Header and Body are raw copies of the 3 and 10 bytes starting at this
                        // entry, read before readIdx moves.
                        bap.Header = stream.ReadBytes(readIdx, 3);
                        bap.Body = stream.ReadBytes(readIdx, 10);
                        bap.Number = (int)stream.ReadUInt16(readIdx);
                        readIdx += 2;
                        bap.StartDay = stream.ReadByte(readIdx);
                        bap.StartMonth = stream.ReadByte(readIdx + 1);
                        bap.StartHour = stream.ReadByte(readIdx + 2);
                        bap.StartMinute = stream.ReadByte(readIdx + 3);
                        bap.StopDay = stream.ReadByte(readIdx + 4);
                        bap.StopMonth = stream.ReadByte(readIdx + 5);
                        bap.StopHour = stream.ReadByte(readIdx + 6);
                        bap.StopMinute = stream.ReadByte(readIdx + 7);
                        readIdx += 8;
                        msg.Blocs.Add(bap);
                    }
                    break;
            }

            // Every bloc moves the cursor past its 3-byte header and body, whether or not its type
            // was handled.
            m_Cursor = m_Cursor + 3 + blocLen;
        }
    }
}
