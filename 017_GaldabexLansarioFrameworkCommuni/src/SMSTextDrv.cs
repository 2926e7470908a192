/*
 * Turns SMS text blocs into the UI message's byte layout and back. Encode walks every
 * BlocSMSTextMsg and appends each text's ASCII bytes to that bloc's Body and Stream. It then joins
 * every bloc's Stream into the UI body, builds a header from the body length, and leaves the UI
 * Stream equal to the body. Decode reads the whole body as one text, stored in a new bloc with the
 * message's phone number.
 */
namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    using LacbusPcMessage;
    using System.Linq;

    public class SMSTextDrv
        : IDriver
    {
        #region IDriver Members

        public bool Encode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;           
            foreach (BlocDataMsg i_bloc in msg.UiMsg.Blocs)
            {
                // Blocs of other types are skipped here, but their Stream is still joined into the
                // UI body below.
                BlocSMSTextMsg blocText = i_bloc as BlocSMSTextMsg;
                if (blocText != null)
                {
                    foreach (SMSTextMsg smsText in blocText.SMSTextTable)
                    {
                        // Fabrication du Message ASCII
                        BitStream bsSMS = new BitStream();
                        bsSMS.WriteStringBaseAscii(0, smsText.SMSText);

                        // Each text overwrites the phone number, so when a bloc holds several
                        // texts only the last recipient is kept on the message.
                        msg.UiMsg.PhoneNumber = smsText.RecipientPhoneNumber;

                        if (blocText.Body != null)
                        {
                            // The texts are appended rather than replacing the body, so calling
                            // Encode twice on the same message repeats them in the bloc.
                            blocText.Body = (new BitStream(blocText.Body) + bsSMS).ToArray();
                        }
                        else
                        {
                            blocText.Body = bsSMS.ToArray();
                        }

                        if (blocText.Stream != null)
                        {
                            blocText.Stream = (new BitStream(blocText.Stream) + bsSMS).ToArray();
                        }
                        else
                        {
                            blocText.Stream = bsSMS.ToArray();
                        }
                    }
                }
            }

            BitStream uiBody = new BitStream();
            // The body is the Streams of all blocs joined in list order, including blocs that are
            // not SMS text.
            msg.UiMsg.Blocs.ToList().ForEach(bloc => uiBody += new BitStream(bloc.Stream));
            msg.UiMsg.Body = uiBody.ToArray();

            // Construction du Header
            BitStream uiHeader = new BitStream(SMSDrv.BLOCHEADERLENGTH);
            // Position 0 gets the constant 84 and position 1 the body length cast to 16 bits, so a
            // body longer than 65535 bytes wraps.
            uiHeader.WriteByte(0, 84);
            uiHeader.WriteUInt16(1, (ushort)msg.UiMsg.Body.Length);
            msg.UiMsg.Header = uiHeader.ToArray();

            // Ecriture du Stream
            msg.UiMsg.Stream = (new BitStream(msg.UiMsg.Header)
                + new BitStream(msg.UiMsg.Body)).ToArray();

            //Jusqu'a la version 2.18 le header BlocSMSText
            //ne fait pas 3 octets dont 1 pour ui type
            msg.UiMsg.Stream = msg.UiMsg.Body;

            return true;
        }

        public bool Decode(LacbusPcMsg msg, out int errCode)
        {
            errCode = 0;
            BitStream bsBody = new BitStream(msg.UiMsg.Body);
            BlocSMSTextMsg smsTextMsg = new BlocSMSTextMsg();
            SMSTextMsg msgText = new SMSTextMsg();
            // Length counts bits, so dividing by 8 gives the character count: an 80-bit body
            // yields a 10-character string.
            msgText.SMSText = bsBody.ReadString(0, (bsBody.Length / 8));
            msgText.RecipientPhoneNumber = msg.UiMsg.PhoneNumber;
            smsTextMsg.SMSTextTable.Add(msgText);
            msg.UiMsg.Blocs.Add(smsTextMsg);
            return true;
        }

        #endregion
    }
}
