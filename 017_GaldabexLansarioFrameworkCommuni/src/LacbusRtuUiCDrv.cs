/*
 * Encodes and decodes RTU user interfaces of type C (UI type byte 0x43). Encode works one bloc at
 * a time. It builds the bloc body with one of the private body writers through
 * CommProtocol.EncodeBlocBody and puts the header from CommProtocol.EncodeBlocHeader in front of
 * it. It then joins all bloc streams into the UI body and puts an 8-byte UI header in front, whose
 * first word counts words. Decode walks that body back and rebuilds only functional action blocs.
 * The Create and GetSendDataSize methods let callers build setpoint and weekly period blocs and
 * predict their encoded size for this UI type.
 */
using System;
using System.Linq;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System.Globalization;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    public class LacbusRtuUiCDrv : LacbusRtuDrv, ISendDataDriver
    {
        #region Constants
        /// <summary>
        /// These error codes reach the caller through errCode, either set directly or carried by a
        /// CommProtocolDriverException. Each build code is passed to CommProtocol together with the
        /// bloc type it concerns.
        /// </summary>
        private const int SUCCESS                           = 0;
        private const int ERR_ID_NOTSUPPORTEDBLOCTYPE       = 10;
        private const int ERR_ID_UNEXPECTEDDINFOTYPE        = 15;
        private const int ERR_ID_FUNCTIONALACTIONBLOCBUILD  = 30;
        private const int ERR_ID_CONSIGNETELEGESTIONBLOCBUILD = 40;
        private const int ERR_ID_WEEKLYPERIODBLOCBUILD      = 50;
        private const int ERR_ID_COMMTIMEOUTBLOCBUILD      = 55;
        private const int ERR_ID_NOTSUPPORTEDFUNCTIONALACTION = 60;
        private const int ERR_ID_ANNUALPERIODBLOCBUILD      = 65;

        /// <summary>
        /// Encode writes this at UI header byte 4. Both GetSendDataSize overloads compare
        /// UiMsg.UiType with it and return 0 for any other UI type.
        /// </summary>
        private const int UI_TYPE_C = 0x43;

        /// <summary>
        /// Each value is the bloc type byte used in bloc headers and matched in Decode. Undef and
        /// None share 0x00 and compare equal.
        /// </summary>
        private enum ManagedBlocC
        {
            Undef = 0x00,
            ConsigneTelegestion = 0x66,
            WeeklyPeriod = 0x70,
            AnnualPeriod = 0x75,
            FunctionalAction = 0x41,
            None = 0x00
        }
        #endregion Constants
        #region Public Methods

        public LacbusRtuUiCDrv()
        {

        }

        /// <summary>
        /// Encodes the specified message.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns></returns>
        public override bool Encode(LacbusPcMsg msg, out int errCode)
        {
            errCode = SUCCESS;

            try
            {
                BitStream blocBody = null;
                BitStream blocHeader = null;
                // Blocs are matched on their exact runtime type, so a subclass of one of these
                // messages falls into the unsupported branch. Each bloc's Header, Body and Stream
                // are filled in place. An unsupported bloc ends Encode with earlier blocs already
                // encoded and the UI fields untouched.
                foreach (BlocDataMsg bloc in msg.UiMsg.Blocs)
                {
                    if(bloc.GetType() == typeof(BlocWPMsg))
                    {
                        blocBody = EncodeWPMsgBody(bloc as BlocWPMsg);
                        blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (byte)ManagedBlocC.WeeklyPeriod, ERR_ID_WEEKLYPERIODBLOCBUILD);
                    }
                    else if(bloc.GetType() == typeof(BlocConsigneMsg))
                    {
                        blocBody = EncodeConsigneMsgBody(bloc as BlocConsigneMsg);
                        blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (byte)ManagedBlocC.ConsigneTelegestion, ERR_ID_CONSIGNETELEGESTIONBLOCBUILD);
                    }
                    else if (bloc.GetType() == typeof(BlocFunctionalActionMsg))
                    {
                        BlocFunctionalActionMsg blocFA = bloc as BlocFunctionalActionMsg;

                        blocBody = EncodeFunctionalActionBody(blocFA);
                        // Configuration is tested before Exploitation, in the same order as
                        // EncodeFunctionalActionBody, which writes 0x01 or 0x02 as the only body
                        // byte.
                        if (blocFA.Configuration)
                        {
                            blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (byte)ManagedBlocC.FunctionalAction, ERR_ID_FUNCTIONALACTIONBLOCBUILD);
                        }
                        else if (blocFA.Exploitation)
                        {
                            blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (byte)ManagedBlocC.FunctionalAction, ERR_ID_FUNCTIONALACTIONBLOCBUILD);
                        }
                    }
                    else if(bloc.GetType() == typeof(BlocAPMsg))
                    {
                        blocBody = EncodeAPMsgBody(bloc as BlocAPMsg);
                        blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (byte)ManagedBlocC.AnnualPeriod, ERR_ID_ANNUALPERIODBLOCBUILD);
                    }
                    else
                    {
                        errCode = ERR_ID_NOTSUPPORTEDBLOCTYPE;
                        return false;
                    }

                    // A null header is stored as an empty array so the concatenation below still
                    // works. A bloc's Stream is always its header bytes followed by its body
                    // bytes.
                    bloc.Header = blocHeader != null ? blocHeader.ToArray() : new byte[] { };
                    bloc.Body = blocBody.ToArray();
                    bloc.Stream = (new BitStream(bloc.Header) + new BitStream(bloc.Body)).ToArray();
                }

                BitStream uiBody = new BitStream();
                // Bloc streams are appended in collection order with nothing between them. Decode
                // relies on this to find each bloc right after the previous one.
                msg.UiMsg.Blocs.ToList().ForEach(
                    delegate(BlocDataMsg bloc)
                    {
                        uiBody += new BitStream(bloc.Stream);
                    }
                );
                msg.UiMsg.Body = uiBody.ToArray();

                // A single 0x00 stuffing byte is appended at the old end, so 13 body bytes become
                // 14. Decode's loop condition keeps that byte from being read as a bloc.
                if (msg.UiMsg.Body.Length % 2 != 0)// must have only even length as bitstream->string conversion uses pairs of bytes
                {
                    uiBody.WriteByte(msg.UiMsg.Body.Length, 0x00);
                    msg.UiMsg.Body = uiBody.ToArray();
                }

                int blocSize = msg.UiMsg.Body.Length / 2; // body for bitstream is in byte, so must devide by 2 to get number of words

                // Example: a 14-byte body gives 7 words, plus 4 header words makes 11. Decode
                // turns this back into 2 * (11 - 4) = 14 body bytes.
                blocSize += 4; // add header size (4 words including control bytes and length of this header)

                // UI header layout: bytes 0-1 hold the total length in words, bytes 2-3 the
                // station site number, byte 4 the UI type, and bytes 5-7 are zero. The ushort
                // casts truncate larger values.
                BitStream uiHeader = new BitStream(8);
                uiHeader.WriteUInt16(0, (ushort)blocSize);
                uiHeader.WriteUInt16(2, (ushort)msg.UiMsg.StationSiteNumber);
                uiHeader.WriteByte(4, (byte)UI_TYPE_C);
                uiHeader.WriteByte(5, 0x00); // TimeStamping: not yet managed in this ui
                uiHeader.WriteByte(6, 0x00);
                uiHeader.WriteByte(7, 0x00);

                msg.UiMsg.Header = uiHeader.ToArray();

                msg.UiMsg.Stream = (new BitStream(msg.UiMsg.Header) + new BitStream(msg.UiMsg.Body)).ToArray();

                return true;
            }
            catch (CommProtocolDriverException ex)
            {
                errCode = ex.ErrorCode;
                return false;
            }
        }

        /// <summary>
        /// Each weekly period is a 16-bit period number followed by four bytes per slice: start
        /// hour, start minute, stop hour, stop minute. Offsets are in bytes and periods follow back
        /// to back, so one period with two slices takes 2 + 2 * 4 = 10 bytes.
        /// </summary>
        private static BitStream EncodeWPMsgBody(BlocWPMsg bloc)
        {
            return CommProtocol.EncodeBlocBody(ERR_ID_WEEKLYPERIODBLOCBUILD, (byte)ManagedBlocC.WeeklyPeriod, delegate(BitStream x)
                {
                    int cursor = 0;
                    foreach(WPMsg wp in bloc.WPMsgTable)
                    {
                        x.WriteUInt16(cursor, (ushort)wp.PeriodeNumber);
                        cursor += 2;

                        foreach(WPSliceMsg slice in wp.SliceTable)
                        {
                            x.WriteBytes(cursor, new byte[] { (byte)slice.StartTime.Hours, (byte)slice.StartTime.Minutes, (byte)slice.StopTime.Hours, (byte)slice.StopTime.Minutes});
                            cursor += 4;
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Writes a 16-bit number, then eight single bytes: start day, month, hour and minute, then
        /// the same four for stop. The body is always 10 bytes.
        /// </summary>
        private static BitStream EncodeAPMsgBody(BlocAPMsg bloc)
        {
            return CommProtocol.EncodeBlocBody(ERR_ID_ANNUALPERIODBLOCBUILD, (byte)ManagedBlocC.AnnualPeriod, delegate(BitStream x)
                {

                    int cursor = 0;
                    x.WriteUInt16(cursor, (ushort)bloc.Number);
                    cursor += 2;

                    x.WriteBytes(cursor, new byte[] { bloc.StartDay, bloc.StartMonth, bloc.StartHour, bloc.StartMinute,bloc.StopDay, bloc.StopMonth, bloc.StopHour, bloc.StopMinute});
                }
            );
        }

        /// <summary>
        /// Gets the size of the data sent for a setpoint information.
        /// </summary>
        public long GetSendDataSize(UiMsg ui, BlocConsigneMsg bloc, InformationMsg info)
        {
            // Counts bytes the same way EncodeConsigneMsgBody writes one information. That is 2
            // bytes for the address, table, type and direction bits, then the value, then the lock
            // byte, so an ANA value gives 2 + 8 + 1 = 11. Any other data type adds no value bytes
            // and gives 3.
            long size = 0;
            if (ui.UiType == UI_TYPE_C && bloc.BlocType == (byte)ManagedBlocC.ConsigneTelegestion)
            {
                size = 2; // address and type
                if (info.Type == DataType.SOR)
                    size += 1;
                else if (info.Type == DataType.COMPTEUR)
                    size += 4;
                else if (info.Type == DataType.ANA)
                    size += 8;
                size += 1; // PL lock
            }
            return size;
        }

        /// <summary>
        /// Gets the size of the data sent for a weekly period.
        /// </summary>
        public long GetSendDataSize(UiMsg ui, BlocWPMsg bloc, WPMsg wpmsg)
        {
            long size = 0;
            if (ui.UiType == UI_TYPE_C && bloc.BlocType == (byte)ManagedBlocC.WeeklyPeriod)
            {
                // This fixed size is returned whatever wpmsg holds and does not depend on its
                // slice count.
                size += 114;
            }
            return size;
        }

        /// <summary>
        /// Creates the ui used to send setpoints.
        /// </summary>
        public UiMsg CreateConsigneUi()
        {
            return new UiMsg() { ProtocoleType = SubProtocol.Rtu, UiType = UI_TYPE_C };
        }

        /// <summary>
        /// Creates a setpoint bloc for the given information type.
        /// </summary>
        public BlocConsigneMsg CreateConsigneBloc(TransmissionTypeMsg informationType)
        {
            // Only dynamic transmission gets a bloc. Every other type returns null, which callers
            // must check.
            if (informationType == TransmissionTypeMsg.Dynamic)
            {
                BlocConsigneMsg bloc = new BlocConsigneMsg();
                bloc.BlocType = (byte)ManagedBlocC.ConsigneTelegestion;
                return bloc;
            }
            return null;
        }

        /// <summary>
        /// Creates a weekly period bloc.
        /// </summary>
        public BlocWPMsg CreateExploitParamBloc()
        {
            BlocWPMsg bloc = new BlocWPMsg();
            bloc.BlocType = (byte)ManagedBlocC.WeeklyPeriod;
            return bloc;
        }

        #endregion Public Methods
        #region Private Methods

        /// <summary>
        /// cursor and deltaCursor count bits, not bytes. Each information takes a whole number of
        /// bytes: 16 descriptor bits, an 8, 32 or 64 bit value, and an 8-bit lock. So the byte
        /// writes at (cursor + deltaCursor) / 8 always land on a byte boundary; an ANA first puts
        /// the next information at bit 88, byte 11.
        /// </summary>
        private static BitStream EncodeConsigneMsgBody(BlocConsigneMsg bloc)
        {
            return CommProtocol.EncodeBlocBody(ERR_ID_CONSIGNETELEGESTIONBLOCBUILD, (byte)ManagedBlocC.ConsigneTelegestion, delegate(BitStream x)
                {
                    int cursor = 0;
                    foreach (InformationMsg information in bloc.Informations)
                    {
                        int deltaCursor = 0;

                        // Bits 0-11 hold the address, bit 12 the table, bits 13-14 the type and
                        // bit 15 the direction. The H driver reads archived entries with this same
                        // layout.
                        x.WriteBits((cursor + deltaCursor), (uint)information.Number, 12); // address number
                        deltaCursor += 12;

                         x.WriteBits((cursor + deltaCursor), 0, 1); // Table bit : 0 = dynamic table, 1 = historiq table
                        deltaCursor += 1;
                        
                        // Codes 1, 2 and 3 match the type codes the H driver reads as SOR, double
                        // and float. Any other type leaves these two bits unwritten but still
                        // skips them.
                        switch (information.Type)
                        {
                            case DataType.SOR:
                                x.WriteBits((cursor + deltaCursor), 1, 2);
                                break;
                            case DataType.ANA:
                                x.WriteBits((cursor + deltaCursor), 2, 2);
                                break;
                            case DataType.COMPTEUR:
                                x.WriteBits((cursor + deltaCursor), 3, 2);
                                break;
                        }
                        deltaCursor += 2; // bits type
                        x.WriteBits((cursor + deltaCursor), (uint)information.Direction, 1);
                        deltaCursor += 1;

                        switch (information.Type)// bits value
                        {
                            case DataType.SOR:
                                // Value must be a boxed bool for SOR and a boxed double for ANA,
                                // since these unboxing casts throw otherwise. COMPTEUR goes
                                // through Convert.ToSingle and accepts any convertible value.
                                if ((bool)information.Value)
                                    x.WriteByte((cursor + deltaCursor) / 8, (byte)0xFF);
                                else
                                    x.WriteByte((cursor + deltaCursor) / 8, (byte)0x00);
                 
                                deltaCursor += 8;
                                break;
                            case DataType.ANA:
                                Double valueAna = (double)(information.Value);
                                x.WriteDouble((cursor + deltaCursor) / 8, valueAna);
                                deltaCursor += 64;
                                break;
                            case DataType.COMPTEUR:
                                Single valueCpt = Convert.ToSingle(information.Value);
                                x.WriteSingle((cursor + deltaCursor) / 8, (Single)valueCpt);
                                deltaCursor += 32;
                                break;
                        }
                        
                        // Lock codes are LockOn 1, LockOff 3 and any other state 2.
                        int iPLLock;
                        if (information.PLLock == PLLockState.LockOn)
                            iPLLock = 1;
                        else if (information.PLLock == PLLockState.LockOff)
                            iPLLock = 3;
                        else
                            iPLLock = 2;
                        
                        x.WriteByte((cursor + deltaCursor) / 8, (byte)iPLLock);
                        deltaCursor += 8;

                        cursor += deltaCursor;
                    }
                }
            );
        }

        /// <summary>
        /// The body is one byte: 0x01 for configuration or 0x02 for exploitation, checked in that
        /// order. With neither flag set, a CommProtocolDriverException carrying
        /// ERR_ID_NOTSUPPORTEDFUNCTIONALACTION is thrown.
        /// </summary>
        private static BitStream EncodeFunctionalActionBody(BlocFunctionalActionMsg bloc)
        {
            return CommProtocol.EncodeBlocBody(ERR_ID_COMMTIMEOUTBLOCBUILD, (byte)ManagedBlocC.FunctionalAction, delegate(BitStream x)
            {
                BlocFunctionalActionMsg fa = bloc;
                if (fa.Configuration)
                {
                    x.WriteByte(0, 0x01);
                }
                else if (fa.Exploitation)
                {
                    x.WriteByte(0, 0x02);
                }
                else
                    throw new CommProtocolDriverException(string.Format(CultureInfo.InvariantCulture, "Type of action not supported: {0}", (object)fa.FunctionalActionType), ERR_ID_NOTSUPPORTEDFUNCTIONALACTION);
	                
            }
                    
            );
        }

        /// <summary>
        /// Decodes the specified message.
        /// </summary>
        /// <param name="msg">The Parameters.</param>
        /// <param name="errCode">The Error code.</param>
        /// <returns></returns>
        public override bool Decode(LacbusPcMsg msg, out int errCode)
        {
            // Initialization of output parameter
            errCode = LacbusRtuUiCDrv.SUCCESS;

            // Parsing of header
            BitStream headerStream = new BitStream(msg.UiMsg.Header);
            // Bytes 0 to 5 of the UI header are read, so it must hold at least six bytes. A length
            // word of 11 gives 14 body bytes.
            int bodyLength = 2 * (headerStream.ReadUInt16(0) - 4); // header length counts the 4 header words
            int siteId = headerStream.ReadUInt16(2);
            int uiType = headerStream.ReadByte(4);
            byte timeStamping = headerStream.ReadByte(5); // 0x00 : no Time Stamping 0x10 : Time Stamping Ascending ordering 0x11 : Time Stamping Descending ordering 0xFF : Error during Blocs reading

           
            msg.UiMsg.UiType = uiType;
            msg.UiMsg.StationSiteNumber = siteId; 

            BitStream bodyStream = new BitStream(msg.UiMsg.Body);
            int cursor = 0;
            while (cursor + 3 <= bodyLength) // a stuffing byte that ends an odd body starts no bloc
            {
                // Parsing of header and body 
                byte blocType = bodyStream.ReadByte(cursor);
                // Each bloc is a type byte and a 16-bit body length, followed by that many body
                // bytes, so the next bloc starts at cursor + 3 + length. Example: with a 14-byte
                // body and a first bloc length of 10, the cursor moves to 13, and since 13 + 3 >
                // 14 the loop ends.
                int blocLength = bodyStream.ReadUInt16(cursor + 1);
                // Only functional action blocs are rebuilt and appended to the existing Blocs; all
                // other types are skipped by their length. Body byte 0x01 sets Configuration and
                // 0x02 sets Exploitation; any other value leaves both unset.
                if (blocType == (byte)ManagedBlocC.FunctionalAction)
                {
                    int operatingMode = bodyStream.ReadByte(cursor + 3);

                    BlocFunctionalActionMsg bloc = new BlocFunctionalActionMsg();
                    bloc.Header = bodyStream.ReadBytes(cursor, 3);
                    bloc.Body = bodyStream.ReadBytes(cursor + 3, blocLength);

                    if (operatingMode == 0x01)
                        bloc.Configuration = true;
                    else if (operatingMode == 0x02)
                        bloc.Exploitation = true;


                    msg.UiMsg.Blocs.Add(bloc);
                }
                cursor += 3 + blocLength; 
            }
            // Decode never sets errCode to anything but SUCCESS.
            return true;
        }

        #endregion Private Methods


    }
}
