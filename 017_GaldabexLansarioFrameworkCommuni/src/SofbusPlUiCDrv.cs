/*
 * Builds outgoing command UIs of type 0x43 carrying remote command, remote setting and
 * counter-reset blocks; decoding is refused. Callers create the UI and its blocks with
 * CreateConsigneUi and CreateConsigneBloc, fill in the informations, and can size each one with
 * GetSendDataSize. Encode turns each block into a body written by one of the three Encode...Bloc
 * helpers plus a header from CommProtocol.EncodeBlocHeaderSofbusPL. It then joins all blocks and
 * prefixes an 8-byte UI header whose first field is the total length in two-byte units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public class SofbusPlUiCDrv : SofbusPlDrv, ISendDataDriver
	{
		/// <summary>
		/// Block type codes written into each block header; CreateConsigneBloc maps
		/// TransmissionTypeMsg values onto them.
		/// </summary>
		public enum ManagedBloc {
			Undef = 0x00,
			RemoteCommand = 0x61,
			RemoteSetting = 0x62,
			RemoteCountingIndexResetting = 0x63
		}
		private const Int32 ERR_ID_INVALIDOPERATION = 10;
		private const Int32 ERR_ID_NOTSUPPORTEDBLOCTYPE = 10;
		private const Int32 ERR_ID_UNEXPECTEDBLOCTYPE = 20;
		private const Int32 ERR_ID_REMOTECOMMANDBLOCBUILD = 30;
		private const Int32 ERR_ID_REMOTESETTINGBLOCBUILD = 40;
		private const Int32 ERR_ID_REMOTECOUNTINGINDEXRESETTINGBLOCBUILD = 50;

		public SofbusPlUiCDrv()
		{ }

		public override Boolean Encode(LacbusPcMsg msg, out Int32 errCode)
		{
			errCode = 0;

			// The 8-byte UI header holds the total length in bytes 0-1, written last, the station
			// site number in bytes 2-3, the UI type in byte 4, and zeros in bytes 5-7.
			BitStream mux_uiHdStream = new BitStream(8);
			mux_uiHdStream.WriteUInt16(2, (UInt16)msg.UiMsg.StationSiteNumber);
			mux_uiHdStream.WriteByte(4, (Byte)msg.UiMsg.UiType);
			mux_uiHdStream.WriteByte(5, 0x00);
			mux_uiHdStream.WriteUInt16(6, 0x00);

			List<BitStream> mux_bodyStreams = new List<BitStream>();
			foreach (BlocDataMsg blocMsg in msg.UiMsg.Blocs)
			{
				BitStream header = null;
				BitStream body = null;
				// Exact type comparison: only BlocConsigneMsg itself is encoded, not a subclass of
				// it.
				if (blocMsg.GetType() == typeof(BlocConsigneMsg))
				{
					BlocConsigneMsg currentBlocMsg = blocMsg as BlocConsigneMsg;
					// A BlocType outside the three managed codes leaves header and body null, so
					// that block gets empty arrays and adds nothing to the UI body.
					switch (currentBlocMsg.BlocType)
					{
						case (Byte)ManagedBloc.RemoteCommand:
							body = EncodeRemoteCommandBloc(currentBlocMsg);
							header = CommProtocol.EncodeBlocHeaderSofbusPL(body, (Byte)ManagedBloc.RemoteCommand, ERR_ID_REMOTECOMMANDBLOCBUILD);
							break;
						case (Byte)ManagedBloc.RemoteCountingIndexResetting:
							body = EncodeRemoteCountingIndexResettingBloc(currentBlocMsg);
							header = CommProtocol.EncodeBlocHeaderSofbusPL(body, (Byte)ManagedBloc.RemoteCountingIndexResetting, ERR_ID_REMOTECOUNTINGINDEXRESETTINGBLOCBUILD);
							break;
						case (Byte)ManagedBloc.RemoteSetting:
							body = EncodeRemoteSettingBloc(currentBlocMsg);
							header = CommProtocol.EncodeBlocHeaderSofbusPL(body, (Byte)ManagedBloc.RemoteSetting, ERR_ID_REMOTESETTINGBLOCBUILD);
							break;
					}
				}
				else
				{
					// Encode stops at the first block that is not a consigne block. Blocks before
					// it already have Header, Body and Stream set, while msg.UiMsg keeps its
					// previous header and body.
					errCode = ERR_ID_NOTSUPPORTEDBLOCTYPE;
					return false;
				}
				blocMsg.Header = header != null ? header.ToArray() : new Byte[0];
				blocMsg.Body = body != null ? body.ToArray() : new Byte[0];
				blocMsg.Stream = (new BitStream(blocMsg.Header) + new BitStream(blocMsg.Body)).ToArray();
				mux_bodyStreams.Add(new BitStream(blocMsg.Header));
				mux_bodyStreams.Add(new BitStream(blocMsg.Body));
			}

			BitStream uiBodyStream = new BitStream();
			// Joins the header and body of every block in list order.
			mux_bodyStreams.ForEach((bloc) => uiBodyStream += bloc);


			// The length includes the 64-bit UI header, is taken in bytes, then rounded up to
			// two-byte units; an 11-byte body gives 19 bytes and lgb 10.
			Int32 lg = ((uiBodyStream.Length + (64 /*Entete*/)) / 8);
			UInt16 lgb = 0;
			if ((lg % 2) > 0)
				lgb = (UInt16)((lg / 2) + 1);
			else
				lgb = (UInt16)(lg / 2);

			// Written only now because it depends on the full body length.
			mux_uiHdStream.WriteUInt16(0, lgb);

			
			msg.UiMsg.Header = mux_uiHdStream.ToArray();
			msg.UiMsg.Body = uiBodyStream.ToArray();
			msg.UiMsg.Stream = (mux_uiHdStream + uiBodyStream).ToArray();
			
			return true;
		}

		public override Boolean Decode(LacbusPcMsg msg, out Int32 errCode)
		{
			// Encode-only driver: decoding always fails.
			errCode = ERR_ID_NOTSUPPORTEDBLOCTYPE;
			return false;
		}

		#region *** Membres de ISendDataDriver ***
		/// <summary>
		/// Bytes one information takes in each consigne block of a 0x43 UI, matching the encoders.
		/// A command takes 3: a 2-byte number and a flag byte. A setting adds a 2-byte value for 5,
		/// and a counter reset has a number plus a 4-byte value for 6. Anything else gives 0.
		/// </summary>
		public Int64 GetSendDataSize(UiMsg ui, BlocConsigneMsg bloc, InformationMsg info)
		{
			Int64 result = 0;
			if (ui.UiType == 0x43)
			{
				if (bloc.BlocType == (UInt16)ManagedBloc.RemoteCommand)
				{
					result = 3;
				}
				else if (bloc.BlocType == (UInt16)ManagedBloc.RemoteSetting)
				{
					result = 5;
				}
				else if (bloc.BlocType == (UInt16)ManagedBloc.RemoteCountingIndexResetting)
				{
					result = 6;
				}
			}
			return result;
		}
		public Int64 GetSendDataSize(UiMsg ui, BlocWPMsg bloc, WPMsg wpmsg)
		{
			// No size is computed for BlocWPMsg blocks.
			return 0;
		}
		#endregion

		public UiMsg CreateConsigneUi()
		{
			// UiType 0x43 is the value GetSendDataSize checks for.
			return new UiMsg() { ProtocoleType = SubProtocol.CommunicationSofbus_PL, UiType = 0x43 };
		}
		public BlocConsigneMsg CreateConsigneBloc(TransmissionTypeMsg informationType)
		{
			if (informationType == TransmissionTypeMsg.RemoteCommandIndex)
			{
				BlocConsigneMsg newBlocMsg = new BlocConsigneMsg();
				newBlocMsg.BlocType = (UInt16)ManagedBloc.RemoteCommand;
				return newBlocMsg;
			}
			else if (informationType == TransmissionTypeMsg.ModifyParameter)
			{
				BlocConsigneMsg newBlocMsg = new BlocConsigneMsg();
				newBlocMsg.BlocType = (UInt16)ManagedBloc.RemoteSetting;
				return newBlocMsg;
			}
			else if (informationType == TransmissionTypeMsg.RemoteIndexResetting)
			{
				BlocConsigneMsg newBlocMsg = new BlocConsigneMsg();
				newBlocMsg.BlocType = (UInt16)ManagedBloc.RemoteCountingIndexResetting;
				return newBlocMsg;
			}
			// Any other information type gets no block.
			return null;
		}
		public BlocWPMsg CreateExploitParamBloc()
		{
			return null;
		}

		/// <summary>
		/// Encode le body du bloc de controle telecommande vers le calculateur
		/// </summary>
		private static BitStream EncodeRemoteCommandBloc(BlocConsigneMsg bloc)
		{
			// Each information takes 3 bytes: a 16-bit number, then a byte whose bit at offset 6
			// holds Forced and bit at offset 7 holds Value; its other bits are not written.
			// Positions stay byte-aligned between informations, so currentPosition / 8 is exact.
			return CommProtocol.EncodeBlocBody(ERR_ID_REMOTECOMMANDBLOCBUILD, (Byte)ManagedBloc.RemoteCommand, (x) =>
			{
				Int32 currentPosition = 0;
				foreach (InformationMsg info in bloc.Informations)
				{
					x.WriteUInt16(currentPosition / 8, (UInt16)info.Number);
					currentPosition += 16;
					x.WriteBits(currentPosition + 6, Convert.ToByte(info.Forced), 1);
					currentPosition += 7;
					x.WriteBits(currentPosition, Convert.ToByte(info.Value), 1);
					currentPosition += 1;
				}
			});
		}
		/// <summary>
		/// Each information takes 5 bytes: a 16-bit number, a flag byte with Forced at bit offset
		/// 7, then Value converted to Int32 and cast to 16 bits.
		/// </summary>
		private static BitStream EncodeRemoteSettingBloc(BlocConsigneMsg bloc)
		{
			return CommProtocol.EncodeBlocBody(ERR_ID_REMOTESETTINGBLOCBUILD, (Byte)ManagedBloc.RemoteSetting, (x) =>
			{
				Int32 currentPosition = 0;
				foreach (InformationMsg info in bloc.Informations)
				{
					x.WriteUInt16(currentPosition / 8, (UInt16)info.Number);
					currentPosition += 16;
					if (info.Forced)
						x.WriteBits(currentPosition + 7, 1, 1);
					else
						x.WriteBits(currentPosition + 7, 0, 1);
					currentPosition += 8;
					x.WriteUInt16(currentPosition / 8, (UInt16)Convert.ToInt32(info.Value));
					currentPosition += 16;
				}
			});
		}
		/// <summary>
		/// Each information takes 6 bytes: a 16-bit number followed by Value converted to Int32 and
		/// written as 32 bits.
		/// </summary>
		private static BitStream EncodeRemoteCountingIndexResettingBloc(BlocConsigneMsg bloc)
		{
			return CommProtocol.EncodeBlocBody(ERR_ID_REMOTECOUNTINGINDEXRESETTINGBLOCBUILD, (Byte)ManagedBloc.RemoteCountingIndexResetting, (x) =>
			{
				Int32 currentPosition = 0;
				foreach (InformationMsg info in bloc.Informations)
				{
					x.WriteUInt16(currentPosition / 8, (UInt16)info.Number);
					currentPosition += 16;
					x.WriteUInt32(currentPosition / 8, (UInt32)Convert.ToInt32(info.Value));
					currentPosition += 32;
				}
			});
		}
	}
}
