/*
 * Decodes the body of a UI configuration message into records added to msg.UiMsg.UiConfMsg; Encode
 * only throws NotSupportedException. Decode and FullDecode both read a 32-bit timestamp at the
 * start of the body and add one station record stamped with it. FullDecode then calls SplitBloc
 * repeatedly. Each call reads one variable-length information block at the bit offset in m_Cursor
 * and moves m_Cursor past it. m_Cursor and m_RawStream are instance state reset by each decode
 * call, so one call must finish before another starts on the same instance.
 */
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System;
using System.Linq;
using System.Globalization;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public class SMSUiConfigDrv : SMSDrv
	{
		#region Constants
		/// <summary>
		/// Decimal places kept when SplitBloc rounds the 32-bit floats of an analog block.
		/// </summary>
		private const int FLOAT_MAX_DECIMAL = 6;
		#endregion
		#region Variables
		/// <summary>
		/// Bit offset of the next unread field in m_RawStream. SplitBloc starts from it and writes
		/// back the offset just past the block it read.
		/// </summary>
		private Int32 m_Cursor = 0;
		private BitStream m_RawStream = null;
		private DateTime m_DtHorodatage;
		#endregion
		#region Constructeurs
		public SMSUiConfigDrv()
		{

		}
		#endregion
		#region Methods
		public override bool Encode(LacbusPcMsg msg, out int errCode)
		{
			errCode = 0;

			throw new NotSupportedException();
		}

		public override bool Decode(LacbusPcMsg msg, out int errCode)
		{
			errCode = 0;
			/**********************************************************************/
			// On prend la valeur du champ body du message
			m_Cursor = 0;

			BitStream bitstream = new BitStream(((DataMsg)msg.UiMsg).Body);
			m_RawStream = new BitStream(bitstream.ReadBytes(0, ((DataMsg)msg.UiMsg).Body.Length));

			Int32 length = m_RawStream.Length;
			Int32 curs = m_Cursor;
			// The timestamp fields take 5+4+7+5+6 = 27 bits; with the 5 padding bits they end at
			// bit 32. The 7-bit year holds 0 to 127 and is only the part below the century.
			Int32 day = (Int32)m_RawStream.ReadBits(curs, 5);
			curs += 5;
			Int32 month = (Int32)m_RawStream.ReadBits(curs, 4);
			curs += 4;
			Int32 year = (Int32)m_RawStream.ReadBits(curs, 7);
			curs += 7;
			Int32 hour = (Int32)m_RawStream.ReadBits(curs, 5);
			curs += 5;
			Int32 min = (Int32)m_RawStream.ReadBits(curs, 6);
			curs += 6;
			// Padding
			curs += 5;
			// The century comes from the current year's first two digits, not from the message:
			// "20" gives 20 * 100 = 2000, and a year field of 5 then gives 2005. An out-of-range
			// day, month, hour or minute makes the DateTime constructor throw
			// ArgumentOutOfRangeException, which Decode does not catch.
			Int32 century = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100;
			m_DtHorodatage = new DateTime(
				   century + year, month, day, hour, min, 0);

			/**********************************************************************/
			UiConfigurationStationMsg station = new UiConfigurationStationMsg();
			// Decode reads no information blocks, so everything after the timestamp is left
			// unread.
			station.CurrentConfigurationUi = 1;
			station.UiCount = 1;
			station.Date = m_DtHorodatage;

			station.SerialNumber = msg.UiMsg.PLSMSSerialNumber;
			station.Protocol = StationProtocol.LacbusPcV2;
			msg.UiMsg.UiConfMsg.AddStationMsg(station);
			return true;
		}

		public bool FullDecode(LacbusPcMsg msg, out int errCode)
		{
			errCode = 0;
			/**********************************************************************/
			// On prend la valeur du champ body du message
			m_Cursor = 0;

			// DecodeHeader sets errCode again, and decoding goes on whatever that call reports.
			SMSDrv.DecodeHeader(msg, out errCode);
			BitStream bitstream = new BitStream(((DataMsg)msg.UiMsg).Body);

			m_RawStream = new BitStream(bitstream.ReadBytes(0, ((DataMsg)msg.UiMsg).Body.Length));

			Int32 length = m_RawStream.Length;
			Int32 curs = m_Cursor;
			Int32 day = (Int32)m_RawStream.ReadBits(curs, 5);
			curs += 5;
			Int32 month = (Int32)m_RawStream.ReadBits(curs, 4);
			curs += 4;
			Int32 year = (Int32)m_RawStream.ReadBits(curs, 7);
			curs += 7;
			Int32 hour = (Int32)m_RawStream.ReadBits(curs, 5);
			curs += 5;
			Int32 min = (Int32)m_RawStream.ReadBits(curs, 6);
			curs += 6;
			// Padding
			curs += 5;
			var year2 = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100 + year;
			m_DtHorodatage = new DateTime(year2, month, day, hour, min, 0);
			/**********************************************************************/
			UiConfigurationStationMsg station = new UiConfigurationStationMsg();

			station.DeviceType = DeviceType.Gtb;

			station.CurrentConfigurationUi = 1;
			station.UiCount = 1;
			station.Date = m_DtHorodatage;

			station.SerialNumber = msg.UiMsg.PLSMSSerialNumber;
			station.Protocol = StationProtocol.LacbusPcV2;
			msg.UiMsg.UiConfMsg.AddStationMsg(station);

			// curs is 32 here, so the first block starts right after the timestamp.
			m_Cursor = curs;

			// 11 is the width of the number (7), archiving flag (1) and communication code (3)
			// that every block starts with. Each SplitBloc call that returns advances m_Cursor by
			// at least 11, so the loop ends.
			while (m_Cursor + 11 <= length)
			{
				UiConfigurationInformationMsg ui = new UiConfigurationInformationMsg();
				ui.Date = m_DtHorodatage;
				try
				{
					SplitBloc(msg.UiMsg, ui);

				}
				catch (CommProtocolDriverException)
				{
					// A failed block ends decoding with false, but the station record and the
					// information records already added stay in UiConfMsg.
					return false;

				}
				msg.UiMsg.UiConfMsg.AddInformationMsg(ui);
			}

			return true;
		}

		/// <summary>
		/// Block sizes are 13 bits for codes 0 and 2; 13, 45 or 61 bits for codes 1 and 3,
		/// depending on the 2-bit conversion type; 18 bits for code 7; and 11 bits for codes 4 to
		/// 6, which read nothing further.
		/// </summary>
		private void SplitBloc(UiMsg uiMsg, UiConfigurationInformationMsg uiConfInfoMSG)
		{
			// This throws before anything is read, so m_Cursor is left unchanged.
			if (((DataMsg)uiMsg).Stream == null)
				throw new CommProtocolDriverException();
			int curs = m_Cursor;

			uiConfInfoMSG.Number = (int)m_RawStream.ReadBits(curs, 7);
			curs += 7;
			uiConfInfoMSG.IsSMSArchivingByPC = m_RawStream.ReadBits(curs, 1) == 0 ? false : true;
			curs++;
			int tempCommunicationCode = (int)m_RawStream.ReadBits(curs, 3);
			curs += 3;

			//On detecte la communication code
			switch (tempCommunicationCode)
			{

				// Codes 0 to 3 set the flags: even codes are logical and odd codes numerical,
				// codes 0 and 1 are inputs and codes 2 and 3 outputs. Codes 4 to 7 set no flags
				// here.
				case 0:
					uiConfInfoMSG.IsInput = true;
					uiConfInfoMSG.IsOutput = false;
					uiConfInfoMSG.IsLogical = true;
					uiConfInfoMSG.IsNumerical = false;
					break;
				case 1:
					uiConfInfoMSG.IsInput = true;
					uiConfInfoMSG.IsOutput = false;
					uiConfInfoMSG.IsLogical = false;
					uiConfInfoMSG.IsNumerical = true;
					break;
				case 2:
					uiConfInfoMSG.IsInput = false;
					uiConfInfoMSG.IsOutput = true;
					uiConfInfoMSG.IsLogical = true;
					uiConfInfoMSG.IsNumerical = false;
					break;
				case 3:
					uiConfInfoMSG.IsInput = false;
					uiConfInfoMSG.IsOutput = true;
					uiConfInfoMSG.IsLogical = false;
					uiConfInfoMSG.IsNumerical = true;
					break;
				case 4:
				//Liaison Radio
				case 5:
				//Lien Modbus
				case 6:
				//Liaison RS485
				case 7:
				//Visu Data

				default:
					break;
			}

			int communicationType = 0;
			if (tempCommunicationCode == 0 || tempCommunicationCode == 2)
			{
				//Digital
				//Direction
				communicationType = (int)m_RawStream.ReadBits(curs, 2);
				curs += 2;
			}
			else if (tempCommunicationCode == 1 || tempCommunicationCode == 3)
			{
				//Analog
				//Data direction
				communicationType = (int)m_RawStream.ReadBits(curs, 2);
				curs += 2;
				// Type 1 carries a 16-bit unsigned maximum followed by a 32-bit float. Type 2
				// carries only a 32-bit float coefficient. Types 0 and 3 carry nothing more.
				if (communicationType == 1)
				{
					//Unit measure
					uiConfInfoMSG.SMSConversionMax = (float)(UInt16)m_RawStream.ReadBits(curs, 16);
					curs += 16;

					//Max real
					BitStream bitstream = new BitStream(m_RawStream.ReadBits(curs, 1, 32));
					// The 32 bits get their own BitStream so ReadSingle can read them from offset
					// 0. Rounding to 6 places turns 1.23456789 into 1.234568.
					uiConfInfoMSG.SMSConversionReelMax = Math.Round(bitstream.ReadSingle(0), FLOAT_MAX_DECIMAL);
					curs += 32;
				}
				else if (communicationType == 2)
				{
					//Coef
					BitStream bitstream = new BitStream(m_RawStream.ReadBits(curs, 1, 32));
					uiConfInfoMSG.SMSConversionRealCoef = Math.Round(bitstream.ReadSingle(0), FLOAT_MAX_DECIMAL);
					curs += 32;
				}
			}
			else if (tempCommunicationCode == 7)
			{
				//Virtual data
				//Reference
				uiConfInfoMSG.SMSInformationRef = (Int32)m_RawStream.ReadBits(curs, 7);
				curs += 7;

				//On recupere l'information pointee
				UiConfigurationInformationMsg uiCSMTemp = null;
				// The 7-bit reference is matched against the Number of the records in
				// uiMsg.UiConfMsg.InformationMsgs. The match's conversion settings and flags are
				// copied. No match throws, which makes FullDecode return false.
				uiCSMTemp = uiMsg.UiConfMsg.InformationMsgs.FirstOrDefault(x => x.Number == uiConfInfoMSG.SMSInformationRef);
				if (uiCSMTemp == null)
					throw new CommProtocolDriverException();
				communicationType = uiCSMTemp.SMSTypeConversion;
				uiConfInfoMSG.SMSConversionMax = uiCSMTemp.SMSConversionMax;
				uiConfInfoMSG.SMSConversionReelMax = uiCSMTemp.SMSConversionReelMax;
				uiConfInfoMSG.SMSConversionRealCoef = uiCSMTemp.SMSConversionRealCoef;
				uiConfInfoMSG.IsInput = uiCSMTemp.IsInput;
				uiConfInfoMSG.IsOutput = uiCSMTemp.IsOutput;
				uiConfInfoMSG.IsLogical = uiCSMTemp.IsLogical;
				uiConfInfoMSG.IsNumerical = uiCSMTemp.IsNumerical;
			}
			// m_Cursor is written only here, so a throw anywhere above leaves it at the start of
			// the block.
			uiConfInfoMSG.SMSTypeConversion = communicationType;
			m_Cursor = curs;
		}
		#endregion
	}
}
