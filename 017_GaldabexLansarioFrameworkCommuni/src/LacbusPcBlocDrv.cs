/*
 * Converts between LACBUS PC bloc objects and their byte form, in both directions. Encode walks
 * the blocs already attached to a message and picks a body encoder and a bloc type from each
 * bloc's runtime class. It then asks CommProtocol to frame the body with a header and stores
 * header, body and their concatenation back on the bloc. Decode goes the other way: it splits the
 * UI body into header-plus-body blocs with ReadBloc and turns each information record into an
 * InformationMsg through InitializeInformationMsg. m_Message and m_UIStream carry the message
 * being decoded between Decode and ReadBloc, so Decode must set them before ReadBloc runs.
 */
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System;
using System.Globalization;
using System.Linq;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Provides the managed driver for 'BLOCS' including encoding and decoding services.
    /// </summary>
    public class LacbusPcBlocDrv : IDriver, ISendDataDriver
    {
        #region Consts

        //Internals const
        private const int INFORMATIONNUMBERLENGTH = 16;
        /// <summary>
        /// Sizes in bits of the number and format fields that open each information record;
        /// ReadBloc adds them to the value size to step from one record to the next.
        /// </summary>
        private const int INFORMATIONFORMATLENGTH = 8;

        //ErrCode
        private const int SUCCESS = 0;
        /// <summary>
        /// Error codes reach callers through the errCode out parameter, either set directly or
        /// copied from a CommProtocolDriverException's ErrorCode; SUCCESS (0) means no error.
        /// </summary>
        private const int ERR_ID_NOTSUPPORTEDBLOCTYPE = 10;

        //Decode
        private const int ERR_ID_UNEXPECTEDDINFOTYPE = 15;

        //Encode
        private const int ERR_ID_HOURUPDATEBLOCBUILD = 30;
        /// <summary>
        /// Build error codes are handed to the CommProtocol header and body helpers.
        /// ERR_ID_COMMTIMEOUTBLOCBUILD (50) is also the length of the space-filled buffer in
        /// EncodeFunctionalActionBody.
        /// </summary>
        private const int ERR_ID_INFORMATIONSETTINGBLOCBUILD = 40;
        private const int ERR_ID_COMMTIMEOUTBLOCBUILD = 50;
        private const int ERR_ID_CONFIGURATIONBLOCBUILD = 55;
        private const int ERR_ID_NOTSUPPORTEDFUNCTIONALACTION = 60;

        #endregion

        #region Constructor

        /***************************************************************************************/
        /*                                 Managed Bloc Types                                  */
        /*    0x00      -  Undefined                                                           */
        /*    .                                                                                */
        /*    .         -  ...                                                                 */
        /*    .                                                                                */
        /*    B(0x42)   -  Internal informations                                               */
        /*    .                                                                                */
        /*    .                                                                                */
        /*    C(0x43)   -  Information Setting                                                 */
        /*    .                                                                                */
        /*    .                                                                                */
        /*    D(0x44)   -  Action en clair                                                     */
        /*    .                                                                                */
        /*    .                                                                                */
        /*    H(0x48)   -  Hour update                                                         */
        /*    .                                                                                */
        /*    .                                                                                */
        /*    L(0x4C) -  Configuration querying                                                */
        /*    .                                                                                */
        /*    .         -  ...                                                                 */
        /*    .                                                                                */
        /*    0xFF      -  ...                                                                 */
        /***************************************************************************************/
        /// <summary>
        /// Available managed bloc
        /// </summary>
        public enum ManagedBloc : int
        {
            /// <summary>
            /// Undefined
            /// </summary>
            Undef = 0,

            /// <summary>
            /// Internal informations
            /// </summary>
            InternalInformations = 0x42,

            /// <summary>
            /// Information setting
            /// </summary>
            InformationSetting = 0x43,

            /// <summary>
            /// Communication timeout
            /// </summary>
            CommunicationTimeout = 0x44,

            /// <summary>
            /// Hour update
            /// </summary>
            HourUpdate = 0x48,

            /// <summary>
            /// Configuration querying
            /// </summary>
            ConfigurationQuerying = 0x4C
        }
        #endregion

        /// <summary>
        /// LACBUS message data after bloc(s) decoding.
        /// </summary>
        private LacbusPcMsg m_Message;
        /// <summary>
        /// Stream of received LACBUS PC message.
        /// </summary>
        private BitStream m_UIStream;

        #region Encode && Decode
        /// <summary>
        /// Encodes the data of all blocs in the LACBUS message to satisfy the LACBUS PC format.
        /// </summary>
        /// <param name="msg">The LACBUS message (UI + data) to be encoded.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns>True if encoding was successfully, False otherwise.</returns>
        public bool Encode(LacbusPcMsg msg, out int errCode)
        {
            // Starts at SUCCESS so that a loop over an empty bloc list returns true with code 0.
            errCode = SUCCESS;
            try
            {
                // Declared outside the loop, so each bloc branch must assign them before the
                // shared tail of the loop body stores them on the bloc.
                BitStream blocBody = null;
                BitStream blocHeader = null;
                // Blocs are processed in list order. An unsupported bloc stops the loop, but blocs
                // earlier in the list keep the Header, Body and Stream already written to them.
                foreach (BlocDataMsg bloc in msg.UiMsg.Blocs)
                {                   
                    // Matching uses exact runtime types, so a class derived from one of these bloc
                    // classes is not matched and falls through to the unsupported-type branch.
                    if (bloc.GetType() == typeof(BlocHourUpdateMsg))
                    {
                        blocBody = EncodeHourUpdateBody(bloc as BlocHourUpdateMsg);
                        blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (int)ManagedBloc.HourUpdate, ERR_ID_HOURUPDATEBLOCBUILD);
                    }
                    else if (bloc.GetType() == typeof(BlocConsigneMsg))
                    {
                        blocBody = EncodeInformationSettingBody(bloc as BlocConsigneMsg);
                        blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (int)ManagedBloc.InformationSetting, ERR_ID_INFORMATIONSETTINGBLOCBUILD);
                    }
                    else if (bloc.GetType() == typeof(BlocFunctionalActionMsg))
                    {
                        BlocFunctionalActionMsg fctAct = bloc as BlocFunctionalActionMsg;
                        blocBody = EncodeFunctionalActionBody(fctAct);

                        // The same functional action body gets a different header type depending
                        // on the action: configuration parameters are framed as
                        // ConfigurationQuerying (0x4C) and communication parameters as
                        // CommunicationTimeout (0x44).
                        switch(fctAct.FunctionalActionType)
                        {
                            case FunctionalActionType.ConfigurationParameters:
                                blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (int)ManagedBloc.ConfigurationQuerying, ERR_ID_CONFIGURATIONBLOCBUILD);
                                break;

                            case FunctionalActionType.CommunicationParameters:
                                blocHeader = CommProtocol.EncodeBlocHeader(blocBody, (int)ManagedBloc.CommunicationTimeout, ERR_ID_COMMTIMEOUTBLOCBUILD);
                                break;

                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Any other bloc class is rejected with ERR_ID_NOTSUPPORTEDBLOCTYPE
                        // without throwing.
                        errCode = ERR_ID_NOTSUPPORTEDBLOCTYPE;
                        return false;
                    }

                    // When blocHeader is null, Header is set to an empty array instead of null, so
                    // the concatenation below still receives two arrays.
                    bloc.Header = blocHeader != null ? blocHeader.ToArray() : new byte[0];
                    bloc.Body = blocBody.ToArray();
                    // Stream is the wire form of the bloc, header bytes followed by body bytes,
                    // built by the BitStream + operator.
                    bloc.Stream = (new BitStream(bloc.Header) + new BitStream(bloc.Body)).ToArray();
                }

                return true;
            }
            catch (CommProtocolDriverException e)
            {
                // Only CommProtocolDriverException is turned into a false result; any other
                // exception propagates to the caller.
                errCode = e.ErrorCode;
                return false;
            }
        }

        /// <summary>
        /// Decodes data of all blocs pointed by the stream into the LACBUS message to satisfy the managed format.
        /// </summary>
        /// <param name="msg">The LACBUS message to be filled with decoded data.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns>True if decoding was successfully, False otherwise.</returns>
        public bool Decode(LacbusPcMsg msg, out int errCode)
        {
            // ReadBloc reads from these two fields, so they must be assigned before the loop. They
            // are replaced on every Decode call.
            m_Message = msg;
            m_UIStream = new BitStream(msg.UiMsg.Body);
            // Taken once so that every decoded information in this message carries the same
            // timestamp.
            DateTime now = DateTime.Now;
            try
            {
                int blocOffset = 0;
                // Each pass consumes one whole bloc. blocOffset moves forward by the header length
                // plus the declared body length, until it reaches the end of the body.
                while (blocOffset < msg.UiMsg.Body.Length)
                {
                    int blocLenInOctet;
                    BlocDataMsg bloc = ReadBloc(blocOffset, out blocLenInOctet, now);
                    // Blocs are appended to the caller's list as they are read. If a later bloc
                    // fails, the blocs already added stay in the list even though Decode returns
                    // false.
                    msg.UiMsg.Blocs.Add(bloc);
                    blocOffset += blocLenInOctet;
                }

                errCode = SUCCESS;
                return true;
            }
            catch (CommProtocolDriverException e)
            {
                errCode = e.ErrorCode;
                return false;
            }
        }
        #endregion

        #region ISendData

        /// <summary>
        /// Computes size of a data in a 'hour update' bloc.
        /// </summary>
        /// <param name="ui">Current UI.</param>
        /// <param name="bloc">Current Bloc.</param>
        /// <param name="info">Current Info.</param>
        /// <returns>Size in bits.</returns>
        public long GetSendDataSize(UiMsg ui, BlocConsigneMsg bloc, InformationMsg info)
        {
            // Returns 0 for any UI type other than 0x50 and for any bloc type other than 0x43 or
            // 0x48.
            long dataSize = 0;
            // 0x50 is the UiType that CreateConsigneUi assigns, and 0x43 and 0x48 are the
            // ManagedBloc values for InformationSetting and HourUpdate.
            if (ui.UiType == 0x50)
            {
                if (bloc.BlocType == 0x43)
                {
                    // Base of 3 plus the value size. For example, a Numeric32 information gives 3
                    // + 4 = 7, a logical one gives 4 and a Numeric64 one gives 11. Other data
                    // types keep the base of 3.
                    dataSize = 3;
                    if (info.Type == DataType.Logical)
                        dataSize++;
                    else if (info.Type == DataType.Numeric32)
                        dataSize += 4;
                    else if (info.Type == DataType.Numeric64)
                        dataSize += 8;
                }
                else if (bloc.BlocType == 0x48)
                {
                    // Matches the six single-byte fields that EncodeHourUpdateBody writes.
                    dataSize += 6;
                }
            }
            return dataSize;
        }

        /// <summary>
        /// Compute the size in bit of a bloc's data
        /// </summary>
        /// <param name="ui">Current UI.</param>
        /// <param name="bloc">Current Bloc.</param>
        /// <param name="wpmsg">Current parameters.</param>
        /// <returns>Always 0.</returns>
        public long GetSendDataSize(UiMsg ui, BlocWPMsg bloc, WPMsg wpmsg)
        {
            // This overload always reports zero, whatever its arguments.
            return 0;
        }
        #endregion

        #region IDrv
        /// <summary>
        /// Creates an LACBUS managed message 'Information Consigne'.
        /// </summary>
        /// <returns>The created LACBUS message.</returns>
        public UiMsg CreateConsigneUi()
        {
            // UiType 0x50 is the value that GetSendDataSize checks to size consigne data.
            return new UiMsg() { ProtocoleType = SubProtocol.LacbusPc, UiType = 0x50 };
        }

        /// <summary>
        /// Creates an LACBUS managed information setting bloc.
        /// </summary>
        /// <param name="informationType">Type of infomation.</param>
        /// <returns>The created LACBUS bloc.</returns>
        public BlocConsigneMsg CreateConsigneBloc(TransmissionTypeMsg informationType)
        {
            // Stays null for every transmission type except Information, so callers receive null
            // for the other types.
            BlocConsigneMsg blocInfoSetting = null;
            if (informationType == TransmissionTypeMsg.Information)
                blocInfoSetting = new BlocConsigneMsg() { BlocType = (int)ManagedBloc.InformationSetting };
            return blocInfoSetting;
        }

        /// <summary>
        /// Creates an LACBUS managed 'Recording Parameters' bloc.
        /// </summary>
        /// <returns>Null.</returns>
        public BlocWPMsg CreateExploitParamBloc()
        {
            // No recording-parameters bloc is built; callers always receive null.
            return null;
        }
        #endregion
        #region Local service

        /// <summary>
        /// Encodes the body of an LACBUS 'Hour Update' bloc.
        /// </summary>
        /// <param name="bloc">The bloc to be encoded.</param>
        /// <returns>The encoded bloc.</returns>
        private static BitStream EncodeHourUpdateBody(BlocHourUpdateMsg bloc)
        {
            // The body is six bytes, one per field in the order day, month, year, hour, minute,
            // second.
            return CommProtocol.EncodeBlocBody(ERR_ID_HOURUPDATEBLOCBUILD, (int)ManagedBloc.HourUpdate,
                (x) =>
                {
                    x.WriteByte(0, (byte)bloc.UpdateDate.Day);
                    x.WriteByte(1, (byte)bloc.UpdateDate.Month);
                    // The year is reduced to its last two digits by formatting with "yy" and
                    // parsing the result, giving a byte value from 0 to 99. The invariant culture
                    // keeps the digits independent of the current locale.
                    x.WriteByte(2, byte.Parse(bloc.UpdateDate.ToString("yy", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                    x.WriteByte(3, (byte)bloc.UpdateDate.Hour);
                    x.WriteByte(4, (byte)bloc.UpdateDate.Minute);
                    x.WriteByte(5, (byte)bloc.UpdateDate.Second);
                });
        }

        /// <summary>
        /// Encodes the body of an LACBUS 'Information Setting' bloc.
        /// </summary>
        /// <param name="bloc">The bloc to be encoded.</param>
        /// <returns>The encoded bloc.</returns>
        /// <remarks>
        /// Only ONE information per bloc is supported (by LACBUS PC protocol).
        /// </remarks>
        private static BitStream EncodeInformationSettingBody(BlocConsigneMsg bloc)
        {
            return CommProtocol.EncodeBlocBody(ERR_ID_INFORMATIONSETTINGBLOCBUILD, (int)ManagedBloc.InformationSetting,
                (x) =>
                {
                    // The size in bits of the value: 8 for logical, and 32 or 64 for numeric
                    // depending on Numeric32. It stays 0 for information that is neither logical
                    // nor numeric, and such values therefore take the code-1 branch below.
                    int numInfoFormat = 0;
                    // Only the first information is encoded; any further entries in the list are
                    // ignored.
                    InformationMsg info = bloc.Informations[0];
                    if (info.IsLogical)
                    {
                        numInfoFormat = 8;
                    }
                    else if (info.IsNumeric)
                    {
                        numInfoFormat = info.Type == DataType.Numeric32 ? sizeof(float) : sizeof(double);
                        numInfoFormat = numInfoFormat * 8;
                    }

                    // Layout: 16-bit information number at byte 0, format code at byte 2, value
                    // from byte 3.
                    x.WriteUInt16(0, (ushort)bloc.Informations[0].Number);
                    if (numInfoFormat < 32)
                    {
                        // Format code 1 marks a logical value, written as one byte: 0xFF for true,
                        // 0x00 for false.
                        x.WriteByte(2, 1);
                        //Logique
                        if ((bool)info.Value)
                            x.WriteByte(3, 0xFF);
                        else
                            x.WriteByte(3, 0x00);
                    }
                    else if (numInfoFormat >= 64)
                    {
                        // Format code 2 marks an 8-byte double, so the body is 11 bytes long.
                        x.WriteByte(2, 2);
                        x.WriteDouble(3, (double)info.Value);
                    }
                    else if (numInfoFormat >= 32 && numInfoFormat < 64)
                    {
                        // Format code 3 marks a 4-byte single, so the body is 7 bytes long.
                        // Convert.ToSingle with the invariant culture accepts any convertible
                        // Value, not only a float.
                        x.WriteByte(2, 3);
                        x.WriteSingle(3, Convert.ToSingle(info.Value, CultureInfo.InvariantCulture));
                    }
                });
        }
        /// <summary>
        /// Encodes the body of an LACBUS 'Configuration Querying' bloc.
        /// </summary>
        /// <param name="bloc">The bloc to be encoded.</param>
        /// <returns>The encoded bloc.</returns>
        private static BitStream EncodeFunctionalActionBody(BlocFunctionalActionMsg bloc)
        {
            // The body is always built with the CommunicationTimeout bloc type and error code,
            // whatever the action; Encode chooses the header type separately.
            return CommProtocol.EncodeBlocBody(ERR_ID_COMMTIMEOUTBLOCBUILD, (int)ManagedBloc.CommunicationTimeout,
                (x) =>
                   {
                       switch (bloc.FunctionalActionType)
                       {
                           case FunctionalActionType.ConfigurationParameters:
                               // A 50-byte buffer of 0x20 bytes is written first. The parameter
                               // string then overwrites it from offset 0, and the rest of the
                               // buffer stays filled with 0x20.
                               byte[] b = new byte[ERR_ID_COMMTIMEOUTBLOCBUILD];
                               for (int i = 0; i < ERR_ID_COMMTIMEOUTBLOCBUILD; i++)
                               {
                                   b[i] = 0x20;
                               }
                               x.WriteBytes(0, b);
                               x.WriteString(0, bloc.RtuCommParameters);
                               break;

                           case FunctionalActionType.ExploitParameters:
                               // Exploit parameters are rejected with
                               // ERR_ID_NOTSUPPORTEDFUNCTIONALACTION; Encode catches this and
                               // reports the code.
                               throw new CommProtocolDriverException(string.Format(
                                           CultureInfo.InvariantCulture, "Type d'action non supporte : {0}",
                                           bloc.FunctionalActionType), ERR_ID_NOTSUPPORTEDFUNCTIONALACTION);

                           case FunctionalActionType.CommunicationParameters:
                               // The delay is cast to a 16-bit unsigned value written at byte 0,
                               // so any bits above the low 16 are dropped.
                               x.WriteUInt16(0, (ushort)bloc.RtuCommDelay);
                               break;

                           default:
                               throw new CommProtocolDriverException(string.Format(
                                    CultureInfo.InvariantCulture, "Type d'action non supporte : {0}",
                                    bloc.FunctionalActionType), ERR_ID_NOTSUPPORTEDFUNCTIONALACTION);
                       }
                   });
        }

        /// <summary>
        /// Reads a LACBUS message's bloc and returns the corresponding LACBUS bloc.
        /// </summary>
        /// <param name="blocOffset">Start offset of the LACBUS message body.</param>
        /// <param name="count">The count of decoded data.</param>
        /// <param name="date">Current date.</param>
        /// <returns>The requested LACBUS bloc.</returns>
        private BlocDataMsg ReadBloc(int blocOffset, out int count, DateTime date)
        {
            BlocCurrentStateMsg blocCurrentState = new BlocCurrentStateMsg();

            int infoStart = 0;
            // Bytes left in the UI body from this bloc's start; both length checks compare against
            // it.
            int remainingLength = m_Message.UiMsg.Body.Length - blocOffset;
            // A body too short to hold a full header is rejected before anything is read.
            if (remainingLength < LacbusPcDrv.BLOCHEADERLENGTH)
            {
                throw new CommProtocolDriverException(
                    "Longueur de bloc incoherente avec la taille du message.",
                    ERR_ID_NOTSUPPORTEDBLOCTYPE);
            }
            BitStream blocHeaderStream = new BitStream(LacbusPcDrv.BLOCHEADERLENGTH);
            blocHeaderStream.WriteBytes(0, m_UIStream.ReadBytes(blocOffset, LacbusPcDrv.BLOCHEADERLENGTH));

            // The 16-bit value at header byte offset 1 is the body length in bytes, converted here
            // to bits. For example, a value of 7 gives 56 bits.
            int blocBodyLength = blocHeaderStream.ReadUInt16(1) * 8;
            // Rejects a declared body length that would run past the end of the UI body, so the
            // copy below stays inside the message.
            if (blocBodyLength / 8 > remainingLength - LacbusPcDrv.BLOCHEADERLENGTH)
            {
                throw new CommProtocolDriverException(
                    "Longueur de bloc incoherente avec la taille du message.",
                    ERR_ID_NOTSUPPORTEDBLOCTYPE);
            }
            BitStream blocBodyStream = new BitStream(blocBodyLength / 8);
            blocBodyStream.WriteBytes(0, m_UIStream.ReadBytes(blocOffset + LacbusPcDrv.BLOCHEADERLENGTH, blocBodyLength / 8));

            // The first header byte is the bloc type. Only InternalInformations (0x42) is decoded;
            // every other type throws ERR_ID_NOTSUPPORTEDBLOCTYPE.
            if (blocHeaderStream.ReadByte(0) == (int)ManagedBloc.InternalInformations)
            {
                // Reads information records one after another until the bit cursor reaches the
                // body length. Each record is a 16-bit number, an 8-bit format and a value whose
                // size depends on its type.
                while (infoStart < blocBodyLength)
                {
                    // The record is taken from the body starting at infoStart, with the remaining
                    // blocBodyLength - infoStart bits. InitializeInformationMsg therefore always
                    // reads at the start of its own stream.
                    BitStream infoStream = new BitStream(blocBodyStream.ReadBits(infoStart, 1, blocBodyLength - infoStart));
                    InformationMsg infoMsg = new InformationMsg();
                    
                    infoMsg = InitializeInformationMsg(infoStream);
                    // All records in a bloc, and all blocs in a message, receive the single
                    // timestamp taken in Decode.
                    infoMsg.Date = date;
                    
                    // The record is added to the list before its type is checked, so an unknown
                    // type throws after the record has already been appended.
                    blocCurrentState.InformationMessages.Add(infoMsg);
                    
                    int infoValueLengthInBits;
                    if (infoMsg.Type == DataType.Logical)
                    {
                        infoValueLengthInBits = 8;
                    }
                    else if (infoMsg.Type == DataType.Numeric32)
                    {
                        infoValueLengthInBits = 32;
                    }
                    else if (infoMsg.Type == DataType.Numeric64)
                    {
                        infoValueLengthInBits = 64;
                    }
                    else if (infoMsg.Type == DataType.Text)
                    {
                        infoValueLengthInBits = 256;
                    }
                    else
                    {
                        throw new CommProtocolDriverException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Type d'information non attendu lors du decodage du bloc B : {0}.",
                                infoMsg.Type), ERR_ID_UNEXPECTEDDINFOTYPE);
                    }

                    // Record sizes in bits: logical 16+8+8 = 32, Numeric32 56, Numeric64 88, text
                    // 280. For example, a 7-byte body holds exactly one Numeric32 record, and the
                    // cursor moves from 0 to 56, ending the loop.
                    infoStart += (INFORMATIONNUMBERLENGTH + INFORMATIONFORMATLENGTH + infoValueLengthInBits);
                }
            }
            else
            {
                throw new CommProtocolDriverException(
                    "Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
                    ERR_ID_NOTSUPPORTEDBLOCTYPE);
            }

            // Bytes consumed by this bloc, used by Decode to move to the next bloc.
            count = LacbusPcDrv.BLOCHEADERLENGTH + (blocBodyLength / 8);
            blocCurrentState.Header = blocHeaderStream.ToArray();
            blocCurrentState.Body = blocBodyStream.ToArray();
            // Stream mirrors the layout Encode produces: header bytes followed by body bytes.
            blocCurrentState.Stream = (new BitStream(blocCurrentState.Header) + new BitStream(blocCurrentState.Body)).ToArray();
            return blocCurrentState;
        }
        /// <summary>
        /// Initializes an LACBUS bloc's information to satisfy the managed format.
        /// </summary>
        /// <param name="infoStream">The bloc to be initialized.</param>
        /// <returns>The requested bloc's information.</returns>
        private static InformationMsg InitializeInformationMsg(BitStream infoStream)
        {
            InformationMsg information = new InformationMsg();
            // Field positions come from InformationDataFields and are relative to the start of the
            // record stream that ReadBloc builds.
            information.Number = (int)infoStream.ReadUInt16(InformationDataFields.Number);
            // The format byte is cast straight to DataType, so the values it may hold are the
            // numeric values of that enum.
            information.Type = (DataType)(int)infoStream.ReadByte(InformationDataFields.FormatType);
            if (information.Type == DataType.Logical)
            {
                // The boolean is read, converted to 1.0 or 0.0 and compared with 0.01, so Value
                // ends up as a bool equal to the bit that was read.
                information.Value = Convert.ToDouble(infoStream.ReadBoolean(InformationDataFields.Value)) > 0.01;
            }
            else if (information.Type == DataType.Numeric32)
            {
                information.Value = infoStream.ReadSingle(InformationDataFields.Value);
            }
            else if (information.Type == DataType.Numeric64)
            {
                information.Value = infoStream.ReadDouble(InformationDataFields.Value);
            }
            else if (information.Type == DataType.Text)
            {
                // Text is read at a fixed maximum length and cut at the first NUL character. For
                // example, "AB" followed by NUL padding becomes "AB"; text without a NUL is kept
                // whole.
                string text = infoStream.ReadString(InformationDataFields.Value, InformationMsg.MAXLENGTHOFTEXTITEMINBYTE);
                int index = text.IndexOf("\0");
                information.Value = index < 0 ? text : text.Remove(index, text.Length - index);
            }
            return information;
        }
        #endregion
    }
}
