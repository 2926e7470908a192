/*
 * Encodes outgoing UI messages for the fuse device, decodes its functional-action blocs, and
 * provides factories and size estimates for the objects it encodes. Encode picks a body encoder
 * for each bloc by exact runtime type, wraps the body in a bloc header from CommProtocol, then
 * joins all blocs into the UI body. It pads the body to an even byte count and prepends an 8-byte
 * UI header that starts with the total length in 16-bit words. A CommProtocolDriverException
 * thrown during encoding is turned into errCode and a false return. Decode reads the same header
 * layout and walks type/length-prefixed blocs. The Create methods set the UiType and BlocType
 * values that GetSendDataSize checks.
 */
using System;
using System.Globalization;
using System.Linq;

using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Framework.CommunicationProtocol
{
	/// <summary>
	/// Description of LacbusRtuUiFDrv.
	/// </summary>
	public class LacbusRtuUiFDrv : LacbusRtuDrv, ISendDataDriver
	{
		/// <summary>
		/// Codes reported through errCode; SUCCESS stays set when encoding completes.
		/// </summary>
		private const int SUCCESS = 0;
		private const int ERR_ID_NOTSUPPORTEDBLOCTYPE = 10;
		private const int ERR_ID_UNEXPECTEDDINFOTYPE = 15;
		private const int ERR_ID_FUNCTIONALACTIONBLOCBUILD = 30;
		private const int ERR_ID_CONSIGNETELEGESTIONBLOCBUILD = 40;
		private const int ERR_ID_WEEKLYPERIODBLOCBUILD = 50;
		private const int ERR_ID_COMMTIMEOUTBLOCBUILD = 55;
		private const int ERR_ID_NOTSUPPORTEDFUNCTIONALACTION = 60;
		private const int ERR_ID_ANNUALPERIODBLOCBUILD = 65;

		/// <summary>
		/// Bloc type bytes written into bloc headers and matched when decoding; None is an alias of
		/// Undef (0).
		/// </summary>
		private enum ManagedBlocF
		{
			Undef,
			FunctionalAction = 65,
			ConsigneTelegestion = 102,
			WeeklyPeriod = 112,
			AnnualPeriod = 117,
			None = Undef
		}

		/// <summary>
		/// Init LacbusRtuUiFDrv instance
		/// </summary>
		public LacbusRtuUiFDrv() : base() {
		}

		/// <summary>
		/// Encode un message LacbusPcMsg pour un UiMsg de fusible
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public override bool Encode(LacbusPcMsg msg, out int errCode) {
			BitStream blocBodyStream, blocHeaderStream;
			blocBodyStream = null;
			blocHeaderStream = null;
			errCode = SUCCESS;

			try {
				// Comparing exact types means a subclass of these bloc types takes the unsupported
				// branch and aborts with code 10; blocs already processed keep their new Header,
				// Body and Stream.
				foreach (var bloc in msg.UiMsg.Blocs) {
					if (bloc.GetType() == typeof(BlocWPMsg)) {
						blocBodyStream = EncodeWPMsgBody(bloc as BlocWPMsg);
						blocHeaderStream = CommProtocol.EncodeBlocHeader(blocBodyStream, (int)ManagedBlocF.WeeklyPeriod, ERR_ID_WEEKLYPERIODBLOCBUILD);
					} else if (bloc.GetType() == typeof(BlocConsigneMsg)) {
						blocBodyStream = EncodeConsigneMsgBody(bloc as BlocConsigneMsg);
						// Uses the bloc's own BlocType, so blocs from CreateConsigneBloc (102) and
						// CreateAcquitBloc (0x5A) share one body encoder but keep their own type
						// byte.
						blocHeaderStream = CommProtocol.EncodeBlocHeader(blocBodyStream, (byte)bloc.BlocType, ERR_ID_CONSIGNETELEGESTIONBLOCBUILD); // 0x66 consigne, 0x5A acquit
					} else if (bloc.GetType() == typeof(BlocFunctionalActionMsg)) {
						var blocfunct = bloc as BlocFunctionalActionMsg;

						blocBodyStream = EncodeFunctionalActionBody(blocfunct);

						// Both flags give the same header. If neither flag is set, this step is
						// skipped and blocHeaderStream keeps whatever it held before, since it is
						// declared outside the loop.
						if (blocfunct.Configuration) {
							blocHeaderStream = CommProtocol.EncodeBlocHeader(blocBodyStream, (int)ManagedBlocF.FunctionalAction, ERR_ID_FUNCTIONALACTIONBLOCBUILD);
						} else if (blocfunct.Exploitation) {
							blocHeaderStream = CommProtocol.EncodeBlocHeader(blocBodyStream, (int)ManagedBlocF.FunctionalAction, ERR_ID_FUNCTIONALACTIONBLOCBUILD);
						}
					} else if (bloc.GetType() == typeof(BlocAPMsg)) {
						blocBodyStream = EncodeAPMsgBody(bloc as BlocAPMsg);
						blocHeaderStream = CommProtocol.EncodeBlocHeader(blocBodyStream, (int)ManagedBlocF.AnnualPeriod, ERR_ID_ANNUALPERIODBLOCBUILD);
					} else {
						errCode = ERR_ID_NOTSUPPORTEDBLOCTYPE;
						return false;
					}

					// A null header becomes an empty array, so the concatenation below still
					// works.
					bloc.Header = blocHeaderStream != null ? blocHeaderStream.ToArray() : new byte[0];

					bloc.Body = blocBodyStream.ToArray();
					bloc.Stream = (new BitStream(bloc.Header) + new BitStream(bloc.Body)).ToArray();
				}

				var uiBody = new BitStream();
				// Bloc streams are joined in list order, after every bloc has been encoded.
				msg.UiMsg.Blocs.ToList().ForEach(bloc => { uiBody += new BitStream(bloc.Stream); });

                // bits de bourrage
                msg.UiMsg.Body = uiBody.ToArray();
                // The UI length is counted in 16-bit words, so an odd body gets one 0x00 byte at
                // index Length; for example, a 7-byte body becomes 8 bytes, which is 4 words.
                if (msg.UiMsg.Body.Length % 2 != 0)
                {
                    uiBody.WriteByte(msg.UiMsg.Body.Length, 0x00);
                    msg.UiMsg.Body = uiBody.ToArray();
                }

                // For example, an 8-byte body gives 4 words plus 4 header words, so the length is
                // 8.
                int lenInWords = msg.UiMsg.Body.Length / 2;
                lenInWords += 4; /* +longueur fixe de l'entete UI */

                /* stockage de l'entete (8 octets) */
                var headerStream = new BitStream(4 + 4);

                // Header layout: bytes 0-1 hold the length, 2-3 the station, 4 the UI type, 5 a
                // zero byte, and 6-7 two zero application-length bytes.
                headerStream.WriteUInt16(0, (ushort)(lenInWords)); // Longueur de l'UI (entete + corps) en nombres de mots (2 octets)
                headerStream.WriteUInt16(0 + 2, (ushort)msg.UiMsg.StationSiteNumber); // Numero de station.
                // The UI type byte is always 0x46 here, whatever msg.UiMsg.UiType holds.
                headerStream.WriteByte(0 + 2 + 2, 0x46); // Type de l'UI
                headerStream.WriteByte(0 + 2 + 2 + 1, 0); // position gestion terrain interne
                headerStream.WriteByte(0 + 2 + 2 + 1 + 1, 0);       // longueur application (1er octet)
                headerStream.WriteByte(0 + 2 + 2 + 1 + 1 + 1, 0);   // longueur application (2e octet)

                /* complement d'entete */
                msg.UiMsg.Header = headerStream.ToArray();
                msg.UiMsg.Stream = (new BitStream(msg.UiMsg.Header) + new BitStream(msg.UiMsg.Body)).ToArray();
            }
            catch (CommProtocolDriverException e) {
                // The exception's code replaces SUCCESS; fields already written to msg are left as
                // they are.
                errCode = e.ErrorCode;
                return false;
            }

			return true;
		}

		private static BitStream EncodeWPMsgBody(BlocWPMsg bloc) {
			// Each period writes a 2-byte period number, then 4 bytes per slice. For example, one
			// period with two slices takes 2 + 8 = 10 bytes; offsets are byte positions.
			return CommProtocol.EncodeBlocBody(ERR_ID_WEEKLYPERIODBLOCBUILD, (int)ManagedBlocF.WeeklyPeriod, (x) => {
				var cptLenght = 0;
				foreach (var elt in bloc.WPMsgTable) {
					x.WriteUInt16(cptLenght, (ushort)elt.PeriodeNumber); cptLenght += 2;
					foreach (var slice in elt.SliceTable) {
						x.WriteBytes(cptLenght, new byte[] {
					                     (byte)slice.StartTime.Hours,
					                     (byte)slice.StartTime.Minutes,
					                     (byte)slice.StopTime.Hours,
					                     (byte)slice.StopTime.Minutes
					                 });
						cptLenght += 4;
					}
				}

			});
		}

		private static BitStream EncodeAPMsgBody(BlocAPMsg bloc) {
			// The body is fixed at 10 bytes: a number word followed by eight start/stop date-time
			// bytes.
			return CommProtocol.EncodeBlocBody(ERR_ID_ANNUALPERIODBLOCBUILD, (int)ManagedBlocF.AnnualPeriod, (x) => {
				int cptLenght = 0;
				x.WriteUInt16(cptLenght, (ushort)bloc.Number);
				cptLenght += +2;
				x.WriteBytes(cptLenght, new byte[] {
			                     bloc.StartDay,
			                     bloc.StartMonth,
			                     bloc.StartHour,
			                     bloc.StartMinute,
			                     bloc.StopDay,
			                     bloc.StopMonth,
			                     bloc.StopHour,
			                     bloc.StopMinute
			                 });
			});
		}

		private static BitStream EncodeConsigneMsgBody(BlocConsigneMsg bloc) {
			// Bit-packed per information: 12 bits of number, 1 type bit (always 0), 2 data-type
			// bits and 1 direction bit, making 16 bits. Then come the value and one state byte.
			// Because each part is a whole number of bytes, the byte writes using /8 stay aligned.
			// A Float info takes 16 + 32 + 8 = 56 bits, or 7 bytes.
			return CommProtocol.EncodeBlocBody(ERR_ID_CONSIGNETELEGESTIONBLOCBUILD, (int)ManagedBlocF.ConsigneTelegestion, (x) => {
				var cursor = 0;
				foreach (var info in bloc.Informations) {
					var cursorInfo = 0;
					x.WriteBits(cursor + cursorInfo, (uint)info.Number, 12);
					cursorInfo += 12;
					x.WriteBits(cursor + cursorInfo, (uint)0, 1); // Type (analogique = 0)
					cursorInfo += 1;

					// For any other type, no code is written but the 2 bits are still skipped, and
					// the next switch writes no value.
					switch (info.Type) {
						case DataType.Boolean:
							x.WriteBits(cursor + cursorInfo, (uint)ManagedDataType.Boolean, 2);
							break;
						case DataType.Double:
							x.WriteBits(cursor + cursorInfo, (uint)ManagedDataType.Double, 2);
							break;
						case DataType.Float:
							x.WriteBits(cursor + cursorInfo, (uint)ManagedDataType.Float, 2);
							break;
						default:
							break;
					}
					cursorInfo += 2;

					x.WriteBits(cursor + cursorInfo, (uint)info.Direction, 1);
					cursorInfo += 1;

					switch (info.Type) {
						case DataType.Boolean:
							// A direct cast requires Value to hold a boxed bool; Double below
							// likewise requires a boxed double, while Float goes through
							// Convert.ToSingle.
							if ((bool)info.Value) {
								x.WriteByte((cursor + cursorInfo) / 8, 0xFF);
							} else {
								x.WriteByte((cursor + cursorInfo) / 8, 0x00);
							}
							cursorInfo += 8;
							break;
						case DataType.Double:
							var value = (double)info.Value;
							x.WriteDouble((cursor + cursorInfo) / 8, value);
							cursorInfo += 64;
							break;
						case DataType.Float:
							var f = Convert.ToSingle(info.Value);
							x.WriteSingle((cursor + cursorInfo) / 8, f);
							cursorInfo += 32;
							break;
						default:
							{
								break;
							}
					}

					int plsurveillancestate;
					// State byte: locked and forced is 1, locked is 0, unlocked and forced is 2,
					// unlocked is 3.
					if (info.PLLock == PLLockState.Locked) {
						if (info.Forced) plsurveillancestate = 0x01;
						else plsurveillancestate = 0x00;
					} else {
						if (info.Forced) plsurveillancestate = 0x02;
						else plsurveillancestate = 0x03;
					}

					x.WriteByte((cursor + cursorInfo) / 8, (byte)plsurveillancestate);
					cursorInfo += 8;

					cursor = cursor + cursorInfo;

				}
			});
		}

		private static BitStream EncodeFunctionalActionBody(BlocFunctionalActionMsg bloc) {
			// The one-byte body is 1 for configuration or 2 for exploitation; any other case
			// throws with code 60.
			return CommProtocol.EncodeBlocBody(ERR_ID_COMMTIMEOUTBLOCBUILD, (int)ManagedBlocF.FunctionalAction, (x) => {
				var blocfunctional = bloc;
				if (blocfunctional.Configuration) {
					x.WriteByte((int)0, (byte)1);
				} else if (blocfunctional.Exploitation) {
					x.WriteByte((int)0, (byte)2);
				} else {
					throw new CommProtocolDriverException(String.Format(CultureInfo.InvariantCulture, "Type of action not supported: {0}", blocfunctional.FunctionalActionType), ERR_ID_NOTSUPPORTEDFUNCTIONALACTION);
				}
			});
		}

		/// <summary>
		/// Decode un message LacbusPcMsg pour un UiMSg issu d'un fusible
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="errCode"></param>
		/// <returns></returns>
		public override bool Decode(LacbusPcMsg msg, out int errCode) {
			errCode = SUCCESS;

			var header = new BitStream(msg.UiMsg.Header);
			// The header's first word counts 16-bit words, so it is doubled to get bytes; it
			// includes the 8-byte header.
			var length = 2 * (int)header.ReadUInt16(0);
			var numStation = (int)header.ReadUInt16(2);
			var uiType = (int)header.ReadByte(0 + 2 + 2);
			var interneGest = (int)header.ReadByte(0 + 2 + 2 + 1);

			msg.UiMsg.UiType = uiType;
			msg.UiMsg.StationSiteNumber = numStation;

			var content = new BitStream(msg.UiMsg.Body);

			int cursor = 0;
			// Each bloc has 1 type byte, a 2-byte length, then its body. The loop stops when fewer
			// than 3 bytes remain or a declared size overruns the body. For example, [0x41, 0x00,
			// 0x01, 0x02] gives type 65, size 1 and value 2, which means Exploitation.
			while (cursor < length && cursor + 3 <= msg.UiMsg.Body.Length) {
				byte type = (byte)content.ReadByte(cursor);
				int size = (int)content.ReadUInt16(1 + cursor);
				if (cursor + 3 + size > msg.UiMsg.Body.Length) {
					break;
				}
				// Other bloc types and empty functional-action blocs are skipped by advancing the
				// cursor only.
				if (type == (int)ManagedBlocF.FunctionalAction && size > 0) {
					int val = content.ReadByte(3 + cursor);

					var bloc = new BlocFunctionalActionMsg();
					bloc.Header = content.ReadBytes(cursor, 3);
					bloc.Body = content.ReadBytes(3 + cursor, size);

					// A value other than 1 or 2 still adds a bloc, with neither flag set.
					if (val == 1) {
						bloc.Configuration = true;
					} else if (val == 2) {
						bloc.Exploitation = true;
					}

					msg.UiMsg.Blocs.Add(bloc);
				}

				cursor += 3 + size;
			}

			// Decode always succeeds; truncated data just ends the loop early.
			return true;
		}

		/// <summary>
		/// Retourne la longueur net d'une information, attention pas de header et footer inclu !!!
		/// </summary>
		/// <param name="ui"></param>
		/// <param name="bloc"></param>
		/// <param name="info"></param>
		/// <returns></returns>
		public long GetSendDataSize(UiMsg ui, BlocConsigneMsg bloc, InformationMsg info) {
			long size = 0;

			// Returns 0 unless the UI is a command UI carrying a ConsigneTelegestion bloc.
			// Otherwise the size is 2 bytes of packed fields, plus the value, plus 1 state byte;
			// for example, a Double gives 2 + 8 + 1 = 11, matching what EncodeConsigneMsgBody
			// writes.
			if (ui.UiType == (int)ManagedUiType.Commande && bloc.BlocType == (int)ManagedBlocF.ConsigneTelegestion) {
				size = 2;
				if (info.Type == DataType.Boolean) {
					size++;
				} else if (info.Type == DataType.Float) {
					size += 4;
				} else if (info.Type == DataType.Double) {
					size += 8;
				}
				size++;
			}

			return size;
		}

		/// <summary>
		/// Retourne la longueur net d'une plage horaire, attention pas de header et footer inclu !!!
		/// </summary>
		/// <param name="ui"></param>
		/// <param name="bloc"></param>
		/// <param name="wpmsg"></param>
		/// <returns></returns>
		public long GetSendDataSize(UiMsg ui, BlocWPMsg bloc, WPMsg wpmsg) {
			long size = 0;

			if (ui.UiType == (int)ManagedUiType.Commande && bloc.BlocType == (int)ManagedBlocF.WeeklyPeriod) {
				// Fixed size, independent of wpmsg's content.
				size = 0x72;
			}

			return size;
		}

		/// <summary>
		/// Create Consigne Ui
		/// </summary>
		/// <returns></returns>
		public UiMsg CreateConsigneUi() {
			// Commande is the UiType that GetSendDataSize requires.
			return new UiMsg() {
				ProtocoleType = SubProtocol.B101,
				UiType = (int)ManagedUiType.Commande
			};
		}

		/// <summary>
		/// Create FinCom Ui
		/// </summary>
		/// <returns></returns>
		public UiMsg CreateFinComUi() {
			return new UiMsg() {
				ProtocoleType = SubProtocol.B101,
				UiType = (int)ManagedUiType.CommandeAcquit
			};
		}

		/// <summary>
		/// Create Bloc Consigne objet
		/// </summary>
		/// <param name="informationType"></param>
		/// <returns></returns>
		public BlocConsigneMsg CreateConsigneBloc(TransmissionTypeMsg informationType) {
			// Only regular transmission yields a bloc; any other type returns null, which callers
			// must handle.
			if (informationType == TransmissionTypeMsg.TransmissionReguliere) {
				var blocC = new BlocConsigneMsg();
				blocC.BlocType = (int)ManagedBlocF.ConsigneTelegestion;
				return blocC;
			}
			return null;
		}

		/// <summary>
		/// Create Bloc Acquit ACT objet
		/// </summary>
		/// <returns></returns>
		public BlocConsigneMsg CreateAcquitBloc() {
			var blocA = new BlocConsigneMsg();
			// Encode copies this BlocType into the bloc header, so acquit blocs go out with this
			// type byte.
			blocA.BlocType = 0x5A;
			return blocA;
		}

		/// <summary>
		/// Create Bloc Exploitation bloc
		/// </summary>
		/// <returns></returns>
		public BlocWPMsg CreateExploitParamBloc() {
			var blocA = new BlocWPMsg();
			// GetSendDataSize checks this BlocType, while Encode writes the enum value into the
			// header directly.
			blocA.BlocType = (int)ManagedBlocF.WeeklyPeriod;
			return blocA;
		}
	}
}
