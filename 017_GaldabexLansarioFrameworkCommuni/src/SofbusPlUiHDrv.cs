/*
 * Decodes a received UI message body into history blocks of sampling-instant and TS log entries;
 * encoding is refused. Decode walks the body block by block. ReadBloc checks each 3-byte header,
 * which holds a type byte and a body length in bytes, and rejects unknown types. For
 * SamplingInstant and TSLog blocks it reads a 6-byte timestamp, then slices the rest into
 * informations whose size depends on the block type and, for sampling instants, on a 4-bit entry
 * type. InitializeInformationMsg turns each slice into an archived entry. AlarmLog blocks are
 * accepted but not parsed: ReadBloc returns null and Decode only steps past their bytes.
 */
using System;
using System.Linq;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System.Globalization;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public class SofbusPlUiHDrv : SofbusPlDrv
	{
		/// <summary>
		/// Block type codes, matched against the first byte of each block header.
		/// </summary>
		public enum ManagedBloc
		{
			Undef = 0x00,
			SamplingInstant = 0x41,
			AlarmLog = 0x42,
			TSLog = 0x43
		}
		private const Int32 SUCCESS = 0;
		private const Int32 ERR_ID_INVALIDOPERATION = 10;
		private const Int32 ERR_ID_NOTSUPPORTEDBLOCTYPE = 20;
		private const Int32 ERR_ID_UNEXPECTEDDINFOTYPE = 30;
		private const Int32 ERR_ID_UNEXPECTEDDBLOCTYPE = 35;

		public SofbusPlUiHDrv()
		{ }

		/// <summary>
		/// Decode-only driver: encoding always fails with ERR_ID_INVALIDOPERATION.
		/// </summary>
		public override Boolean Encode( LacbusPcMsg msg, out Int32 errCode )
		{
			errCode = ERR_ID_INVALIDOPERATION;
			return false;
		}

		public override bool Decode(LacbusPcMsg msg, out Int32 errCode)
		{
			this.HeaderDecode(msg, out errCode);

			BitStream muxdStream = new BitStream(((DataMsg)msg.UiMsg).Body);
			
			BitStream dataStream = new BitStream(muxdStream.ReadBytes(0x00, ((DataMsg)msg.UiMsg).Body.Length));

			try
			{
				Int32 currentBlocOffset = 0; // Indice au debut du bloc courant
				// Offsets count bytes and Length counts bits; the loop stops once fewer than two
				// bytes remain.
				while (currentBlocOffset + 1 < dataStream.Length / 0x08)
				{
					Int32 count;
					BlocDataMsg decodedBloc = ReadBloc(dataStream, currentBlocOffset, out count);
					if (decodedBloc != null)
					{
						// AlarmLog blocks come back as null and are not added, though their bytes
						// are still skipped.
						msg.UiMsg.Blocs.Add(decodedBloc);
					}
					currentBlocOffset += count;
				}
				errCode = 0;
				return true;
			}
			catch (CommProtocolDriverException ex)
			{
				// Only CommProtocolDriverException is mapped to an error code; an
				// ArgumentOutOfRangeException from an impossible timestamp reaches the caller.
				errCode = ex.ErrorCode;
				return false;
			}
		}

		private static BlocDataMsg ReadBloc(BitStream dataStream, Int32 blocOffset, out Int32 count)
		{
			BlocInfosHistoryMsg newBlocMsg = null;

			Int32 currentOffset = 0;
			// A 3-byte header running past the data is an error; one ending exactly at the end
			// passes and is then judged by its length field.
			if ((blocOffset + 0x03) * 0x08 > dataStream.Length)
			{
				throw new CommProtocolDriverException(
					"L'entete du bloc depasse les donnees recues.",
					ERR_ID_INVALIDOPERATION);
			}
			BitStream blocHeader = new BitStream(0x03);
			blocHeader.WriteBytes(0x00, dataStream.ReadBytes(blocOffset, 0x03));
			// Header bytes 1-2 give the body length in bytes, turned into bits here.
			Int32 blocBodyLength = blocHeader.ReadUInt16(0x01) * 0x08;
			if ((blocOffset + 0x03) * 0x08 + blocBodyLength > dataStream.Length)
			{
				throw new CommProtocolDriverException(
					"La longueur du bloc depasse les donnees recues.",
					ERR_ID_INVALIDOPERATION);
			}
			BitStream blocBody = new BitStream(blocBodyLength / 0x08);
			blocBody.WriteBytes(0x00, dataStream.ReadBytes(blocOffset + 0x03, blocBodyLength / 0x08));
			ManagedBloc blocType = (ManagedBloc)blocHeader.ReadByte(0x00);

			if (blocType != ManagedBloc.AlarmLog && blocType != ManagedBloc.SamplingInstant && blocType != ManagedBloc.TSLog)
			{
				throw new CommProtocolDriverException(
					"Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
					ERR_ID_NOTSUPPORTEDBLOCTYPE);
			}

			// AlarmLog bodies are not parsed: newBlocMsg stays null, but count below still covers
			// their bytes.
			if (blocType != ManagedBloc.AlarmLog)
			{
				newBlocMsg = new BlocInfosHistoryMsg();
				BitStream blocBodyStream = new BitStream(blocBody.ToArray());

				// Date d'enregistrement //
				Int32 minute = blocBody.ReadByte(0x04);
				Int32 hour = blocBody.ReadByte(0x03);
				Int32 day = blocBody.ReadByte(0x00);
				Int32 month = blocBody.ReadByte(0x01);
				Int32 year = CommProtocol.NormalizeYear(blocBody.ReadByte(0x02));
				Int32 second = blocBody.ReadByte(0x05);

				currentOffset = 6 * 0x08;
				while (currentOffset < blocBodyLength)
				{
					Int32 informationType = 0;
					// SamplingInstant entries take their size from their first 4 bits; for TSLog
					// the 16-bit value read here does not change the 32-bit size.
					switch (blocType)
					{
						case (ManagedBloc.SamplingInstant):
							informationType = (Int32)blocBody.ReadBits(currentOffset, 4);
							break;
						case (ManagedBloc.TSLog):
							informationType = blocBody.ReadUInt16(currentOffset / 8);
							break;
						case (ManagedBloc.AlarmLog):
							break;
						default:
							throw new CommProtocolDriverException(
								string.Format(CultureInfo.InvariantCulture, "Type de bloc non attendu lors du decodage de l'UI H : {0}.", blocType),
								ERR_ID_UNEXPECTEDDBLOCTYPE);
					}

					Int32 informationLength;
					switch (blocType)
					{
						case (ManagedBloc.SamplingInstant):
							// Type 1 entries take 32 bits and type 2 entries 48 bits, so a body of
							// 6 date bytes plus one entry of each type is 6 + 4 + 6 = 16 bytes.
							// Any other value stops decoding with ERR_ID_UNEXPECTEDDINFOTYPE.
							switch (informationType)
							{
								case 1:
									informationLength = 32;
									break;
								case 2:
									informationLength = 48;
									break;
								default:
									throw new CommProtocolDriverException(
										 string.Format(CultureInfo.InvariantCulture, "Type d'information non attendu lors du decodage du bloc A : {0}.", informationType),
										 ERR_ID_UNEXPECTEDDINFOTYPE);
							}
							break;
						case (ManagedBloc.AlarmLog):
						case (ManagedBloc.TSLog):
							informationLength = 32;
							break;
						default:
							throw new CommProtocolDriverException(
								"Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
								ERR_ID_NOTSUPPORTEDBLOCTYPE);
					}

					ArchivedInformationMsg newInformation = InitializeInformationMsg(new BitStream(blocBody.ReadBits(currentOffset, 0x01, informationLength)), blocType);
					// The same timestamp is rebuilt for each entry, and the DateTime constructor
					// throws ArgumentOutOfRangeException for impossible values.
					newInformation.Date = new DateTime(year, month, day, hour, minute, second);
					newBlocMsg.ArchiveInformations.Add(newInformation);

					currentOffset += informationLength;
				}

				newBlocMsg.Header = blocHeader.ToArray();
				newBlocMsg.Body = blocBody.ToArray();
				newBlocMsg.Stream = (new BitStream(newBlocMsg.Header) + new BitStream(newBlocMsg.Body)).ToArray();
			}
			// Bytes consumed, header included, for both parsed and skipped blocks.
			count = 3 + (blocBodyLength / 0x08);

			return newBlocMsg;
		}

		private static ArchivedInformationMsg InitializeInformationMsg(BitStream blocBody, ManagedBloc blocType)
		{
			ArchivedInformationMsg newMsg = new ArchivedInformationMsg();

			switch (blocType)
			{
				case (ManagedBloc.SamplingInstant):
					newMsg.DataType = DataType.Alarm;
					// A 4-bit instant type and a 12-bit number share the first two bytes. The
					// value starts at byte 2: 16 bits for type 1 and 32 bits for type 2, matching
					// the 32- and 48-bit lengths in ReadBloc, which already throws for other type
					// values.
					Int32 instantType = (Int32)blocBody.ReadBits(0x00, 0x04);
					newMsg.Number = (Int32)blocBody.ReadBits(0x04, 0x0C);
					if (instantType == 0x01)
					{
						newMsg.Type = TransmissionTypeMsg.FutureArchivedAlarmsStart;
					}
					else if (instantType == 0x02)
					{
						newMsg.Type = TransmissionTypeMsg.FutureArchivedAlarm;
					}
					if (newMsg.Type == TransmissionTypeMsg.FutureArchivedAlarmsStart)
					{
						newMsg.Value = blocBody.ReadUInt16(0x02);
						break;
					}
					else if (newMsg.Type == TransmissionTypeMsg.FutureArchivedAlarm)
					{
						newMsg.Value = blocBody.ReadUInt32(0x02);
						break;
					}
					else
					{
						throw new CommProtocolDriverException( "Type d'information inattendu lors de la lecture du bloc A.", ERR_ID_UNEXPECTEDDINFOTYPE);
					}

				case (ManagedBloc.TSLog):
					newMsg.DataType = DataType.Events;
					newMsg.Type = TransmissionTypeMsg.TSLog;
					// A 16-bit state sits at byte 0 and a 16-bit number at byte 2. State 1 gives
					// Value 1 and state 2 gives Value 0; anything else throws with
					// ERR_ID_INVALIDOPERATION.
					Int32 tsState = blocBody.ReadUInt16(0x00);
					newMsg.Number = blocBody.ReadUInt16(0x02);
					if (tsState == 0x0001)
					{
						newMsg.Value = 1;
						break;
					}
					else if (tsState == 0x0002)
					{
						newMsg.Value = 0;
						break;
					}
					else
					{
						throw new CommProtocolDriverException( "Type ", ERR_ID_INVALIDOPERATION);
					}

				case (ManagedBloc.AlarmLog):
					// ReadBloc never passes AlarmLog entries here; this branch returns an empty
					// message.
					break;

				default:
					throw new CommProtocolDriverException(
						"Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
						ERR_ID_NOTSUPPORTEDBLOCTYPE);
			}

			return newMsg;
		}
	}
}
