using System;
using System.Collections.Generic;

using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	/// <summary>
	/// Description of LacbusRtuUiTDrv.
	/// </summary>
	public class LacbusRtuUiTDrv : LacbusRtuDrv
	{
		private enum ManagedBlocT
		{
			Undef,
			ChainPLIndentify = 0x44,        // Bloc Identifiant PL de chaine
			HardwareParams = 0x4A,          // Bloc Paramètres hardware
			ConfigurationParams = 0x4B,     // Bloc Paramètres de configuration COMPO
			SpecificsSoftware = 0x4C,       // Bloc Paramètres du soft spécifiques (ex: GDO)
			WritingServicesReport = 0x4F    // Bloc Compte rendu d'écriture en FLASH de la tête
		}

		#region Private Types

		private LacbusPcMsg m_Message;
		private BitStream m_RawStream;
		private ulong m_PLSerialNumber;
		private UiConfigurationStationMsg m_UiconfStationMsg;

		private const int SUCCESS = 0;
		private const int NOTSUPPORTEDBLOCTYPE = 10;
		private const int UNEXPECTEDBLOCTYPE = 20;
		private const int CHAINUIDESCLOCBUILDERROR = 30;
		private const int GENERALBLOCBUILDERROR = 40;
		private const int HARDWAREPARAMSBLOCBUILDERROR = 50;
		private const int PLIDENTITYBLOCBUILDERROR = 60;
		private const int INFOPARAMETERSBLOCBUILDERROR = 70;
		private const int NOTSUPPORTEDFUNCTIONALACTION = 90;
		private const int MINMAXPRECISION = 2;

		#endregion

		/// <summary>
		/// Init LacbusRtuUiTDrv instance
		/// </summary>
		public LacbusRtuUiTDrv() : base() {
		}

		/// <summary>
		/// Encode un message LacbusPcMsg pour un UiMsg de tête
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public override bool Encode(LacbusPcMsg msg, out int errCode) {
			errCode = SUCCESS;

			throw new NotSupportedException("Encoding is not supported by this driver");
		}

		/// <summary>
		/// Decode un message LacbusPcMsg pour un UiMSg issu d'une tête
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public override bool Decode(LacbusPcMsg msg, out int errCode) {
			errCode = SUCCESS;

			HeaderDecode(msg, out errCode);

			m_Message = msg;
			/* Lecture du flux */
			m_RawStream = new BitStream(m_Message.UiMsg.Body);

			// One timestamp is taken for the whole message, so every bloc gets the same date.
			DateTime dateTime = DateTime.Now;

			try {
				int cursor = 0;
				while (cursor < msg.UiMsg.Body.Length - 1) {
					// Decode stops at the first bloc it rejects, unknown types included.
					// FullDecode keeps going and relies on the cursor always moving forward.
					if (!SplitBloc(msg.UiMsg, false, dateTime, ref cursor))
						break;
				}
				return true;
			} catch (CommProtocolDriverException e) {
				errCode = e.ErrorCode;
				return false;
			}
		}

		/// <summary>
		/// Full decode
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="date"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public bool FullDecode(LacbusPcMsg msg, DateTime date, out int errCode) {
			errCode = SUCCESS;

			m_Message = msg;
			// Lecture du flux
			m_RawStream = new BitStream(m_Message.UiMsg.Body);

			HeaderDecode(msg, out errCode);

			try {
				int cursor = 0;
				while (cursor < msg.UiMsg.Body.Length - 1) {
					SplitBloc(msg.UiMsg, true, date, ref cursor);
				}
				return true;
			} catch (CommProtocolDriverException e) {
				errCode = e.ErrorCode;
				return false;
			}
		}

		/// <summary>
		/// Separe les bloc d'extends du flux en méssage
		/// </summary>
		/// <param name="fulldecode"></param>
		private bool SplitBloc(UiMsg msg, bool fulldecode, DateTime date, ref int cursor) {
			// Extraction et identification des blocs
			if (cursor + 3 >= m_RawStream.Length / 8) {
				string strData = String.Format("Management of stuffing bits: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, cursor, 3);
				LogHandler.Write(SubLogID.Generic, LogID.LLIDPcAutom_Info_Generic, strData, LogComponent.DebugFile);
				cursor++;
				return false;// pas normal di de faire 100% de cas d'erreur.
			}

			BitStream blocHeaderStream = new BitStream(3);
			blocHeaderStream.WriteBytes(0, m_RawStream.ReadBytes(cursor, 3));
			int blocLenght = blocHeaderStream.ReadUInt16(1);
			if (cursor + 3 + blocLenght > m_RawStream.Length / 8) {
				string strData = String.Format("Block length exceeds message: total length {0}, cursor position {1}, requested length {2}", m_RawStream.Length, cursor, blocLenght);
				LogHandler.Write(SubLogID.Generic, LogID.LLIDPcAutom_Info_Generic, strData, LogComponent.DebugFile);
				cursor = msg.Body.Length;
				return false;
			}
			BitStream blocBodyStream = new BitStream(blocLenght);
			blocBodyStream.WriteBytes(0, m_RawStream.ReadBytes(cursor + 3, blocLenght));
			ManagedBlocT blocType = (ManagedBlocT)blocHeaderStream.ReadByte(0);

			int tempCpt = 0;
			bool success = true;

			switch (blocType) {
				case ManagedBlocT.ChainPLIndentify:
					if (blocLenght < tempCpt + 4 + 5) {
						break;
					}
					int concentratorAddress = blocBodyStream.ReadUInt16(tempCpt);
					int plAddress = blocBodyStream.ReadUInt16(tempCpt + 2);
					byte[] serialNumber = blocBodyStream.ReadBytes(tempCpt + 4, 5);
					BitStream tempBitStream = new BitStream(8);
					tempBitStream.WriteBytes(3, serialNumber);
					m_PLSerialNumber = tempBitStream.ReadUInt64(0);
					tempCpt += 4 + 5;
					msg.SerialNumber = m_PLSerialNumber;
					msg.PLAddress = String.Format("{0}/{1}/{2}", msg.StationSiteNumber, concentratorAddress, plAddress);
					break;
				case ManagedBlocT.HardwareParams:

					int i1 = blocLenght;
					var h1 = new BlocHardwareParamsMsg();

					// Hardware parameters are a list of code, size and value. The loop stops on
					// the remaining byte count or when a value would overrun the bloc. Code 0
					// needs 1 byte; any other code needs 2.
					while (i1 > 0 && tempCpt + 2 <= blocLenght) {
						int code = blocBodyStream.ReadByte(tempCpt);

						int size = blocBodyStream.ReadByte(0x01 + tempCpt);
						tempCpt += 2;
						i1 -= 2 + size;

						int needed = code == 0x00 ? 1 : 2;
						if (tempCpt + Math.Max(size, needed) > blocLenght) {
							break;
						}

						if (code == 0x00) {
							int batteryType = blocBodyStream.ReadByte(tempCpt);

							h1.BatteryType = batteryType;
						} else if (code != 255 && code != 0) {
							int version = blocBodyStream.ReadByte(tempCpt);
							int revision = blocBodyStream.ReadByte(tempCpt + 1);

							h1.Version = version;
							h1.Revision = revision;
						} else if (code == 255) {
							// Code 255 holds a 16-bit device type read at a bit offset, hence the
							// multiply by 8.
							int deviceCode = (int)blocBodyStream.ReadBits(tempCpt * 8, 16);

							h1.DeviceType = (DeviceType)deviceCode;
						}

						tempCpt += size;
					}

					m_Message.UiMsg.Version = h1.Version;
					m_Message.UiMsg.Revision = h1.Revision;
					m_Message.UiMsg.Blocs.Add(h1);
					success = true;
					break;
				case ManagedBlocT.WritingServicesReport:
					{
						// A report needs at least 5 bytes; the service and result codes sit at
						// bytes 3 and 4.
						if (blocBodyStream.Length <= 8 || blocLenght < tempCpt + 5) {
							// un rapport vide
							break;
						}

						byte service = blocBodyStream.ReadByte(tempCpt + 3);
						byte report = blocBodyStream.ReadByte(tempCpt + 4);

						m_Message.UiMsg.Service = service;
						m_Message.UiMsg.Report = report;

						break;
					}
				case ManagedBlocT.ConfigurationParams:
					// Non traité pour l'instant
					break;
				case ManagedBlocT.SpecificsSoftware:
					// Non traité pour l'instant
					break;
				default:
					// Type de bloc non géré
					success = false;
					break;
			}
			cursor += 3 + blocLenght;
			return success;
		}

		private int GetDataSize(BitStream body, int offSet, int datasize) {
			// Clamps datasize so offset + size does not go past the body end; body.Length is in
			// bits. For example, a 10-byte body, offset 8 and datasize 4 give 2.
			int overSize = offSet + datasize - body.Length / 8;
			int size = datasize;

			if (overSize > 0) {
				size = datasize - overSize;
			}
			return size;
		}

		/// <summary>
		/// Décode un champ Lacbus
		/// </summary>
		/// <param name="OriginalData"></param>
		/// <param name="offset"></param>
		/// <param name="dataSize"></param>
		/// <param name="Separator"></param>
		/// <returns></returns>
		private string DecodeDataWithSeparator(string OriginalData, ref int offset, int dataSize, char Separator) {
			// Recherche du séparateur dans la chaine à lire
			int sepOffset = OriginalData.IndexOf(Separator);
			string Data;

			// With no separator the whole string is kept and the offset moves on by dataSize + 1.
			// Otherwise dataSize - sepOffset characters are removed starting at the separator, and
			// the offset moves just past the separator.
			if (sepOffset == -1) {
				// Si la taille de la donnée est égale au nombre de caractère restant, alors pas de séparateur
				Data = OriginalData;
				offset += dataSize + 1;
			} else {
				Data = OriginalData.Remove(sepOffset, dataSize - sepOffset);
				offset += sepOffset + 1;
			}
			return Data;
		}
	}
}
