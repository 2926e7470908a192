using System;

using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	/// <summary>
	/// Description of LacbusRtuUiGDrv.
	/// </summary>
	class LacbusRtuUiGDrv : LacbusRtuDrv
	{
		private enum ManagedBlocG
		{
			Undef,
			ChainPLIndentify = 0x44,        // Bloc Identifiant PL de chaine
			S4SerialNumber = 0x4E,          // Bloc Numero de serie compteur ...
			None = Undef
		}

		#region Private Types

		private LacbusPcMsg m_Message;
		private BitStream m_RawStream;
		private int m_Cursor;
		private ulong m_PLSerialNumber;

		private const int SUCCESS = 0;
		private const int ERR_ID_NOTSUPPORTEDBLOCTYPE = 10;
		private const int ERR_ID_UNEXPECTEDDINFOTYPE = 15;
		private const int ERR_ID_FUNCTIONALACTIONBLOCBUILD = 30;
		private const int ERR_ID_CONSIGNETELEGESTIONBLOCBUILD = 40;
		private const int ERR_ID_WEEKLYPERIODBLOCBUILD = 50;
		private const int ERR_ID_COMMTIMEOUTBLOCBUILD = 55;
		private const int ERR_ID_NOTSUPPORTEDFUNCTIONALACTION = 60;

		#endregion

		/// <summary>
		/// Init LacbusRtuUiGDrv instance
		/// </summary>
		public LacbusRtuUiGDrv() : base() {
		}

		/// <summary>
		/// Encode un message LacbusPcMsg pour un UiMsg de compteur
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public override bool Encode(LacbusPcMsg msg, out int errCode) {
			errCode = SUCCESS;

			throw new NotSupportedException("Encoding is not supported by this driver");
		}

		/// <summary>
		/// Decode un message LacbusPcMsg pour un UiMSg issu d'un compteur
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public override bool Decode(LacbusPcMsg msg, out int errCode) {
			errCode = SUCCESS;

			HeaderDecode(msg, out errCode);
			m_Message = msg;
			// Lecture du flux
			m_RawStream = new BitStream(m_Message.UiMsg.Body);
			try {
				m_Cursor = 0;
				// The cursor is a byte offset. The loop stops one byte early so a trailing
				// stuffing byte is not read as a bloc.
				while (m_Cursor < msg.UiMsg.Body.Length - 1) {
					// SplitBloc moves m_Cursor forward on every path, so this loop ends even when
					// a bloc is rejected.
					SplitBloc(msg.UiMsg);
				}
			} catch (CommProtocolDriverException e) {
				errCode = e.ErrorCode;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Separe les bloc d'extends du flux en méssage
		/// </summary>
		/// <param name="msg"></param>
		private bool SplitBloc(UiMsg msg) {
			// Extraction et identification des blocs
			if (m_Cursor + 3 >= m_RawStream.Length / 8) {
				string strData = String.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, m_Cursor, 3);
				LogHandler.Write(SubLogID.Generic, LogID.LLIDPcAutom_Info_Generic, strData, LogComponent.DebugFile);
				++m_Cursor;
				return false;// pas normal di de faire 100% de cas d'erreur.
			}

			BitStream blocHeaderStream = new BitStream(3);
			blocHeaderStream.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor, 3));
			int blocLenght = blocHeaderStream.ReadUInt16(0x01);
			if (m_Cursor + 3 + blocLenght > m_RawStream.Length / 8) {
				string strData = String.Format("Block length exceeds message: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, m_Cursor, blocLenght);
				LogHandler.Write(SubLogID.Generic, LogID.LLIDPcAutom_Info_Generic, strData, LogComponent.DebugFile);
				// A bloc that overruns the body ends the scan by moving the cursor past the end,
				// not by throwing.
				m_Cursor = msg.Body.Length;
				return false;
			}
			BitStream blocBodyStream = new BitStream(blocLenght);
			blocBodyStream.WriteBytes(0, m_RawStream.ReadBytes(m_Cursor + 3, blocLenght));
			ManagedBlocG blocType = (ManagedBlocG)blocHeaderStream.ReadByte(0);

			int tempCpt = 0;
			bool success = true;

			switch (blocType) {
				case ManagedBlocG.ChainPLIndentify:
					if (blocLenght < tempCpt + 4 + 5) {
						break;
					}
					int concentratorAddress = blocBodyStream.ReadUInt16(tempCpt);
					int plAddress = blocBodyStream.ReadUInt16(tempCpt + 2);
					byte[] serialNumber = blocBodyStream.ReadBytes(tempCpt + 4, 5);
					// The 5-byte serial number is placed in the low bytes of an 8-byte buffer
					// (offset 3) so it reads as a 64-bit value.
					BitStream tempBitStream = new BitStream(8);
					tempBitStream.WriteBytes(3, serialNumber);
					m_PLSerialNumber = tempBitStream.ReadUInt64(0);
					tempCpt += 4 + 5;
					msg.SerialNumber = m_PLSerialNumber;
					msg.PLAddress = String.Format("{0}/{1}/{2}", msg.StationSiteNumber, concentratorAddress, plAddress);
					break;
				case ManagedBlocG.S4SerialNumber:

					// Numéro de série sur 4 octets juste en poids fort
					// On décale vers la droite pour avoir un nombre compatible Int64
					byte[] serial4Bytes = new byte[8];
					var tmp = blocBodyStream.ReadBytes(tempCpt, blocLenght);
					// Right-aligns the serial bytes in an 8-byte buffer so they read as a 64-bit
					// value. Bytes that would fall before the buffer start are dropped.
					for (int i = tmp.Length - 1; i >= 0 && i + 8 - blocLenght >= 0; i--) {
						serial4Bytes[i + 8 - blocLenght] = tmp[i];
					}

					BitStream tempBitStream2 = new BitStream(8);
					tempBitStream2.WriteBytes(0, serial4Bytes);
					ulong serialRadio = tempBitStream2.ReadUInt64(0);
					tempCpt += blocLenght;
					msg.SerialNumber = serialRadio;
					break;
				default:
					// Type de bloc non géré
					success = false;
					break;
			}
			// Unknown bloc types are skipped by their declared length; the false result is ignored
			// by Decode.
			m_Cursor += 3 + blocLenght;
			return success;
		}
	}
}
