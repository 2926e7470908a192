/*
 * Decodes a received message through the communication protocol object, creating that object on
 * first use, and returns an error code. When decoding fails, it logs the raw bytes, the protocol
 * type and the protocol's code, then returns 12.
 */
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System;
using System.Globalization;

namespace Galdabex.Lansario.Framework.ComIpManager
{
    public partial class ComIpMng
    {
        private int DecodeMessage(out int errCode, LacbusPcMsg msg, bool needDecode, bool isS500)
        {
            errCode = 0;

            if (this.m_CommProtocol == null)
            {
                // Any error code from initialization is overwritten by the out parameter of the
                // decode call below.
                this.InitializeCommProtocol(out errCode);
            }

            if(m_CommProtocol.DecodeComIpMsg(msg, needDecode, isS500, out errCode) == false)
            {
                string sMessage = "";
                string sProtocolId = "";
                if (msg.UiMsg != null)
                {
                    sProtocolId = msg.UiMsg.ProtocoleType.ToString();
                    if (msg.UiMsg.Stream != null)
                    {
                        // Produces hyphen-separated hex pairs, e.g. bytes 0x01, 0xAB become
                        // "01-AB".
                        sMessage = BitConverter.ToString(msg.UiMsg.Stream);
                    }
                }
                string strLog = string.Format(CultureInfo.InvariantCulture, DECODINGERRORMESSAGE, sMessage, sProtocolId, errCode);
                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, strLog, "Equipement", SeverityLevel.ErrorProgrammingError);

                // The protocol's own code appears only in the log; the caller receives 12.
                errCode = 12;
            }

            return errCode;
        }
    }
}
