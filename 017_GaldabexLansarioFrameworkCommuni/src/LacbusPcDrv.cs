using Galdabex.Lansario.Framework.LacbusPcMessage;
using System.Linq;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Provides the managed driver for 'LACBUS PC' UI including encoding and decoding services.
    /// </summary>
    public class LacbusPcDrv : IDriver
    {
        /// <summary>
        /// These lengths are in bytes. BLOCHEADERLENGTH covers the bloc type byte and the 16-bit
        /// body length read by LacbusPcBlocDrv.ReadBloc.
        /// </summary>
        public const int UIHEADERLENGTH = 8;
        public const int BLOCHEADERLENGTH = 3;
        /// <summary>
        /// Header length used when the first 4 bits of an RtuCurrentValueAnswer body equal 2.
        /// </summary>
        public const int SMSHEADERLENGTH = 10;
        private const int SUCCESS = 0;

        //Encode / Decode
        private const int LACBUSPCDECODEERROR = 10;
        private const int LACBUSPCENCODEERROR = 15;
        //Decode
        private const int LACBUSPCHEADERDECODEERROR = 20;
        //LACBUSRTUDrv
        private const int LACBUSRTUDECODEERROR = 30;
        private const int LACBUSSMSDECODEERROR = 40;

        #region Encode && DecodeHeader && Decode

        /// <summary>
        /// Encodes the body of the LACBUS PC UI.
        /// </summary>
        /// <param name="msg">The LACBUS message to be encoded.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns>True if encoding was successfully, False otherwise.</returns>
        /// <remarks>
        /// Encoding consists of explicate each bloc of the UI into the main stream of the UI's body.
        /// </remarks>
        public bool Encode(LacbusPcMsg msg, out int errCode)
        {
            // Bloc streams are joined in list order, so each bloc's Stream must already be built,
            // as LacbusPcBlocDrv.Encode does. No UI header is added, so Stream and Body end up as
            // the same array.
            BitStream uiBody = new BitStream();

            //Explicate blocs into the main stream for UI transmission.
            msg.UiMsg.Blocs.ToList().ForEach(bloc =>
            {
                uiBody += new BitStream(bloc.Stream);
            });

            msg.UiMsg.Body = uiBody.ToArray();
            msg.UiMsg.Stream = msg.UiMsg.Body;

            errCode = SUCCESS;
            return true;
        }


        /// <summary>
        /// Decodes the data of the LACBUS PC stream.
        /// </summary>
        /// <param name="msg">The LACBUS message containing the stream to be decoded and the LACBUS message to be filled with decoded data.</param>
        /// <param name="errCode">The error code.</param>
        /// <returns>True if decoding was successfully, False otherwise.</returns>
        public bool Decode(LacbusPcMsg msg, out int errCode)
        {
            // Fixed PC header: everything after the first 33 bytes is treated as the UI body.
            const int pcHeaderLength = 33;
            BitStream uiStream = new BitStream(msg.Stream);

            //Header
            BitStream headerStream = new BitStream(uiStream.ReadBytes(0, pcHeaderLength));
            //Body
            BitStream bodyStream = new BitStream(uiStream.ReadBytes(pcHeaderLength,
                msg.Stream.Length - pcHeaderLength));

            msg.UiMsg = new UiMsg();
            msg.UiMsg.Header = headerStream.ToArray();
            msg.UiMsg.Body = bodyStream.ToArray();
            // Here Stream holds the full message. The cases below replace Header, Body and Stream
            // with the inner split.
            msg.UiMsg.Stream = uiStream.ToArray();

            msg.UiMsg.PhoneNumber = headerStream.ReadString(UiFields.PhoneNumber, 25);
            msg.UiMsg.ProtocoleType = (SubProtocol)(int)headerStream.ReadByte(UiFields.ProtocolType);
            msg.UiMsg.StationSiteNumber = (int)headerStream.ReadUInt16(UiFields.StationSiteNumer);
            msg.UiMsg.UiType = (int)headerStream.ReadByte(UiFields.UiType);

            switch (msg.UiMsg.ProtocoleType)
            {
                case SubProtocol.LacbusRequestSend:
                    //Remove RTU header to obtain RTU body
                    BitStream rtuStream = new BitStream(msg.UiMsg.Body);
                    BitStream rtuHeaderStream = new BitStream(rtuStream.ReadBytes(0, LacbusRtuDrv.UIHEADERLENGTH));
                    // The former body is split into the 8-byte RTU header and the rest. Stream
                    // keeps both parts but no longer includes the 33-byte PC header.
                    BitStream rtuBodyStream = new BitStream(rtuStream.ReadBytes(LacbusRtuDrv.UIHEADERLENGTH, rtuStream.Length / 8 - LacbusRtuDrv.UIHEADERLENGTH));

                    msg.UiMsg.Header = rtuHeaderStream.ToArray();
                    msg.UiMsg.Body = rtuBodyStream.ToArray();
                    msg.UiMsg.Stream = rtuStream.ToArray();
                    break;

                case SubProtocol.RtuCurrentValueAnswer:
                    //Remove Lacbus header from LacbusBody
                    BitStream gprsCommStream = new BitStream(msg.UiMsg.Body);
                    // The first 4 bits select the header size: 2 means a 10-byte header, any other
                    // value 4 bytes.
                    uint gprsNumberOfBytes = gprsCommStream.ReadBits(0, 4);
                    int startRemoveSmsHeader = 4;
                    if (gprsNumberOfBytes == 2)
                    {
                        startRemoveSmsHeader = SMSHEADERLENGTH;
                    }
                    BitStream gprsCommHeaderStream = new BitStream(gprsCommStream.ReadBytes(0, startRemoveSmsHeader));
                    BitStream gprsCommBodyStream = new BitStream(gprsCommStream.ReadBytes(startRemoveSmsHeader, gprsCommStream.Length / 8 - startRemoveSmsHeader));
                    msg.UiMsg.Header = gprsCommHeaderStream.ToArray();
                    msg.UiMsg.Body = gprsCommBodyStream.ToArray();
                    msg.UiMsg.Stream = gprsCommStream.ToArray();
                    break;

                case SubProtocol.LacbusInformationAnswer:
                    //Remove RTU header to obtain RTU body
                    BitStream rtuInformationStream = new BitStream(msg.UiMsg.Body);
                    BitStream rtuInformationHeaderStream = new BitStream(rtuInformationStream.ReadBytes(0, LacbusRtuDrv.UIHEADERLENGTH));
                    BitStream rtuInformationBodyStream = new BitStream(rtuInformationStream.ReadBytes(LacbusRtuDrv.UIHEADERLENGTH, rtuInformationStream.Length / 8 - LacbusRtuDrv.UIHEADERLENGTH));
                    msg.UiMsg.Header = rtuInformationHeaderStream.ToArray();
                    msg.UiMsg.Body = rtuInformationBodyStream.ToArray();
                    msg.UiMsg.Stream = rtuInformationStream.ToArray();
                    break;

                // Header and Body stay as the 33-byte PC split.
                case SubProtocol.SmsReceived:
                    //Do not remove header from UI
                    break;

                case SubProtocol.SmsSend:
                    //Do not remove header from UI
                    break;
                default:
                    break;
            }
            errCode = SUCCESS;
            return true;
        }
        #endregion
    }
}
