/*
 * Decodes the body of a current-states message into one BlocCurrentStateMsg added to
 * msg.UiMsg.Blocs; Encode only throws NotSupportedException. Decode reads a 32-bit timestamp (27
 * bits of fields, then 5 padding bits) and calls SplitBloc in a loop. Each call reads a 10-bit
 * information number, a 3-bit format and a value whose width depends on the format, and adds an
 * InformationMsg stamped with the timestamp. SplitBloc advances the shared m_Cursor. Every stage
 * is traced through LogHandler at debug level.
 */
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Globalization;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public class SMSUiCurrentStatesDrv : SMSDrv
	{
		/// <summary>
		/// Event id and file name passed to every LogHandler.Write call in this class.
		/// </summary>
		private const int LOG_EVENT_ID = 20483;
		private const string DEBUG_FILENAME = "DebugFile";

		private Int32 m_Cursor = 0;
		private BitStream m_RawStream = null;

		public SMSUiCurrentStatesDrv()
		{
		}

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
			String TraceTrame;

			// Every block read by this call goes into this single BlocCurrentStateMsg. On the
			// normal path it is added to the message even when no block was read.
			BlocCurrentStateMsg blocCSM = new BlocCurrentStateMsg();

			BitStream bitstream = new BitStream(((DataMsg)msg.UiMsg).Body);
			TraceTrame = String.Format(CultureInfo.InvariantCulture,
				"Body {0} length {1}",
				((DataMsg)msg.UiMsg).Body.ToString(),
				((DataMsg)msg.UiMsg).Body.Length.ToString(CultureInfo.InvariantCulture)
			);
			LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "SMSDRV Current values Decode " + TraceTrame, DEBUG_FILENAME, SeverityLevel.DEBUG3);
			m_RawStream = new BitStream(bitstream.ReadBytes(0, ((DataMsg)msg.UiMsg).Body.Length));
			TraceTrame = String.Format(CultureInfo.InvariantCulture,
				"m_RawStream {0} length {1}",
				m_RawStream.ToString(),
				m_RawStream.Length.ToString(CultureInfo.InvariantCulture)
			);
			LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "SMSDRV Current values Decode " + TraceTrame, DEBUG_FILENAME, SeverityLevel.DEBUG3);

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
			// The century comes from the current year's first two digits: "20" gives 2000, so a
			// year field of 5 becomes 2005. An invalid day, month, hour or minute throws from the
			// DateTime constructor before the try block.
			Int32 century = Convert.ToInt16(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture).Substring(0, 2), CultureInfo.InvariantCulture) * 100;
			DateTime dt = new DateTime(
				   century + year, month, day, hour, min, 0);
			// m_Cursor becomes 32, the start of the first block.
			m_Cursor = curs;
			TraceTrame = String.Format(CultureInfo.InvariantCulture,
				"Date {0}/{1}/{2} {3}:{4}",
				day.ToString(CultureInfo.InvariantCulture), month.ToString(CultureInfo.InvariantCulture), year.ToString(CultureInfo.InvariantCulture), hour.ToString(CultureInfo.InvariantCulture), min.ToString(CultureInfo.InvariantCulture));

			LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "SMSDRV Current values Decode" + TraceTrame, DEBUG_FILENAME, SeverityLevel.DEBUG3);
			try
			{
				TraceTrame = String.Format(CultureInfo.InvariantCulture,
					"m_cursor {0} length {1}",
					m_Cursor.ToString(CultureInfo.InvariantCulture),
					m_RawStream.Length.ToString(CultureInfo.InvariantCulture)
				);

				LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "SMSDRV Current values Decode " + TraceTrame, DEBUG_FILENAME, SeverityLevel.DEBUG3);
				// A block is attempted only when more than 13 bits (10-bit number plus 3-bit
				// format) remain before the last position. With Length 64 and m_Cursor 32, 63 - 32
				// = 31 and a block is read. At m_Cursor 50 only 13 remain, and the loop stops.
				while (m_Cursor < m_RawStream.Length - 1)
				{
					if ((m_RawStream.Length - 1 - m_Cursor) <= 13)
					{
						break;
					}
					TraceTrame = String.Format(CultureInfo.InvariantCulture,
						"m_cursor {0} < length-1 ({1})",
						m_Cursor.ToString(CultureInfo.InvariantCulture),
						((m_RawStream.Length - 1).ToString(CultureInfo.InvariantCulture))
					);
					LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "SMSDRV Current values Decode " + TraceTrame, DEBUG_FILENAME, SeverityLevel.DEBUG3);
					// If SplitBloc failed internally, m_Cursor is unchanged. Comparing it with
					// previousCursor then stops the loop instead of retrying the same position
					// forever.
					Int32 previousCursor = m_Cursor;
					SplitBloc(msg.UiMsg, blocCSM, dt);
					if (m_Cursor == previousCursor)
					{
						break;
					}
				}
				msg.UiMsg.Blocs.Add(blocCSM);

				return true;
			}
			catch (CommProtocolDriverException e)
			{
				// On this path errCode takes the exception's ErrorCode and blocCSM is not added to
				// the message.
				errCode = e.ErrorCode;
				return false;
			}
		}
		#region Methods
		//===========================================================
		// SplitBloc
		//===========================================================
		private void SplitBloc(UiMsg msg, BlocCurrentStateMsg blocCSM, DateTime date)
		{
			// Formats 0 to 6 take 1, 8, 10, 12, 16, 32 and 32 value bits after the 13-bit prefix,
			// and format 7 takes none. m_Cursor moves only after the whole block has been read.
			try
			{
				if (((DataMsg)msg).Stream != null)
				{
					int curs = m_Cursor;
					int Number = (Int32)m_RawStream.ReadBits(curs, 10);
					curs += 10;
					int format = (Int32)m_RawStream.ReadBits(curs, 3);
					curs += 3;
					double temp = 0;
					bool isActive = false;
					InformationMsg informationMsg = null;
					// This stays None unless ProtocoleVersion is 0 or 1. For those versions each
					// format picks its own secondary format.
					TransmissionTypeMsg informationSecondaryValueFormat = TransmissionTypeMsg.None;

					switch (format)
					{
						#region Bit
						case 0:
							//Bool
							isActive = Convert.ToBoolean(m_RawStream.ReadBits(curs, 1));
							if (!isActive)
							{
								temp = 0;
							}
							else
							{
								temp = 1;
							}

							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								informationSecondaryValueFormat = TransmissionTypeMsg.DataCommunicationStatusShort;
							}
							curs += 1;
							informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.Int, isActive);
							break;
						#endregion
						#region UInt8
						case 1:
							//Byte - UInt8
							temp = (Int32)m_RawStream.ReadBits(curs, 8);
							// passage de 8 bits à 16 bits, car nous avons plus la place dans une valeur de 16 bits 
							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								informationSecondaryValueFormat = TransmissionTypeMsg.DataCommunicationValueShort;
								// For versions 0 and 1 the value is rescaled to the 16-bit range
								// in floating point: 128 * 65535 / 255 = 32896, and 255 maps to
								// 65535. Formats 2 and 3 do the same with 1023 and 4095 as full
								// scale.
								temp = (temp * UInt16.MaxValue) / Byte.MaxValue;
							}
							curs += 8;
							informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.UInt, temp);
							break;
						#endregion
						#region UInt10
						case 2:
							//UInt10
							temp = (Int32)m_RawStream.ReadBits(curs, 10);
							// passage de 10 bits à 16 bits, car nous avons plus la place dans une valeur de 16 bits 
							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								informationSecondaryValueFormat = TransmissionTypeMsg.DataCommunicationValueShort;
								temp = (temp * UInt16.MaxValue) / 1023;
							}
							curs += 10;
							informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.UInt, temp);
							break;
						#endregion
						#region UInt12
						case 3:
							//UInt12
							temp = (Int32)m_RawStream.ReadBits(curs, 12);
							// passage de 12 bits à 16 bits, car nous avons plus la place dans une valeur de 16 bits 
							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								informationSecondaryValueFormat = TransmissionTypeMsg.DataCommunicationValueShort;
								temp = (temp * UInt16.MaxValue) / 4095;
							}
							curs += 12;
							informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.UInt, temp);
							break;
						#endregion
						#region UInt16
						case 4:
							// A 16-bit value already spans the 16-bit range, so it is not
							// rescaled.
							temp = (Int32)m_RawStream.ReadBits(curs, 16);
							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								informationSecondaryValueFormat = TransmissionTypeMsg.DataCommunicationValueShort;
							}
							curs += 16;
							informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.UInt, temp);
							break;
						#endregion
						#region Uint32
						case 5:
							//UInt32 URC.
							BitStream uint32LeBitStream = new BitStream(m_RawStream.ReadBits(curs, 1, 32));
							temp = uint32LeBitStream.ReadUInt32(0);
							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								informationSecondaryValueFormat = TransmissionTypeMsg.DataCommunicationUrc;
							}
							curs += 32;
							informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.UInt, temp);

							break;
						#endregion
						#region Single
						case 6:
							//32-bits floating point value
							BitStream floatLeBitStream = new BitStream(m_RawStream.ReadBits(curs, 1, 32));
							temp = floatLeBitStream.ReadSingle(0);
							// Versions 0 and 1 only log format 6. informationMsg stays null, so
							// nothing is added, but the 32 value bits are still skipped.
							if (msg.ProtocoleVersion == 0 || msg.ProtocoleVersion == 1)
							{
								LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "Decoding error: Format 6 not supported in version 0 or 1", DEBUG_FILENAME, SeverityLevel.DEBUG3);
							}
							else
							{
								informationMsg = new InformationMsg(InformationDirection.MachineState, Number, informationSecondaryValueFormat, DataType.UInt, temp);
							}
							curs += 32;
							break;
						#endregion
						#region default
						default:
							// Format 7 reads no value bits, so the next block starts right after
							// the format field. An InformationMsg from the parameterless
							// constructor is added for it.
							informationMsg = new InformationMsg();
							break;
							#endregion
					}
					string TraceTrame = String.Format(CultureInfo.InvariantCulture,
						"Info Number {0} Format {1}  Value {2}",
						Number.ToString(CultureInfo.InvariantCulture),
						format.ToString(CultureInfo.InvariantCulture),
						temp.ToString(CultureInfo.InvariantCulture)
					);
					LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "SMSDRV Current values SplitBloc " + TraceTrame, DEBUG_FILENAME, SeverityLevel.DEBUG3);




					// informationMsg is null only for format 6 under versions 0 and 1.
					if (informationMsg != null)
					{
						informationMsg.Date = date;
						blocCSM.AddInformation(informationMsg);
					}
					m_Cursor = curs;

				}
				else
				{
					// The catch below only logs this exception, so SplitBloc returns normally with
					// m_Cursor unchanged. Decode's previousCursor check then ends the loop.
					throw new CommProtocolDriverException("SMSUiCurrentStateDrv (msg.Stream == null");
				}

			}
			catch (CommProtocolDriverException e)
			{
				LogHandler.Write(SeverityLevel.DEBUG2_CAPTURE, LOG_EVENT_ID, "Exception in decoding " + e.Message, DEBUG_FILENAME, SeverityLevel.DEBUG3);
			}

		}
		#endregion
	}
}
