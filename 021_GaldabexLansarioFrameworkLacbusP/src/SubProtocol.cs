/*
 * Numbers five sub-protocols, 0 to 4, and maps many caller names onto them, so B101, Rtu and
 * NORMAL all equal LacbusRTU (1). Because UNDEFINED is an alias of LacbusPC, a default or unset
 * SubProtocol cannot be told apart from LacbusPC.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public enum SubProtocol
    {
        LacbusPC = 0,
        LacbusRTU = 1,
        SMS = 2,
        SofbusPL = 3,
        SMSText = 4
        ,
        // Noms employés par les appelants (même valeur sur le fil)
        UNDEFINED = LacbusPC, LacbusPc = LacbusPC, SmsSend = LacbusPC,
        LACBUSR = LacbusRTU, LACBUS_RTU = LacbusRTU, LacbusRtu = LacbusRTU, Rtu = LacbusRTU, B101 = LacbusRTU,
        NORMAL = LacbusRTU, LacbusRequestSend = LacbusRTU, Lacbus = LacbusRTU, AT30 = LacbusRTU,
        RtuCurrentValueAnswer = SMS,
        SOFBUSPL = SofbusPL, CommunicationSofbus_PL = SofbusPL, LacbusInformationAnswer = SofbusPL, Galdabex = SofbusPL, ApplicationUserP13 = SofbusPL,
        SMSTEXT = SMSText, SmsReceived = SMSText
    }
}
