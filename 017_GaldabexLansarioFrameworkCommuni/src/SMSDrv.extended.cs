/*
 * Decodes the header of an SMS UI message carried by a LacbusPcMsg. The instance Encode and Decode
 * are pass-throughs that report success, and body decoders such as SMSUiArchiveDrv override them.
 * DecodeHeader reads the 4-bit protocol version from the start of the Header bytes, which must
 * already be filled, stores it on the UI message and dispatches to one layout per version.
 * Versions 0 and 1 rebuild Header and Body by cutting the raw Stream at a fixed byte count, while
 * version 2 parses the existing Header in place. Every version accepts only the Fondu constructor,
 * copies the UI type and site number onto the UI message, and writes a debug trace of the fields
 * it read.
 */
using System;
using System.Globalization;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Driver de protocole de SMS
    /// </summary>
    public class SMSDrv : IDriver
    {
        /// <summary>
        /// The members take the implicit values 0 to 3 in declaration order.
        /// </summary>
        public enum ManagedUITypeSMS
        {
            CurrentStates,
            Archive,
            ArchiveBalance,
            Config

        }

        public const int UIHEADERLENGTH = 8;
        public const int BLOCHEADERLENGTH = 3;
        public const int SMSHEADERLENGTH = 10;

        private const string MSG_UNKNOWSMSCONSTRUCTOR = "SMSDRV DecodeHeader Unknown constructor: {0}";
        private const string MSG_UNKNOWSMSVERSION = "SMSDRV DecodeHeader Unsupported version: {0}";

        private const int SUCCESS = 0;
        private const int LACBUSPCDECODEERROR = 10;
        private const int LACBUSPCENCODEERROR = 15;
        private const int LACBUSPCHEADERDECODEERROR = 20;
        private const int LACBUSRTUDECODEERROR = 30;
        private const int LACBUSSMSDECODEERROR = 40;

        /// <summary>
        /// Methode d'encodage du message
        /// </summary>
        /// <param name="msg">message a encoder</param>
        /// <param name="errCode">code d'erreur</param>
        /// <returns>true si succes</returns>
        public virtual bool Encode(LacbusPcMsg msg, out int errCode)
        {
            // The base driver does no encoding: it always reports success with errCode 0 and
            // leaves the work to subclasses that override it.
            errCode = SUCCESS;
            return true;
        }

        /// <summary>
        /// Methode de decodage du message
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <param name="errCode">code d'erreur</param>
        /// <returns>true si succes</returns>
        public virtual bool Decode(LacbusPcMsg msg, out int errCode)
        {
            // Always succeeds here; SMSUiArchiveDrv overrides this to parse archive samples from
            // the body.
            errCode = SUCCESS;
            return true;
        }

        /// <summary>
        /// methode de decodage du header du message UI SMS
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <param name="errCode">code d'erreur</param>
        /// <returns>true si succes</returns>
        public static bool DecodeHeader(LacbusPcMsg msg, out int errCode)
        {
            // errCode is SUCCESS on every return path. Failure is signalled only by returning
            // false, with the reason written to the debug log.
            errCode = SUCCESS;
            int cursor = 0;
            // The version is read from the first 4 bits of the Header already on the message,
            // before any version-specific splitting, so Header must be set before this call.
            BitStream uiStream = new BitStream(((DataMsg)msg.UiMsg).Header);
            int version;

            // Determine la version du SMS
            version = (int)uiStream.ReadBits(cursor, 4);
            // The version is stored before dispatch, so it is recorded even when the version is
            // rejected. SMSUiArchiveDrv later branches on it.
            msg.UiMsg.ProtocoleVersion = version;

            switch (version)
            {
                case 0:
                    return DecodeHeaderVersion0(msg);
                case 1:
                    return DecodeHeaderVersion1(msg);
                case 2:
                    return DecodeHeaderVersion2(msg);
                // Any value from 3 to 15 lands here: nothing else on the message is set and false
                // is returned.
                default:
                    // Version non reconnue
                    LogHandler.Write(0, 20483, string.Format(CultureInfo.InvariantCulture, MSG_UNKNOWSMSVERSION, version.ToString()), "DebugFile", SeverityLevel.Info);
                    return false;
            }
        }

        /// <summary>
        /// methode de decodage du header du message version0
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <returns>true si succes</returns>
        private static bool DecodeHeaderVersion0(LacbusPcMsg msg)
        {
            BitStream ui_stream = new BitStream(((DataMsg)msg.UiMsg).Stream);
            BitStream ui_header = new BitStream(ui_stream.ReadBytes(0, 4));
            // The version 0 header is a fixed 4 bytes, and the remaining Length / 8 - 4 bytes of
            // Stream become the body.
            BitStream ui_body = new BitStream(ui_stream.ReadBytes(4, ui_stream.Length / 8 - 4));
            int cursor = 0;

            ((DataMsg)msg.UiMsg).Header = ui_header.ToArray();
            ((DataMsg)msg.UiMsg).Body = ui_body.ToArray();

            // Version protocole [0 - 4[
            cursor = 0;
            // The 32 header bits are laid out as version 4, constructor 4, SMS number 8, site
            // number 12 and UI type 4 bits, so the fields exactly fill the 4 bytes cut above.
            BitStream uiStream = new BitStream(((DataMsg)msg.UiMsg).Header);
            cursor += 4;
            int protocoleConstructor = (int)uiStream.ReadBits(cursor, 4);

            cursor += 4;
            int numSMS = (int)uiStream.ReadBits(cursor, 8);

            cursor += 8;
            int StationSiteNumber = (int)uiStream.ReadBits(cursor, 12);

            cursor += 12;
            int uiType = (int)uiStream.ReadBits(cursor, 4);
            cursor += 4;

            string headerTrace = string.Format(CultureInfo.InvariantCulture, "Version 0, constructor {0}, numSMS {1}, numSite {2}, smsType {3}", protocoleConstructor.ToString(CultureInfo.InvariantCulture), numSMS.ToString(CultureInfo.InvariantCulture), StationSiteNumber.ToString(CultureInfo.InvariantCulture), uiType.ToString(CultureInfo.InvariantCulture));
            LogHandler.Write(0, 20483, "SMSDRV DecodeHeader " + headerTrace, "DebugFile", SeverityLevel.Debug1);

            // Only SMSConstructor.Fondu is accepted. For any other constructor the message fields
            // stay unset, but Header and Body have already been replaced.
            switch (protocoleConstructor)
            {
                case (int)SMSConstructor.Fondu:
                    {
                        msg.UiMsg.ProtocoleType = SubProtocol.SMS;
                        msg.UiMsg.UiType = uiType;
                        msg.UiMsg.StationSiteNumber = StationSiteNumber;
                        break;
                    }
                default:
                    //Constructeur non reconnu
                    LogHandler.Write(0, 20483, string.Format(CultureInfo.InvariantCulture, MSG_UNKNOWSMSCONSTRUCTOR, protocoleConstructor), "DebugFile", SeverityLevel.Info);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Methode de decodage du header du message version1
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <returns>true si succes</returns>
        private static bool DecodeHeaderVersion1(LacbusPcMsg msg)
        {
            BitStream ui_stream = new BitStream(((DataMsg)msg.UiMsg).Stream);
            BitStream ui_header = new BitStream(ui_stream.ReadBytes(0, 6));
            // The version 1 header grows to 6 bytes (48 bits): version 4, header size 6,
            // constructor 4, SMS number 8, site 16, UI type 4 and encoding 6 bits, which add up to
            // 48.
            BitStream ui_body = new BitStream(ui_stream.ReadBytes(6, ui_stream.Length / 8 - 6));
            int cursor = 0;

            ((DataMsg)msg.UiMsg).Header = ui_header.ToArray();
            ((DataMsg)msg.UiMsg).Body = ui_body.ToArray();

            // Version protocole [0 - 4[
            cursor = 0;
            BitStream uiStream = new BitStream(((DataMsg)msg.UiMsg).Header);
            cursor += 4;
            int size = (int)uiStream.ReadBits(cursor, 6);

            cursor += 6;
            int protocoleConstructor = (int)uiStream.ReadBits(cursor, 4);

            cursor += 4;
            int numSMS = (int)uiStream.ReadBits(cursor, 8);

            cursor += 8;
            int StationSiteNumber = (int)uiStream.ReadBits(cursor, 16);

            cursor += 16;
            int uiType = (int)uiStream.ReadBits(cursor, 4);
            cursor += 4;
            int encoding = (int)uiStream.ReadBits(cursor, 6);
            cursor += 6;

            string headerTrace = string.Format(CultureInfo.InvariantCulture, "Version 1, headerSize {0}, constructor {1}, numSMS {2}, numSite {3}, smsType {4}, framing {5}", size.ToString(CultureInfo.InvariantCulture), protocoleConstructor.ToString(CultureInfo.InvariantCulture), numSMS.ToString(CultureInfo.InvariantCulture), StationSiteNumber.ToString(CultureInfo.InvariantCulture), uiType.ToString(CultureInfo.InvariantCulture), encoding.ToString(CultureInfo.InvariantCulture));
            LogHandler.Write(0, 20483, "SMSDRV DecodeHeader " + headerTrace, "DebugFile", SeverityLevel.Debug1);

            // This is the same constructor check as in version 0. The 16-bit site number allows
            // values up to 65535 instead of 4095.
            switch (protocoleConstructor)
            {
                case (int)SMSConstructor.Fondu:
                    {
                        msg.UiMsg.ProtocoleType = SubProtocol.SMS;
                        msg.UiMsg.UiType = uiType;
                        msg.UiMsg.StationSiteNumber = StationSiteNumber;
                        break;
                    }
                default:
                    //Constructeur non reconnu
                    LogHandler.Write(0, 20483, string.Format(CultureInfo.InvariantCulture, MSG_UNKNOWSMSCONSTRUCTOR, protocoleConstructor), "DebugFile", SeverityLevel.Info);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// methode de decodage du header du message version2
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <returns>true si succes</returns>
        private static bool DecodeHeaderVersion2(LacbusPcMsg msg)
        {
            int cursor = 0;
            // Unlike versions 0 and 1, Stream is not split here, so Header and Body must already
            // be set by the caller. The first 42 bits repeat the version 1 layout without the
            // encoding field.
            BitStream uiStream = new BitStream(((DataMsg)msg.UiMsg).Header);

            // Version protocole [0 - 4[
            cursor += 4;
            int size = (int)uiStream.ReadBits(cursor, 6);

            cursor += 6;
            int protocoleConstructor = (int)uiStream.ReadBits(cursor, 4);

            cursor += 4;
            int numSMS = (int)uiStream.ReadBits(cursor, 8);

            cursor += 8;
            int StationSiteNumber = (int)uiStream.ReadBits(cursor, 16);

            cursor += 16;
            int uiType = (int)uiStream.ReadBits(cursor, 4);
            cursor += 4;

            // Numero de serie du module
            BitStream SerialNumBytes = new BitStream(uiStream.ReadBytes(5, 5));
            BitStream SerialNum = new BitStream(8);

            // j starts at LACBUSRTUDECODEERROR, which is 30, so the 34 copied bits land at bits 30
            // to 63. These are the last 34 of the 64 bits that ReadUInt64 reads from bit 0.
            int j = LACBUSRTUDECODEERROR;
            for (int i = 2; i < 36; i++)
                SerialNum.WriteBits(j++, SerialNumBytes.ReadBits(i, 1), 1);

            ulong ui = SerialNum.ReadUInt64(0);
            cursor += 34;

            // Version produit
            int version_product = (int)uiStream.ReadBits(cursor, 7);
            cursor += 7;

            // Type de produit
            int type_product = (int)uiStream.ReadBits(cursor, 10);
            cursor += 10;

            // Numero de commande
            int num_Order = (int)uiStream.ReadBits(cursor, 17);
            cursor += 17;

            // Type de batterie
            int batterytype = (int)uiStream.ReadBits(cursor, 3);
            cursor += 3;

            // coordinateur GPS
            cursor += 1;

            string headerTrace = string.Format(CultureInfo.InvariantCulture, "Version 2, headerSize {0}, constructor {1}, numSMS {2}, numSite {3}, smsType {4}, versionProduct {5}, typeProduct {6}, numOrder {7} batteryType {8}", size.ToString(CultureInfo.InvariantCulture), protocoleConstructor.ToString(CultureInfo.InvariantCulture), numSMS.ToString(CultureInfo.InvariantCulture), StationSiteNumber.ToString(CultureInfo.InvariantCulture), uiType.ToString(CultureInfo.InvariantCulture), version_product.ToString(CultureInfo.InvariantCulture), type_product.ToString(CultureInfo.InvariantCulture), num_Order.ToString(CultureInfo.InvariantCulture), batterytype.ToString(CultureInfo.InvariantCulture));
            LogHandler.Write(0, 20483, "SMSDRV DecodeHeader " + headerTrace, "DebugFile", SeverityLevel.Debug1);

            // For Fondu, version 2 also stores the serial number and a hardware-parameters block,
            // in addition to the fields versions 0 and 1 set.
            switch (protocoleConstructor)
            {
                case (int)SMSConstructor.Fondu:
                    {
                        msg.UiMsg.ProtocoleType = SubProtocol.SMS;
                        msg.UiMsg.UiType = uiType;
                        msg.UiMsg.StationSiteNumber = StationSiteNumber;
                        msg.UiMsg.PLSMSSerialNumber = ui;
                        BlocHardwareParamsMsg parameters = new BlocHardwareParamsMsg();
                        parameters.BatteryType = batterytype;
                        // The block is appended to Blocs, so decoding the header of the same
                        // message twice adds a second hardware block.
                        msg.UiMsg.Blocs.Add(parameters);

                        break;
                    }
                default:
                    //Constructeur non reconnu
                    LogHandler.Write(0, 20483, string.Format(CultureInfo.InvariantCulture, MSG_UNKNOWSMSCONSTRUCTOR, protocoleConstructor), "DebugFile", SeverityLevel.Info);
                    return false;
            }

            return true;
        }
    }
}
