/*
 * Decodes a received UI message body into history blocks of archived measures and counters;
 * encoding is refused. Decode copies the body into a stream and walks it block by block. ReadBloc
 * parses each block's 3-byte header, which holds a type byte and a body length in bytes. It then
 * slices the body into fixed-size informations, which InitializeInformationMsg turns into typed
 * archive entries. A BalanceDescription block carries a timestamp that is kept in m_BalanceDate
 * and stamped onto every information decoded after it, so block order in the data matters. Parse
 * errors are raised as CommProtocolDriverException and turned into the errCode result.
 */
using System;
using System.Linq;
using System.IO;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public class SofbusPlUiBDrv : SofbusPlDrv
	{
		/// <summary>
		/// Block type codes, matched against the first byte of each block header; Undef is never
		/// accepted by DecodeBlocType.
		/// </summary>
		public enum ManagedBloc
		{
			Undef = 0x00,
			MeasuresAverage = 0x41,
			MeasuresMinima = 0x42,
			MeasuresMaxima = 0x43,
			TLIndex = 0x44,
			Slice1Counter = 0x45,
			Slice2Counter = 0x46,
			Slice3Counter = 0x47,
			TSEventCounter = 0x49,
			TSActiveStateCounter = 0x4A,
			BalanceDescription = 0x5A
		}
		private const Int32 SUCCESS = 0;
		private const Int32 ERR_ID_INVALIDOPERATION = 10;
		private const Int32 ERR_ID_NOTSUPPORTEDBLOCTYPE = 20;
		private const Int32 ERR_ID_UNEXPECTEDDINFOTYPE = 30;
		private const Int32 ERR_ID_UNEXPECTEDDBLOCTYPE = 35;

		// Attributs //
		private DateTime m_BalanceDate;
		#region *** Constructeurs ***
		public SofbusPlUiBDrv()
		{ }
		#endregion

		/// <summary>
		/// Decode-only driver: encoding always fails with ERR_ID_INVALIDOPERATION.
		/// </summary>
		public override Boolean Encode( LacbusPcMsg msg, out Int32 errCode )
		{
			errCode = ERR_ID_INVALIDOPERATION;
			return false;
		}

		public override bool Decode( LacbusPcMsg msg, out Int32 errCode )
		{
			this.HeaderDecode(msg, out errCode);

			BitStream muxdStream = new BitStream(((DataMsg)msg.UiMsg).Body);

			// Block offsets below count bytes, while BitStream.Length counts bits, hence the
			// divisions and multiplications by 8.
			BitStream dataStream = new BitStream(muxdStream.ReadBytes(0x00, ((DataMsg)msg.UiMsg).Body.Length));

			try
			{
				Int32 currentBlocOffset = 0; // Indice au debut du bloc courant
				// Stops once fewer than two bytes remain, so a single trailing byte is ignored;
				// with 12 bytes and the offset at 11, 11 + 1 is not below 12.
				while (currentBlocOffset + 1 < dataStream.Length / 0x08)
				{
					Int32 count;
					BlocDataMsg decodedBloc = this.ReadBloc(dataStream, currentBlocOffset, out count);
					if (decodedBloc != null)
					{
						// Blocks are appended as they are decoded. If a later block throws, the
						// earlier ones stay in msg.UiMsg.Blocs even though Decode returns false.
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
				// ArgumentOutOfRangeException from building an impossible DateTime in ReadBloc
				// reaches the caller.
				errCode = ex.ErrorCode;
				return false;
			}
		}

		private BlocDataMsg ReadBloc(BitStream dataStream, Int32 blocOffset, out Int32 count)
		{
			// When the 3-byte header would reach or pass the end of the data, no block is built
			// and count pushes the offset beyond the end; 5 bytes at offset 2 gives count 6 and
			// offset 8, which ends the loop.
			if ((blocOffset + 3) * 0x08 >= dataStream.Length)
			{
				count = (dataStream.Length/0x08) - blocOffset + 3;
				return null;
			}

			BlocInfosHistoryMsg newBlocMsg = new BlocInfosHistoryMsg();

			Int32 currentOffset = 0;
			BitStream blocHeader = new BitStream(0x03);
			blocHeader.WriteBytes(0x00, dataStream.ReadBytes(blocOffset, 0x03));
			// Header bytes 1-2 give the body length in bytes, turned into bits here; a value of 8
			// means a 64-bit body and a count of 3 + 8 = 11.
			Int32 blocBodyLength = blocHeader.ReadUInt16(0x01) * 0x08;
			// Rejects a length that runs past the received data before any body bytes are copied.
			if ((blocOffset + 0x03) * 0x08 + blocBodyLength > dataStream.Length)
			{
				throw new CommProtocolDriverException(
					"La longueur du bloc depasse les donnees recues.",
					ERR_ID_INVALIDOPERATION);
			}
			BitStream blocBody = new BitStream(blocBodyLength / 0x08);
			blocBody.WriteBytes(0x00, dataStream.ReadBytes(blocOffset + 0x03, blocBodyLength / 0x08));
			// DecodeBlocType throws for any type other than the ten managed ones before any
			// information is parsed.
			ManagedBloc blocType = DecodeBlocType(blocHeader);
			BitStream blocBodyStream = new BitStream(blocBody.ToArray());

			// Décodage des bloc //
			if (blocType == ManagedBloc.BalanceDescription)
			{
				// The first six body bytes are day, month, year, hour, minute and second, and
				// parsing resumes after them at bit 48.
				Int32 day = blocBody.ReadByte(0);
				Int32 month = blocBody.ReadByte(0x01);
				Int32 year = CommProtocol.NormalizeYear(blocBody.ReadByte(0x02));
				Int32 hour = blocBody.ReadByte(0x03);
				Int32 minute = blocBody.ReadByte(0x04);
				Int32 second = blocBody.ReadByte(0x05);
				currentOffset = 6 * 0x08;
				// The DateTime constructor throws ArgumentOutOfRangeException for impossible
				// values such as month 0.
				m_BalanceDate = new DateTime(year, month, day, hour, minute, second);
			}
			// Autres bloc //
			while (currentOffset < blocBodyLength)
			{
				Int32 informationLength;
				switch (blocType)
				{
					case (ManagedBloc.MeasuresAverage):
					case (ManagedBloc.MeasuresMinima):
					case (ManagedBloc.MeasuresMaxima):
						informationLength = 4 * 0x08;
						break;

					case (ManagedBloc.TLIndex):
					case (ManagedBloc.Slice1Counter):
					case (ManagedBloc.Slice2Counter):
					case (ManagedBloc.Slice3Counter):
					case (ManagedBloc.TSEventCounter):
					case (ManagedBloc.TSActiveStateCounter):
						informationLength = 6 * 0x08;
						break;

					case (ManagedBloc.BalanceDescription):
						informationLength = 1 * 0x08;
						break;

					default:
						throw new CommProtocolDriverException(
							"Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
							ERR_ID_NOTSUPPORTEDBLOCTYPE);
				}

				// Each information gets its own stream, so InitializeInformationMsg reads its
				// fields from offset zero.
				ArchivedInformationMsg newInformation = InitializeInformationMsg(
					new BitStream(
						blocBody.ReadBits(currentOffset, 0x01, informationLength)),
					blocType);
				// Every information takes the latest balance date, including when no
				// BalanceDescription has been seen yet.
				newInformation.Date = m_BalanceDate;
				// Bytes of a balance description after its date are walked but never stored as
				// archives.
				if (blocType != ManagedBloc.BalanceDescription)
				{
					newBlocMsg.AddArchive(newInformation);
				}

				currentOffset += informationLength;
			}

			// Bytes consumed, header included, which Decode adds to reach the next block.
			count = 3 + (blocBodyLength / 0x08);
			newBlocMsg.Header = blocHeader.ToArray();
			newBlocMsg.Body = blocBody.ToArray();
			// Stream holds the header followed by the body, as the block appeared in the data.
			newBlocMsg.Stream = (new BitStream(newBlocMsg.Header) + new BitStream(newBlocMsg.Body)).ToArray();

			return newBlocMsg;
		}

		private static ManagedBloc DecodeBlocType(BitStream blocHeader)
		{
			ManagedBloc result = (ManagedBloc)blocHeader.ReadByte(0x00);
			if (result != ManagedBloc.BalanceDescription
				&& result != ManagedBloc.MeasuresAverage
				&& result != ManagedBloc.MeasuresMaxima
				&& result != ManagedBloc.MeasuresMinima
				&& result != ManagedBloc.Slice1Counter
				&& result != ManagedBloc.Slice2Counter
				&& result != ManagedBloc.Slice3Counter
				&& result != ManagedBloc.TLIndex
				&& result != ManagedBloc.TSActiveStateCounter
				&& result != ManagedBloc.TSEventCounter)
			{
				throw new CommProtocolDriverException(
					"Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
					ERR_ID_NOTSUPPORTEDBLOCTYPE
				);
			}
			return result;
		}

		/// <summary>
		/// Measure entries hold a 16-bit number at byte 0 and a 16-bit value at byte 2, 4 bytes in
		/// all. Counter entries hold the same number followed by a 32-bit value, 6 bytes in all.
		/// These sizes match the lengths ReadBloc chooses.
		/// </summary>
		private static ArchivedInformationMsg InitializeInformationMsg(BitStream blocBody, ManagedBloc blocType)
		{
			ArchivedInformationMsg newMsg = new ArchivedInformationMsg();

			switch (blocType)
			{
				case (ManagedBloc.MeasuresAverage):
					newMsg.Type = TransmissionTypeMsg.DataSamplingArchivedAverage;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt16(0x02);
					break;

				case (ManagedBloc.MeasuresMinima) :
					newMsg.Type = TransmissionTypeMsg.DataSamplingArchivedMinimum;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt16(0x02);
					break;

				case (ManagedBloc.MeasuresMaxima) :
					newMsg.Type = TransmissionTypeMsg.DataSamplingArchivedMaximum;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt16(0x02);
					break;

				case (ManagedBloc.TLIndex):
					newMsg.Type = TransmissionTypeMsg.IndexTariffMeasuringDevice;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt32(0x02);
					break;

				case (ManagedBloc.Slice1Counter):
					newMsg.Type = TransmissionTypeMsg.TransducerSlice1Counter;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt32(0x02);
					break;

				case (ManagedBloc.Slice2Counter):
					newMsg.Type = TransmissionTypeMsg.TransducerSlice2Counter;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt32(0x02);
					break;

				case (ManagedBloc.Slice3Counter):
					newMsg.Type = TransmissionTypeMsg.TransducerSlice3Counter;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt32(0x02);
					break;

				case (ManagedBloc.TSEventCounter):
					newMsg.Type = TransmissionTypeMsg.NbArchivedEvents;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt32(0x02);
					break;

				case (ManagedBloc.TSActiveStateCounter):
					newMsg.Type = TransmissionTypeMsg.OverPowerFlag;
					newMsg.Number = blocBody.ReadUInt16(0x00);
					newMsg.Value = blocBody.ReadUInt32(0x02);
					break;

				case (ManagedBloc.BalanceDescription) :
					// Balance description entries carry no number or value, so the message is
					// returned empty.
					return newMsg;

				default:
					throw new CommProtocolDriverException(
						"Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.",
						ERR_ID_NOTSUPPORTEDBLOCTYPE);
			}

			return newMsg;
		}
	}
}
