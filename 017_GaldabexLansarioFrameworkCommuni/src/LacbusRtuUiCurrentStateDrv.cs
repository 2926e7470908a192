/*
 * Decodes the body of a received UI message into one current-state bloc of information entries;
 * encoding is not supported. Decode first runs the inherited header decoding, then walks the body
 * byte by byte. A marker byte 0x41 opens a bloc holding an entry count and a starting address.
 * Each entry is a type byte followed by a value whose size depends on two bits of that type byte.
 * All entries share one timestamp taken at the start of decoding, and the filled bloc is attached
 * to the message only when parsing succeeds.
 */
using System;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    public class LacbusRtuUiCurrentStateDrv : LacbusRtuDrv
    {
        #region Public Methods
        public LacbusRtuUiCurrentStateDrv() 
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
            // Every call throws, so this driver can only read messages, never build them.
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

            // The header is handled by the base class before the body is parsed, and errCode ends
            // up holding whatever that call reports.
            HeaderDecode(msg, out errCode);

            BitStream RawStream = new BitStream(msg.UiMsg.Body);
            // The stream length is in bits, so dividing by 8 gives the byte count; pos below is a
            // byte offset compared against it.
            int dataLg = RawStream.Length / 8;

            BlocCurrentStateMsg currentStatebloc = new BlocCurrentStateMsg();

            int pos = 0;
            // Taken once, so every entry decoded from this message carries the same date.
            DateTime currentDate = DateTime.Now;

            // Caps the loop at 28000 passes, each bloc or skipped padding byte using one; a body
            // not fully walked by then makes Decode return false.
            int Count = 28 * 1000;
            // The body must start with the marker, otherwise false is returned and no bloc is
            // added.
            if (RawStream.ReadByte(pos) == 0x41)
            {
                while (pos < dataLg && Count > 0)
                {
                    Count--;
                    if (RawStream.ReadByte(pos) == 0x41)
                    {
                        pos += 1;

                        // A bloc header is one count byte followed by a two-byte address for the
                        // first entry.
                        int blocLength = RawStream.ReadByte(pos);
                        pos += 1;
                        int firstAddress = RawStream.ReadUInt16(pos);
                        pos += 2;
                        for (int i = 0; i < blocLength; i++)  //Parsing 
                        {
                            // Direction comes from one bit and data type from two bits of the
                            // entry's type byte, read by bit offset before pos moves past it.
                            int direction = (int)RawStream.ReadBits(pos * 8 + 7, 1);
                            int dataType = (int)RawStream.ReadBits(pos * 8 + 5, 2);
                            pos += 1;

                            double dResult = 0;
                            InformationMsg infotmp = null;
                            DataType dtype = (DataType)dataType;
                            InformationDirection idir = (InformationDirection)direction;

                            // Value sizes by type: 1 takes one byte, 2 an eight-byte double, 3 a
                            // four-byte single; type 0 reads no value and adds a blank entry.
                            switch (dataType)
                            {
                                case 1:
                                    // Only 0xFF or 0x00 make a boolean entry; any other byte
                                    // leaves infotmp null, so nothing is added, though the byte is
                                    // still consumed and the address still advances.
                                    if (RawStream.ReadByte(pos) == 0xFF)
                                    {
                                        infotmp = new InformationMsg(idir, firstAddress, TransmissionTypeMsg.Dynamic, dtype, true);
                                    }
                                    else if (RawStream.ReadByte(pos) == 0x00)
                                    {
                                        infotmp = new InformationMsg(idir, firstAddress, TransmissionTypeMsg.Dynamic, dtype, false);
                                    }
                                    pos += 1;
                                    break;
                                case 2:
                                    dResult = RawStream.ReadDouble(pos);
                                    pos += 8;
                                    infotmp = new InformationMsg(idir, firstAddress, TransmissionTypeMsg.Dynamic, dtype, dResult);
                                    break;
                                case 3:
                                    dResult = RawStream.ReadSingle(pos);
                                    pos += 4;
                                    infotmp = new InformationMsg(idir, firstAddress, TransmissionTypeMsg.Dynamic, dtype, dResult);
                                    break;
                                default:
                                    infotmp = new InformationMsg();
                                    break;
                            }

                            if (null != infotmp)
                            {
                                infotmp.Date = currentDate;
                                currentStatebloc.AddInformation(infotmp);
                            }
                            // Entry addresses are consecutive: a bloc with first address 16 and
                            // count 3 gives entries at 16, 17 and 18.
                            firstAddress += 1;
                        }
                    }
                    else
                    {
                        // Any byte that is not a bloc marker is skipped one at a time.
                        pos += 1; // octet de bourrage
                    }
                }
                if (Count == 0)
                {
                    return false; //If miss right parsing informations
                }
            }
            else
                return false; // If wrong bloc, stop parsing and return false

            // Reached only when the body started with the marker and the pass limit was not used
            // up.
            msg.UiMsg.Blocs.Add(currentStatebloc);
            return true;
        }
        #endregion Public Methods
    }
}
