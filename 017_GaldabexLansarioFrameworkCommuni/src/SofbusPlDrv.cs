/*
 * Abstract base for IDriver drivers: subclasses supply Encode and Decode, and HeaderDecode fills
 * the station site number and UI type of msg.UiMsg from the message header. ManagedUIType lists UI
 * type codes with fixed numeric values, Undef being 0.
 */
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	public abstract class SofbusPlDrv : IDriver
	{
		#region enums===========================================================
		// enums
		//===========================================================
		public enum ManagedUIType
		{
			Undef = 0,
			Balances = 0x42,
			Setting = 0x43,
			Histories = 0x48,
			InstantaneousStates = 0x49
		}

		#endregion enums
		#region Constructors
		protected SofbusPlDrv()
		{
		}
		#endregion Constructors


		#region Methods
		//===========================================================
		// Encode
		//===========================================================
		public abstract bool Encode(LacbusPcMsg msg, out int errCode);

		//===========================================================
		// Decode
		//===========================================================
		public abstract bool Decode(LacbusPcMsg msg, out int errCode);

		//===========================================================
		// HeaderDecode
		//===========================================================
		public void HeaderDecode(LacbusPcMsg msg, out int errCode)
		{
			// The header is read at offsets 0, 2 and 4: a 16-bit padding value that is read and
			// discarded, the 16-bit station site number, then the one-byte UI type. errCode is
			// always 0 on return.
			errCode = 0;


			// On prend la valeur du champ Header du message
			var bitStreamHeader = new BitStream(((DataMsg)msg.UiMsg).Header);

			// Padding 16bits
			bitStreamHeader.ReadUInt16(0);

			// Num Station
			msg.UiMsg.StationSiteNumber = bitStreamHeader.ReadUInt16(2);

			// Message
			//------------------------------
			// Type
			msg.UiMsg.UiType = bitStreamHeader.ReadByte(4);
		}
		#endregion
	}
}
