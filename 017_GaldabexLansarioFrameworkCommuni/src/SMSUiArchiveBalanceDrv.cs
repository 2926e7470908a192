/*
 * Decodes an archive-balance SMS body into BlocInfosHistoryMsg blocs that hold dated
 * ArchivedInformationMsg values. Decode copies the body into m_RawStream and reads a first
 * bit-packed section: a bloc count, a date and up to 7 small values, all put into one bloc. It
 * rounds the bit cursor up to a byte boundary, then calls SplitBloc once per announced bloc. Each
 * SplitBloc call reads a timestamped group of up to 31 values starting at m_Cursor and moves
 * m_Cursor past it. m_Cursor, m_RawStream and m_NbBlocs are shared between the two methods and are
 * reset by each Decode.
 */
using System;
using System.Globalization;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
    /// <summary>
    /// Driver de protocole de SMS
    /// </summary>
    public class SMSUiArchiveBalanceDrv : SMSDrv
    {
        #region Constructeurs

        /// <summary>
        /// Initializes a new instance of the <see cref="SMSUiArchiveBalanceDrv"/> class.
        /// </summary>
        public SMSUiArchiveBalanceDrv()
            : base()
        {
        }
        #endregion Constructeurs

        /// <summary>
        /// Bit offset into m_RawStream where the next SplitBloc call starts reading.
        /// </summary>
        private int m_Cursor = 0;
        private BitStream m_RawStream;
        private int m_NbBlocs=0;

        /// <summary>
        /// Methode de decodage du message
        /// </summary>
        /// <param name="msg">message a decoder</param>
        /// <param name="errCode">code d'erreur</param>
        /// <returns>true si succes</returns>
        public override bool Decode(LacbusPcMsg msg, out int errCode)
        {
            //cf documentation
            //on init 
            errCode = 0;
            m_Cursor = 0;
            BlocInfosHistoryMsg blocIHM = new BlocInfosHistoryMsg(); //le conteneur IHM
            BitStream uiBody = new BitStream(msg.UiMsg.Body);
            m_RawStream = new BitStream(uiBody.ReadBytes(0, msg.UiMsg.Body.Length));//on recopie le body pour pouvoir s'en servir a l'interieur des methodes
            int cursor = m_Cursor;
            // The same first 5 bits are read as the bloc count and then skipped as NUM BLOC; a
            // count of 0 means only the first bloc is produced.
            m_NbBlocs = (int)m_RawStream.ReadBits(cursor, 5);
            cursor += 5;//NUM BLOC
            cursor += 6;//SUBFID
            //reconstitution de la date 
            int bDay = (int)m_RawStream.ReadBits(cursor, 5);
            cursor += 5;
            int bMonth = (int)m_RawStream.ReadBits(cursor, 4);
            cursor += 4;
            int bYear = (int)m_RawStream.ReadBits(cursor, 7);
            cursor += 7;

            // The century comes from the clock's current year: in 2024 the prefix is 20, so a
            // stored year of 7 gives 2007 and 99 gives 2099.
            int iDate = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + bYear;
            // A day or month of 0, or a day past the end of the month, makes the DateTime
            // constructor throw ArgumentOutOfRangeException, which is not a
            // CommProtocolDriverException and so is not caught in this method.
            DateTime aDate = new DateTime(iDate, bMonth, bDay);

            int nbValue = (int)m_RawStream.ReadBits(cursor, 3);
            cursor += 3;

            for (int cptValue = 0; cptValue < nbValue; cptValue++)
            {
                int Number = (int)m_RawStream.ReadBits(cursor, 7);
                cursor += 7;

                // Size 0 means an 8-bit value and size 1 a 16-bit value; sizes 2 and 3 give 0 and
                // read no value bits, so the next field follows at once.
                int Size = (int)m_RawStream.ReadBits(cursor, 2);
                cursor += 2;

                double value;
                switch (Size)
                {
                    case 0:
                        value = (int)m_RawStream.ReadBits(cursor, 8);
                        cursor += 8;
                        break;
                    case 1:
                        value = (int)m_RawStream.ReadBits(cursor, 16);
                        cursor += 16;
                        break;
                    default:
                        value = 0;
                        break;
                }
                ArchivedInformationMsg archive = new ArchivedInformationMsg();
                archive.Date = aDate;
                archive.Number = Number;
                archive.Value = value;
                blocIHM.AddArchive(archive);
            }
            //on ajoute le bloc reconstitue avec FID 0
            msg.UiMsg.Blocs.Add(blocIHM);
            //on arrondi le cursor superieur a 1 octet
            if (cursor % 8 != 0)
                m_Cursor = (cursor / 8 + 1) * 8;
            else
                m_Cursor = cursor;

            // Example: the first section takes 5+6+5+4+7+3 = 30 bits, and one size-1 value adds
            // 7+2+16 = 25 bits, giving 55; rounding up makes the first SplitBloc start at bit 56.
            try
            {
                for (int i = 0; i < m_NbBlocs; i++)
                {
                    // Each later bloc gets its own container and is appended after the first one,
                    // in stream order.
                    blocIHM = new BlocInfosHistoryMsg();
                    SplitBloc(blocIHM);
                    msg.UiMsg.Blocs.Add(blocIHM);
                }
                return true;
            }
            catch (CommProtocolDriverException ex)
            {
                // On a driver exception, the blocs already added stay on the message and the
                // exception's code is returned with false.
                errCode = ex.ErrorCode;
                return false;
            }

        }

        private void SplitBloc(BlocInfosHistoryMsg blocIHM)
        {
            try
            {
                // Unlike the first section, blocs are not rounded to a byte boundary, so the next
                // bloc starts at the bit right after this one's last value.
                int cursor = m_Cursor;

                int day = (int)m_RawStream.ReadBits(cursor, 5);
                cursor += 5;
                int month = (int)m_RawStream.ReadBits(cursor, 4);
                cursor += 4;
                int year = (int)m_RawStream.ReadBits(cursor, 7);
                cursor += 7;
                int hour = (int)m_RawStream.ReadBits(cursor, 5);
                cursor += 5;
                int minutes = (int)m_RawStream.ReadBits(cursor, 6);
                cursor += 6;
                //reconstitution de la date 
                int iDate = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + year;
                // The timestamp takes 27 bits (day 5, month 4, year 7, hour 5, minutes 6) and uses
                // the same current-century rule as Decode.
                DateTime aDate = new DateTime(iDate, month, day, hour, minutes, 0);

                // This count is 5 bits wide, so it ranges from 0 to 31, against 3 bits in the
                // first section.
                int nbValue = (int)m_RawStream.ReadBits(cursor, 5);
                cursor += 5;
                for (int cptValue = 0; cptValue < nbValue; cptValue++)
                {
                    int number = (int)m_RawStream.ReadBits(cursor, 7);
                    cursor += 7;
                    int size = (int)m_RawStream.ReadBits(cursor, 2);
                    cursor += 2;
                    double value;
                    switch (size)
                    {
                        case 0:
                            // Size 0 is a 32-bit whole number stored as a double.
                            value = (int)m_RawStream.ReadBits(cursor, 32);
                            cursor += 32;
                            break;
                        case 1:
                            {
                                // Size 1 builds a new BitStream from the 32 bits at the cursor and
                                // decodes it as a single-precision float with ReadSingle.
                                BitStream conv = new BitStream(m_RawStream.ReadBits(cursor, 1, 32));
                                value = (Single)conv.ReadSingle(0);
                                cursor += 32;
                                break;
                            }
                        default:
                            value = 0;
                            break;
                    }
                    ArchivedInformationMsg archive = new ArchivedInformationMsg();
                    archive.Date = aDate;
                    archive.Number = number;
                    archive.Value = value;
                    blocIHM.AddArchive(archive);
                }
                //on deplace le curseur
                m_Cursor = cursor;
            }

            catch (CommProtocolDriverException)
            {
            }
        }
    }
}
