/*
 * Decodes a received UI message body into a list of blocks holding remote counting, measure or
 * signaling values, and refuses to encode. Decode decodes the header, then walks the body block by
 * block. ReadBloc parses each block from a 3-byte header and the body that follows it.
 * InitializeInformationMsg turns each fixed-width item of the body into an InformationMsg. Any
 * CommProtocolDriverException stops decoding and its code is returned.
 */
using System;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public class SofbusPlUiIDrv : SofbusPlDrv
	{
		private const int SUCCESS = 0;
		private const int ERR_ID_INVALIDOPERATION = 10;
		private const int ERR_ID_NOTSUPPORTEDBLOCTYPE = 20;

		#region Constructor

		public SofbusPlUiIDrv() : base()
		{
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Encoding is not supported by this driver, so this always returns false with error code
		/// 10.
		/// </summary>
		public override bool Encode(LacbusPcMsg msg, out int errCode)
		{
			errCode = ERR_ID_INVALIDOPERATION;
			return false;
		}

		public override bool Decode(LacbusPcMsg msg, out int errCode)
		{
			int offset, count;
			BitStream dataStream;

			HeaderDecode(msg, out errCode);
			DataMsg data = (DataMsg)msg.UiMsg;

			dataStream = new BitStream(data.Body);
			//更改数组长度
			dataStream = new BitStream(dataStream.ReadBytes(0, data.Body.Length));

			// One timestamp is taken before the loop and stamped on every decoded item.
			DateTime date = DateTime.Now;

			try
			{
				offset = 0;
				// Blocks are read while at least two bytes remain. For example, with 2 bytes left
				// ReadBloc needs 3 and throws, so Decode returns false with code 10.
				while (offset + 1 < dataStream.Length / 8)
				{
					BlocDataMsg newBloc = ReadBloc(dataStream, offset, out count, date);
					msg.UiMsg.Blocs.Add(newBloc);
					offset += count;
				}

				errCode = SUCCESS;
				return true;
			}
			catch (CommProtocolDriverException ex)
			{
				errCode = ex.ErrorCode;
				return false;
			}
		}
		#endregion

		#region Class Blocs
		private static BlocDataMsg ReadBloc(BitStream dataStream, int blocOffset, out int count, DateTime date)
		{
			BlocCurrentStateMsg bloc = new BlocCurrentStateMsg();

            int offset = 0;

			if (blocOffset < 0 || blocOffset + 3 > dataStream.Length / 8)
			{
				throw new CommProtocolDriverException("L'en-tete du bloc depasse la longueur du message.", ERR_ID_INVALIDOPERATION);
			}

			BitStream header = new BitStream(3);
			header.WriteBytes(0, dataStream.ReadBytes(blocOffset, 3));
			// The UInt16 at header byte 1 gives the body size in bytes, which is converted to bits
			// here.
			int length = header.ReadUInt16(1) * 8;

			// For example, a block at offset 5 that declares 4 body bytes in a 10-byte stream
			// needs 12 bytes and is rejected.
			if (blocOffset + 3 + length / 8 > dataStream.Length / 8)
			{
				throw new CommProtocolDriverException("La longueur du bloc depasse la longueur du message.", ERR_ID_INVALIDOPERATION);
			}

            BitStream body = new BitStream(length / 8);
			body.WriteBytes(0, dataStream.ReadBytes(blocOffset + 3, length / 8));

			ManagedBloc managedBlocType = (ManagedBloc)header.ReadByte(0);
            if (managedBlocType != ManagedBloc.RemoteCounting
				&& managedBlocType != ManagedBloc.RemoteMeasure
				&& managedBlocType != ManagedBloc.RemoteSignaling)
            {
                throw new CommProtocolDriverException("Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.", ERR_ID_NOTSUPPORTEDBLOCTYPE);
            }
			
			BitStream meaning = new BitStream(body.ToArray());
			int informationLength = 0;
			switch (managedBlocType)
			{
				case ManagedBloc.RemoteCounting:
					informationLength = 32;
					break;
				case ManagedBloc.RemoteMeasure:
					informationLength = 16;
					break;
				case ManagedBloc.RemoteSignaling:
					informationLength = 1;
					break;
				default:
					throw new CommProtocolDriverException("Ce type de bloc n'est pas pris en charge par ce driver pour le decodage.", ERR_ID_NOTSUPPORTEDBLOCTYPE);
			}

			int bitOffset = 0;
			// The body is cut into consecutive items of the chosen width, so a 4-byte measure body
			// gives two 16-bit items numbered 1 and 2.
			while (offset < length)
			{
				BitStream informationBloc = new BitStream(meaning.ReadBits(offset, 1, informationLength));
				InformationMsg information = new InformationMsg();

				// Signaling numbers bits from the high end of each byte: offset 0 gives 8, offset
				// 7 gives 1, and offset 8 gives 16.
				if (managedBlocType == ManagedBloc.RemoteSignaling)
				{
					//如果是遥信，计算情报解析数据值情报索引:bitOffset(第几位) 需要重新计算
					bitOffset = ((offset / 8 + 1) * 8) - (offset % 8);
				}
				else
				{
					bitOffset++;
				}

				information = InitializeInformationMsg(informationBloc, managedBlocType, bitOffset);
				information.Date = date;
				bloc.InformationMessages.Add(information);
				offset += informationLength;
			}

			// This is the number of bytes consumed, header plus body, and Decode advances by it to
			// reach the next block.
			count = 3 + length / 8;
            bloc.Header = header.ToArray();
			bloc.Body = body.ToArray();
			bloc.Stream = (new BitStream(bloc.Header) + new BitStream(bloc.Body)).ToArray();
			return bloc;
		}

        private static InformationMsg InitializeInformationMsg(BitStream blocBody, ManagedBloc blocType, int infoIndex) {
			InformationMsg information = new InformationMsg();

			switch (blocType)
			{
				case ManagedBloc.RemoteCounting:
					information.Value = blocBody.ReadUInt32(0);
					information.InformationType = TransmissionTypeMsg.qualifierBlocCounting;
					break;
				case ManagedBloc.RemoteMeasure:
					information.Value = blocBody.ReadUInt16(0);
					information.InformationType = TransmissionTypeMsg.qualifierBlocMeasure;
					break;
				case ManagedBloc.RemoteSignaling:
					// The signaling value is the bit at position 7 of the item stream.
					information.Value = blocBody.ReadBits(7, 1);
					information.InformationType = TransmissionTypeMsg.qualifierBlocSignaling;
					break;
			}

			information.Type = DataType.TS;
			information.Number = infoIndex;

			return information;
		}
#endregion

#region Enum
		/// <summary>
		/// 所支持的数据块类型
		/// </summary>
		public enum ManagedBloc
		{
			/// <summary>
			/// These values are the character codes expected in header byte 0.
			/// </summary>
			Undef = 0,
			RemoteCounting = (int)'L',
			RemoteMeasure = (int)'M',
			RemoteSignaling = (int)'S'
		}
		#endregion
	}
}
