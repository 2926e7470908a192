/*
 * Runs one polling session with a remote station over Modbus TCP, optionally wrapped in TLS, for a
 * single call of StartRequest. It works out the address, port and retry budget from InitComIp.
 * Each attempt then reuses or opens a pooled TcpClient and reads a control table. It checks the
 * protocol bit and the station identity, optionally authenticates, pushes pending setpoints, and
 * follows the control table's pointers to read parameter, operating, current and time-stamped
 * blocks. It may finish with a UI F frame. Results are published through RaiseRvcMsgTeleEvent and
 * the S500 connection events, while the TCP pool, transaction-id map and PlConnectedList are
 * shared state guarded by their locks.
 */
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Modbus.Data;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Modbus.Message;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Galdabex.Lansario.Framework.ComIpManager
{
	/// <summary>
	/// Classe de gestion des communications IP
	/// </summary>
	public partial class ComIpMng
	{
		/// <summary>
		/// Requête vers le concentrateur.
		/// </summary>
		/// <param name="plAddress">Adresse IP</param>
		/// <param name="PLinfos">Informations PL</param>
		/// <param name="MaintainRequest">True : maintenir la connexion ; False : fermer la connexion</param>
		/// <param name="firstRequest">True : première requête ; Flase : sinon</param>
		/// <param name="isDefaultPL">True : equipment en defaut ; Flase : sinon</param>
		/// <param name="authBySerialNumber"><see langword="true"/> if [authentication by serial number] is enable; otherwise, <see langword="false"/>.</param>
		/// <param name="linkNumber">Link number (0 or 1)</param>
		/// <returns>
		/// True : erreur ; False : pas d'erreur
		/// </returns>
		public KeyValuePair<bool, bool> StartRequest(string plAddress, InitComIp PLinfos, bool MaintainRequest, bool firstRequest, bool isDefaultPL, bool authBySerialNumber, int linkNumber, bool? needSecuredAuth, string certificatPath, string certificatPassword, int nbFrameTry, bool isConsigne, ref SslStream sslStream)
		{
			int unusedPort = 0;
			// Default budget of three attempts, used only until the PLinfos branch below replaces
			// it with the per-link retry setting.
			int NbTry = 3;
			// Keeps the starting attempt count so the retry log can print an attempt index and
			// every register read can receive the same total.
			int NbMaxConnexion = 3;
			// Per-attempt failure flag, cleared at the top of each loop pass; its final value
			// becomes the Key of the returned pair (true means failure).
			bool Trytoresend = false;
			// Controls whether the interrogation loop rereads the inputs table before parsing; the
			// setpoint section clears or sets it depending on pending orders.
			bool isWriteSuccessfull = true;
			// Stays true unless a setpoint write fails, and feeds the 11000 result message
			// published after the loop.
			bool isSettingSent = true;
			// Keeps the interrogation loop running while time-stamped reads keep returning data;
			// reset to true at the start of every attempt.
			bool dmdInterrogation = true;
			bool isConnected = false;
			// Survives across loop passes; it is set to null whenever the connection is closed and
			// removed from the pool, so the next pass reconnects.
			TcpClient client = null;
			ushort transactionId = 0;
			// Standard Modbus TCP port, used only if PLinfos is null; otherwise replaced by the
			// secured or plain port, or by a port embedded in the address.
			int port = 502;
			bool isSendData = false;
			// Placeholder shown in log prefixes until a socket exists, after which it holds the
			// real local endpoint text.
			string localEndPoint = "0.0.0.0:0";
			// Set when a control-table read fails; it stops the remaining steps of the attempt,
			// breaks the retry loop after the pass, and forces a failure result.
			bool mbValueReadError = false;
			EventLogComplements eventLogComplements = new EventLogComplements();
			// With a null PLinfos nothing is attempted and the method falls through to return
			// (true, false).
			if (PLinfos != null)
			{
				// A station that failed on the previous call gets one attempt, unless the call
				// carries a setpoint (isConsigne), in which case the configured budget applies.
				if (isDefaultPL && !isConsigne)
				{
					NbTry = 1;
					string MessageLog = string.Format("{0}\tThe equipment {0} was in default during the previous call, the number of callback attempts is set to {1}",
						PLinfos.SiteNumber, NbTry);
					LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, MessageLog, "DebugFile", SeverityLevel.DEBUG);
				}
				else if (((linkNumber == 0) ? PLinfos.NbMaxRetries1 : PLinfos.NbMaxRetries2) == 0)
				{
					NbTry = 1;
					string MessageLog = string.Format("{0}\tThe number of callback attempts was set to 0: it is set to {1}", PLinfos.SiteNumber, NbTry);
					LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, MessageLog, "DebugFile", SeverityLevel.DEBUG);
				}
				else
				{
					// Uses the retry count of the selected link, e.g. linkNumber 0 with
					// NbMaxRetries1 = 4 gives four attempts.
					NbTry = (linkNumber == 0) ? PLinfos.NbMaxRetries1 : PLinfos.NbMaxRetries2;
					string MessageLog = string.Format("{0}\tThe equipment {0} was not in default during the previous call, the number of callback attempts is set to {1}",
						PLinfos.SiteNumber, NbTry);
					LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, MessageLog, "DebugFile", SeverityLevel.DEBUG);
				}
				// From here NbTry counts down while NbMaxConnexion stays fixed, so NbMaxConnexion
				// - NbTry is the number of attempts already used.
				NbMaxConnexion = NbTry;
				string Address = (linkNumber == 0) ? PLinfos.IpAdress1 : PLinfos.IpAdress2;
				string portNumber = string.Empty;
				if (linkNumber == 0)
				{
					string[] svalue = PLinfos.IpAdress1.Split(new[] { ':' });
					if (svalue.Count() > 1)
					{
						portNumber = svalue[1];
					}
					Address = svalue[0];
				}
				else
				{
					string[] svalue = PLinfos.IpAdress2.Split(new[] { ':' });
					if (svalue.Count() > 1)
					{
						portNumber = svalue[1];
					}
					Address = svalue[0];
				}
				eventLogComplements.StationNumber = PLinfos.SiteNumber.ToString();
				string equipmentAddress = PLinfos.Address;
				// Reads region and agency from the second and third '/'-separated fields, e.g.
				// "12/3/45" gives region 3 and agency 45; fewer than three fields, or a field that
				// does not parse, leaves the value 0.
				string[] sArray = equipmentAddress.Split(new[] { '/' });
				int region = 0;
				int agency = 0;
				if (sArray.Length >= 3)
				{
					Int32.TryParse(sArray[1], out region);
					Int32.TryParse(sArray[2], out agency);
				}
				// The secured port is chosen only when Security is exactly true; a null Security
				// uses the plain port.
				port = (PLinfos.Security == true) ? PLinfos.PortSecured : PLinfos.Port;
				// A port written in the link address overrides both configured ports, but only
				// when it parses as an integer.
				if (!string.IsNullOrEmpty(portNumber))
				{
					if (int.TryParse(portNumber, out int nodePortNumber))
					{
						port = nodePortNumber;
					}
				}
				// Identity record used for the duplicate check and for every published event;
				// PlConnectedList entries are compared by PlAddress and EndPoint.
				var plConnected = new PlConnectedObject(Address);
				plConnected.PlAddress = PLinfos.Address;
				// Control-table addresses default to those of PC 1; PcNumber 2 to 4 shifts both by
				// 200 per PC, e.g. PC 3 reads 32400 and 32500, and any other value keeps the PC 1
				// addresses.
				ushort RegisterTableAddress = 32000;
				ushort InputsTableAddress = 32100;
				switch (PLinfos.PcNumber)
				{
					case 1:
						RegisterTableAddress = 32000;
						InputsTableAddress = 32100;
						break;
					case 2:
						RegisterTableAddress = 32200;
						InputsTableAddress = 32300;
						break;
					case 3:
						RegisterTableAddress = 32400;
						InputsTableAddress = 32500;
						break;
					case 4:
						RegisterTableAddress = 32600;
						InputsTableAddress = 32700;
						break;
				}
				string LogPcNumber = string.Format("{0}\tPC number for equipment {0}: {1}",
					plConnected.PlAddress.ToString(),
					PLinfos.PcNumber.ToString()
				);
				LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, LogPcNumber, "DebugFile", SeverityLevel.DEBUG);
				bool connectInProgress = false;
				lock (m_PlConnectedDicLock)
				{
					// A session starts only if no entry with the same PlAddress and EndPoint is
					// listed and the list is below NbMaxConnections; otherwise control skips to
					// the "already connected" branch at the end.
					connectInProgress = PlConnectedList.FirstOrDefault(x => x.PlAddress == plConnected.PlAddress &&
														   x.EndPoint == plConnected.EndPoint) == null &&
										 PlConnectedList.Count < NbMaxConnections;
				}
				if (connectInProgress)
				{
					#region Initiation of TCP/IP connection
					// Retry loop: each pass is one full attempt, and it ends when NbTry reaches
					// zero or at the break after a stop request or a read error.
					while (NbTry > 0)
					{
						// Per-attempt flags are reset here; isSettingSent, isWriteSuccessfull and
						// isConnected keep their values from earlier passes.
						Trytoresend = false;
						dmdInterrogation = true;
						mbValueReadError = false;
						try
						{
							// Only on a first request, and only from the second pass on, waits
							// m_WaitingTimeBetweenInterrogation seconds before retrying.
							if (firstRequest && NbTry != NbMaxConnexion)
							{
								Thread.Sleep(m_WaitingTimeBetweenInterrogation * 1000);
								// For example, with NbMaxConnexion 3 the second pass has NbTry 2
								// and logs "1/2".
								string LogInterrogation = string.Format("{0}\tAttempt to call back on failure: {1}/{2}", plConnected.PlAddress, NbMaxConnexion - NbTry, NbMaxConnexion - 1);
								LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, LogInterrogation, "Equipement", SeverityLevel.DEBUG);
							}
							// Reuses a connection pooled under plAddress by an earlier maintained
							// call; plAddress is the pool key and may differ from PLinfos.Address.
							lock (m_TCPDictionnaryDicLock)
							{
								if (m_TCPDictionary.ContainsKey(plAddress))
								{
									client = m_TCPDictionary[plAddress];
								}
							}
							// A new connection is opened with a bounded wait: BeginConnect plus
							// WaitOne for m_TimeOutToConnect milliseconds instead of a blocking
							// Connect.
							if (client == null)
							{
								if (!authBySerialNumber)
								{
									string msg = string.Format("<{1}_to_{2}:{3}>\t[TCP/IP]\tOutgoing connection attempt to equipment '{0}'", equipmentAddress, localEndPoint, Address, port);
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
								}
								else
								{
									string msg = string.Format("<{1}_to_{2}:{3}>\t[TCP/IP]\tOutgoing connection attempt to equipment '{0}'", PLinfos.SerialNumber, localEndPoint, Address, port);
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
								}
								TimeSpan delai = TimeSpan.FromMilliseconds(m_TimeOutToConnect);
								client = new TcpClient();
								var result = client.BeginConnect(Address, port, null, null);
								var success = result.AsyncWaitHandle;
								try
								{
									if (!result.AsyncWaitHandle.WaitOne(delai, false))
									{
										client.Close();
										if (!authBySerialNumber)
										{
											string msg = string.Format("<{1}_to_{2}:{3}>\t[TCP/IP]\tOutgoing connection attempt to equipment '{0}' timed out", equipmentAddress, localEndPoint, Address, port);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
										else
										{
											string msg = string.Format("<{1}_to_{2}:{3}>\t[TCP/IP]\tOutgoing connection attempt to equipment '{0}' timed out", PLinfos.SerialNumber, localEndPoint, Address, port);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
										// A timeout is reported as an exception so the outer catch
										// logs "Failed to connect" and consumes one attempt.
										throw new TimeoutException();
									}
									// EndConnect completes the connection and rethrows any socket
									// error raised during the asynchronous connect.
									client.EndConnect(result);
								}
								catch
								{
									// Clears client before rethrowing so the next pass creates a
									// fresh TcpClient instead of reusing a failed one.
									client.Close();
									client = null;
									throw;
								}
								finally
								{
									// The wait handle is closed on every path, success or failure.
									success.Close();
								}

								// Both send and receive use m_TimeoutReceiveData, so a stalled
								// write fails within the same bound as a stalled read.
								client.ReceiveTimeout = m_TimeoutReceiveData;
								client.SendTimeout = m_TimeoutReceiveData;

								string LogClientCreate = string.Format("{0}\tCreating the TcpClient with TimeOut: {1} ms",
									plConnected.PlAddress, m_TimeoutReceiveData);
								LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, LogClientCreate, "DebugFile", SeverityLevel.DEBUG);
								// Pools the new client so a later call with MaintainRequest can
								// find it at the lookup above.
								AddTCPDictionary(plAddress, client);
							}

							// Transaction ids are kept per plAddress; a first contact seeds 0, and
							// the stored value is copied into the Modbus transport once it exists.
							lock (m_TransactionIdDictionnaryDicLock)
							{
								if (m_TransactionIdDictionary.ContainsKey(plAddress))
								{
									transactionId = m_TransactionIdDictionary[plAddress];
								}
								else
								{
									transactionId = 0;
									AddTransactionIdDictionary(plAddress, transactionId);
								}
							}

							// When the socket is not connected the matching else branch at the end
							// of the try consumes one attempt and marks a retry.
							if ((client.Client != null) && client.Connected)
							{
								localEndPoint = client.Client.LocalEndPoint.ToString();
								if (sslStream == null)
								{
									string logTcpConnectionResult = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tOutgoing connection accepted by the remote", localEndPoint, Address, port);
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, logTcpConnectionResult, "Equipement", SeverityLevel.VERBOSE);
								}
								string connectionInfoString = string.Format("<{0}_to_{1}:{2}>", localEndPoint, Address, port);
								lock (m_PlConnectedDicLock)
								{
									// The entry added here is removed at the end of every pass, on
									// TLS failure and in the outer catch, so it marks only an
									// attempt in progress.
									PlConnectedList.Add(plConnected);
								}

								// La tentative de communication a l'air de reussir et mon PL n'est pas connecté : je le notifie
								if (firstRequest && S500ConnectionEvent != null)
								{
									S500ConnectionEvent(this, new Common.Events.GenericEventArgs<PlConnectedObject>(plConnected));
								}

								// TLS is set up only when no stream was passed in; a stream handed
								// back through ref by an earlier maintained call is reused as is.
								if (PLinfos.Security == true)
								{
									string siteLabel = string.Empty;
									try
									{
										siteLabel = PLinfos.SiteLabel;
										if (sslStream == null)
										{
											sslStream = new SslStream(client.GetStream(), false, ServerCertificateValidationCallbackHandler);
											X509Certificate2 myCert = CertificateManager.GetApplicationCertificate(CertificateBank.LocalMachine, certificatPath);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tCertificate presented: {3}", new object[]{ localEndPoint, Address, port, myCert.SubjectName.Name }), "Equipement", SeverityLevel.VERBOSE);
											var certToCheck = new X509Certificate2Collection();
											certToCheck.Add(myCert);
											// Authenticates with TLS 1.2 only, presents the
											// local-machine certificate found at certificatPath,
											// and asks for a revocation check (fourth argument);
											// PLinfos.IpAdress1 is the target host name given.
											sslStream.AuthenticateAsClient(PLinfos.IpAdress1, certToCheck, SslProtocols.Tls12, true);
										}
									}
									catch (Exception)
									{
										// A TLS failure returns at once with (true, false):
										// remaining attempts, the disconnection event and the
										// 14000 disconnect message are all skipped.
										NbTry--;
										Trytoresend = true;
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed", siteLabel), "Equipement", SeverityLevel.ERROR);
										lock (m_PlConnectedDicLock)
										{
											PlConnectedList.Remove(plConnected);
										}

										// Fermeture de la connexion puis abandon du processus de communication
										if (sslStream != null)
										{
											sslStream.Close();
											sslStream.Dispose();
											sslStream = null;
										}
										if ((client != null) && (client.Client != null))
										{
											client.Close();
											// Pool entries are removed only if closing actually
											// left the socket disconnected.
											if ((client.Client == null) || (!client.Connected))
											{
												RemoveTCPDictionary(plAddress);
												RemoveTransactionIdDictionary(plAddress);
											}
											client.Dispose();
											client = null;
										}
										return new KeyValuePair<bool, bool>(true, false);
									}
								}

								// Builds the Modbus master on the raw client and the TLS stream
								// (null when unsecured); nbFrameTry sets the per-frame retry count
								// inside the transport.
								var comIpMaster = ModbusIpMaster.CreateIp(client, sslStream);
								comIpMaster.Transport.Retries = nbFrameTry;
								lock (m_TransactionIdDictionnaryDicLock)
								{
									comIpMaster.Transport.transactionId = m_TransactionIdDictionary[plAddress];
								}
								//Device address
								byte slaveAddress = 0;
								//Number of registers to read
								ushort numberOfPoints = 16;
								// Site numbers above MAX_PL_NUMBER are reduced modulo
								// MODULO_PL_NUMBER and only the low byte is kept as the slave
								// address. Smaller values go through byte.Parse, which throws for
								// values outside 0 to 255; the outer catch then counts a failed
								// attempt.
								if (PLinfos.SiteNumber > MAX_PL_NUMBER)
								{
									slaveAddress = BitConverter.GetBytes(PLinfos.SiteNumber % MODULO_PL_NUMBER)[0];
								}
								else
								{
									slaveAddress = byte.Parse(PLinfos.SiteNumber.ToString());
								}
								// The 14000 "connected" message with value true is published once
								// per call, on the first pass that reaches a connected socket.
								if (!isConnected)
								{
									isConnected = true;
									var ui1 = new UiMsg
									{
										UiType = 0x49,
										ProtocoleType = SubProtocol.LACBUS_RTU,
										StationSiteNumber = 0
									};
									var BlocCurrentState = new BlocCurrentStateMsg();
									// Information 14000 carries the connection state; the same
									// message with value false is raised after the loop when the
									// link is not kept.
									var informationMsg = new InformationMsg(InformationDirection.UO, 14000, TransmissionTypeMsg.NO_DELAY, DataType.LOGIC_BITS, true);
									informationMsg.Date = System.DateTime.Now;
									BlocCurrentState.AddInformation(informationMsg);
									ui1.Blocs.Add(BlocCurrentState);
									LacbusRtuMsg uiCRecevied = new LacbusRtuMsg(ui1, plConnected);

									if (uiCRecevied != null)
									{
										if (RaiseRvcMsgTeleEvent != null)
										{
											RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiCRecevied));
										}
									}
								}

								// Will hold the latest control table as a string of two-digit hex
								// bytes; every later BitStream parse of the table reads this
								// string.
								string slaveIPAdress = "";
								ReadHoldingInputRegistersResponse response = new ReadHoldingInputRegistersResponse();
								string endpoint = string.Format("<{0}_to_{1}:{2}>", localEndPoint, Address, port);
								#region Reading of control table

								// The first read targets the register table on a first request and
								// the inputs table otherwise.
								if (!Trytoresend && !m_StopDmd)
								{
									try
									{
										if (firstRequest)
										{
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, RegisterTableAddress), "Equipement", SeverityLevel.VERBOSE);
											if (IsSimulationModeActivated)
											{
												lock (m_PlReadDicLock)
												{
													response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
												}
											}
											else
											{
												response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
											}
										}
										else
										{
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, InputsTableAddress), "Equipement", SeverityLevel.VERBOSE);
											if (IsSimulationModeActivated)
											{
												lock (m_PlReadDicLock)
												{
													response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
												}
											}
											else
											{
												response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
											}
										}
										// Each byte becomes two uppercase hex digits, e.g. bytes
										// 0x01 and 0xAB give "01AB".
										for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
										{
											slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
										}

										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
									}
									catch (Exception ex)
									{
										// A timeout-style IOException stops this attempt without
										// consuming a try, through mbValueReadError; any other
										// error consumes a try and retries.
										if (ex is System.IO.IOException)
										{
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tEquipment {3} did not send its control table in due time", localEndPoint, Address, port, PLinfos.Address);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
											mbValueReadError = true;
										}
										else
										{
											NbTry--;
											Trytoresend = true;
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
										}
									}
								}

								#endregion
								#region Protocol detection

								if (!Trytoresend && !m_StopDmd && !mbValueReadError)
								{
									// Bit 0 (least significant bit in BitArray order) of the byte
									// at position 14 must be set; when it is clear the station is
									// taken as SOFBUS and the attempt is retried.
									var responseStream = new BitStream(response.Data.NetworkBytes);
									var equipmentModeByte = responseStream.ReadByte(14);
									var byteArray = new System.Collections.BitArray(new[] { equipmentModeByte });
									if (!byteArray[0])
									{
										NbTry--;
										Trytoresend = true;
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tProtocol detection KO: the protocol used is SOFBUS not LACBUS-RTU", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
									}
									else
									{
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tProtocol detection OK: LACBUS-RTU", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
									}
								}
								#endregion
								#region Identification by serial number or address

								if (!Trytoresend && !m_StopDmd && !mbValueReadError)
								{
									// identification by serial number
									if (authBySerialNumber)
									{
										// Serial-number identification needs a known equipment
										// type; with LACBUS_SOFBUS_UNDEFINED it is skipped with a
										// log and the session continues.
										if (PLinfos.Type != EquipmentType.LACBUS_SOFBUS_UNDEFINED)
										{
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tIdentification by serial number requested", PLinfos.SiteNumber), "DebugFile", SeverityLevel.DEBUG);
											var serialNumberPosition = 21;
											// Reads the station's serial number as a UInt32 at
											// position 21 of the control table.
											var serialNumber = new BitStream(response.Data.NetworkBytes).ReadUInt32(serialNumberPosition);
											if (serialNumber != PLinfos.SerialNumber)
											{
												NbTry--;
												Trytoresend = true;
												string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by serial number KO (detection '{3}')", localEndPoint, Address, port, serialNumber);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
												// NbTry is forced to 0 after the decrement, so a
												// wrong serial number ends the call with no further
												// attempts.
												NbTry = 0;
												msg = string.Format("{0}\tUnrecognized equipment '{1}' ('{2}').", serialNumber, PLinfos.SiteLabel, PLinfos.SerialNumber);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.INFO);
											}
											else
											{
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by serial number OK (detection '{3}')", localEndPoint, Address, port, serialNumber), "Equipement", SeverityLevel.VERBOSE);
											}
										}
										else
										{
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tCan not identify by serial number", localEndPoint, Address, port);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
									}
									// identification by address
									else
									{
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tIdentification by address requested", PLinfos.SiteNumber), "DebugFile", SeverityLevel.DEBUG);
										// The equipment number comes from position 0, while region
										// and agency are built big-endian from raw bytes 26-27 and
										// 28-29; e.g. bytes 0x00, 0x03 at 26 and 27 give region 3.
										int detect_equipmentAddress = new BitStream(response.Data.NetworkBytes).ReadUInt16(0);
										int detect_regionAddress = response.Data.NetworkBytes[27] | response.Data.NetworkBytes[26] << 8;
										int detect_agencyAddress = response.Data.NetworkBytes[29] | response.Data.NetworkBytes[28] << 8;
										string detectAddress = $"{detect_equipmentAddress}/{detect_regionAddress}/{detect_agencyAddress}";
										bool equipmentFound = false;
										// All three parts must match SiteNumber and the region and
										// agency parsed from PLinfos.Address; the first mismatch
										// found is the one logged.
										if (detect_equipmentAddress != PLinfos.SiteNumber)
										{
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address KO (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
										else if (region != detect_regionAddress)
										{
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address KO (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
										else if (agency != detect_agencyAddress)
										{
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address KO (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
										else
										{
											equipmentFound = true;
											string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address OK (detection '{3}')", localEndPoint, Address, port, detectAddress);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
										}
										if (!equipmentFound)
										{
											NbTry--;
											Trytoresend = true;
											// As with the serial check, an unknown address ends
											// the call without further attempts.
											NbTry = 0;
											string msg = string.Format("'{0}/{1}/{2}'\tUnrecognized equipment '{3}' ('{4}').", detect_equipmentAddress, detect_regionAddress, detect_agencyAddress, PLinfos.SiteLabel, PLinfos.Address);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.INFO);
										}
									}
								}

								#endregion
								#region Authentification

								if (!Trytoresend && !m_StopDmd && !mbValueReadError)
								{
									// Password and challenge authentication are independent flags;
									// both run when both are set, and an empty Pwd skips both.
									bool canauthentified = PLinfos.AuthenticationPwd;
									bool canAuthentifiedByChallenge = PLinfos.AuthenticationChallenge;
									if (canauthentified && !string.IsNullOrEmpty(PLinfos.Pwd))
									{
										string passWord = PLinfos.Pwd;
										// The password is placed into a 12-byte buffer pre-filled
										// with spaces (32), one byte per character taken from the
										// low 8 bits of each char.
										var filledPassWord = new byte[] { 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32 };
										for (int i = 0; i < passWord.Count(); i++)
										{
											filledPassWord[i] = (byte)passWord[i];
										}
										// Each of the 12 bytes gets a fixed offset (the sequence
										// 3, 6, 4, 2, 1, 5 used twice), with byte overflow
										// wrapping, e.g. a byte of 65 at position 0 becomes 68.
										byte decodedPassword1 = (byte)(filledPassWord[0] + 3);
										byte decodedPassword2 = (byte)(filledPassWord[1] + 6);
										byte decodedPassword3 = (byte)(filledPassWord[2] + 4);
										byte decodedPassword4 = (byte)(filledPassWord[3] + 2);
										byte decodedPassword5 = (byte)(filledPassWord[4] + 1);
										byte decodedPassword6 = (byte)(filledPassWord[5] + 5);
										byte decodedPassword7 = (byte)(filledPassWord[6] + 3);
										byte decodedPassword8 = (byte)(filledPassWord[7] + 6);
										byte decodedPassword9 = (byte)(filledPassWord[8] + 4);
										byte decodedPassword10 = (byte)(filledPassWord[9] + 2);
										byte decodedPassword11 = (byte)(filledPassWord[10] + 1);
										byte decodedPassword12 = (byte)(filledPassWord[11] + 5);
										var passWordString = new byte[] {
											decodedPassword1,
											decodedPassword2,
											decodedPassword3,
											decodedPassword4,
											decodedPassword5,
											decodedPassword6,
											decodedPassword7,
											decodedPassword8,
											decodedPassword9,
											decodedPassword10,
											decodedPassword11,
											decodedPassword12
										};
										// Modbus "write multiple registers" header: slave address
										// from the control-table response, start register 0xF295,
										// 6 registers and a byte count of 12, matching the 12
										// password bytes appended next.
										var authFrame = new byte[] { response.SlaveAddress, ModbusPDUCode.PRESET_MULTIPLE_REGISTERS, 0xF2, 0x95, 0x00, 0x06, 0x0C };
										var Frames = new List<byte>();
										Frames.AddRange(authFrame);
										Frames.AddRange(passWordString);

										var authRequest = ModbusMessageFactory.CreateModbusRequest(Frames.ToArray());
										try
										{
											if (IsSimulationModeActivated)
											{
												lock (m_PlWriteDicLock)
												{
													comIpMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(authRequest);
												}
											}
											else
											{
												comIpMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(authRequest);
											}
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tAuthentication OK", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
										}
										catch (Exception ex)
										{
											// A write failure consumes one attempt and marks a
											// retry, so the setpoint and interrogation steps are
											// skipped on this pass.
											NbTry--;
											Trytoresend = true;
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tAuthentication KO", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed.", PLinfos.SiteNumber), "Equipement", SeverityLevel.ERROR);
										}
									}
									if (canAuthentifiedByChallenge && !string.IsNullOrEmpty(PLinfos.Pwd))
									{
										var pwdString = PLinfos.Pwd;
										var pwdLength = pwdString.Length;
										var pwdArray = new byte[] { };
										// The password is padded to 8 bytes, or to 16 beyond 8,
										// with a pad byte equal to the pad length: "abc" gives
										// three characters followed by five bytes of value 5.
										if (pwdLength <= 8)
										{
											var formattedPwd = (byte)(8 - pwdLength);
											pwdArray = new byte[] { formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd };
										}
										else
										{
											var formattedPwd = (byte)(16 - pwdLength);
											pwdArray = new byte[] { formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd,
											formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd,
											formattedPwd, formattedPwd, formattedPwd, formattedPwd, formattedPwd,formattedPwd };
										}
										for (int i = 0; i < pwdLength; i++)
										{
											pwdArray[i] = (byte)pwdString[i];
										}

										var INTI = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

										// Modbus "read input registers" request for 0x21 (33)
										// registers starting at 0xF2F9; the returned frame
										// supplies the challenge.
										var generateChallenge = new byte[] { response.SlaveAddress, ModbusPDUCode.READ_INPUT_REGISTER,
									0xF2, 0xF9, 0x00, 0x21};

										var ListGenerateChallenge = new List<byte>();
										ListGenerateChallenge.AddRange(generateChallenge);

										var generateChallengeFrame = ModbusMessageFactory.CreateModbusRequest(ListGenerateChallenge.ToArray());
										try
										{
											ReadHoldingInputRegistersResponse challengeResponse;
											if (IsSimulationModeActivated)
											{
												lock (m_PlWriteDicLock)
												{
													challengeResponse = comIpMaster.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(generateChallengeFrame);
												}
											}
											else
											{
												challengeResponse = comIpMaster.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(generateChallengeFrame);
											}
											var ListAuthCRYPT = new List<byte>();
											// Takes the challenge bytes that start at index 5 of
											// the response frame, using index 4 of that frame as
											// their count.
											ListAuthCRYPT.AddRange(challengeResponse.MessageFrame.ToList().GetRange(5, challengeResponse.MessageFrame[4]));
											ListAuthCRYPT.Add(Convert.ToByte(':'));
											// The first data value of the control table is
											// appended in reversed byte order, between ':'
											// separators, followed by the padded password and a
											// final ':'.
											ListAuthCRYPT.AddRange(BitConverter.GetBytes(response.Data[0]).Reverse());
											ListAuthCRYPT.Add(Convert.ToByte(':'));
											ListAuthCRYPT.AddRange(pwdArray);
											ListAuthCRYPT.Add(Convert.ToByte(':'));
											// The MD5 digest of the assembled buffer (16 bytes) is
											// the Blowfish key, and the fixed INTI block is
											// encrypted with it in ECB mode.
											var blowFish = new BlowFish(MD5.Create().ComputeHash(ListAuthCRYPT.ToArray()));
											var encyptedText = blowFish.Encrypt_ECB(INTI);
											// Writes the 16 encrypted bytes as 8 registers
											// starting at 0xF32B.
											var frames = new byte[] { response.SlaveAddress, ModbusPDUCode.PRESET_MULTIPLE_REGISTERS, 0xF3, 0x2B, 0x00, 0x08, 0x10 };
											var ListAuthCRYPT2 = new List<byte>();
											ListAuthCRYPT2.AddRange(frames);
											ListAuthCRYPT2.AddRange(encyptedText);
											var writeAuthentificationChallengeFrame = ModbusMessageFactory.CreateModbusRequest(ListAuthCRYPT2.ToArray());
											try
											{
												if (IsSimulationModeActivated)
												{
													lock (m_PlWriteDicLock)
													{
														comIpMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeAuthentificationChallengeFrame);
													}
												}
												else
												{
													comIpMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeAuthentificationChallengeFrame);
												}
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tAuthentication OK", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
											}
											catch (Exception ex)
											{
												NbTry--;
												Trytoresend = true;
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tAuthentication KO", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed.", PLinfos.SiteNumber), "Equipement", SeverityLevel.ERROR);
											}
										}
										catch (Exception ex)
										{
											// This outer handler covers failure of the challenge
											// read itself; the inner one covers failure of the
											// response write.
											NbTry--;
											Trytoresend = true;
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tAuthentication KO", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
											LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed.", PLinfos.SiteNumber), "Equipement", SeverityLevel.ERROR);
										}
									}
								}
								#endregion
								#region Send Action

								if (!Trytoresend && !m_StopDmd && !mbValueReadError)
								{
									// Looks up orders queued for this site by its label; the
									// lookup is repeated for each time-stamped block read further
									// down.
									var siteAction = GetActionFromSiteLabel(PLinfos.SiteLabel);
									if (siteAction != null)
									{
										if (siteAction.OrderList != null)
										{
											lock (siteAction.m_OrderListLock)
											{
												// If the site has orders but none of type Consigne,
												// the later reread of the inputs table is skipped
												// and the table from the first read is parsed
												// instead.
												if (siteAction.OrderList.Where(y => y.Type == TypeOfComIpTransfertObject.Consigne).Count() == 0)
												{
													isWriteSuccessfull = false;
												}
											}
										}
									}
									// Prepared 11000 message with value true, raised only when a
									// setpoint write fails or the setpoint loop throws.
									var TeleInfo1 = new UiMsg
									{
										UiType = 0x49,
										ProtocoleType = SubProtocol.LACBUS_RTU,
										StationSiteNumber = 0
									};
									var BlocCurrentState = new BlocCurrentStateMsg();
									var informationMsg = new InformationMsg(InformationDirection.UO, 11000, TransmissionTypeMsg.NO_DELAY, DataType.LOGIC_BITS, true);
									BlocCurrentState.AddInformation(informationMsg);
									TeleInfo1.Blocs.Add(BlocCurrentState);
									LacbusRtuMsg uiFRecevied = new LacbusRtuMsg(TeleInfo1, plConnected);

									try
									{
										// Processes Consigne orders oldest-first, one per pass,
										// until none remain or a write fails; the list is locked
										// for each check and removal but not during the write.
										while ((siteAction != null) && (siteAction.OrderList != null))
										{
											lock (siteAction.m_OrderListLock)
											{
												if (siteAction.OrderList.Where(y => y.Type == TypeOfComIpTransfertObject.Consigne).Count() == 0)
												{
													break;
												}
											}

											ComIpTransfertObject nextSetting;
											lock (siteAction.m_OrderListLock)
											{
												nextSetting = siteAction.OrderList.FirstOrDefault(y => y.Type == TypeOfComIpTransfertObject.Consigne);
											}
											// An order with no message, or one addressed to
											// another station, is not written; isSettingSent is
											// still true, so it is removed from the list below.
											if (nextSetting.LacbusRtuMsg != null &&
												nextSetting.LacbusRtuMsg.PlConnectedObject.PlAddress == PLinfos.Address)
											{
												var bitstream = new BitStream(nextSetting.LacbusRtuMsg.Stream);
												string log = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSending UI C: {3}", localEndPoint, Address, port, bitstream.ToString().Replace("-", ""));
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, log, "Equipement", SeverityLevel.VERBOSE);
												// A successful write sets isWriteSuccessfull so the
												// interrogation loop rereads the inputs table and
												// sees state changed by the setpoint.
												if (WriteInformations(nextSetting.LacbusRtuMsg, slaveAddress, PLinfos, comIpMaster, plAddress, connectionInfoString))
												{
													isSettingSent = true;
													isWriteSuccessfull = true;
												}
												else
												{
													isSettingSent = false;
													isWriteSuccessfull = true;
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tFailed to send setpoint [{1}] with value [{2}].",
														PLinfos.SiteLabel, nextSetting.ConsigneName, nextSetting.ConsigneValue), "Equipement", SeverityLevel.ERROR);
												}
											}
											// A failed write consumes a try and raises the 11000
											// message. The setpoint stays in the list for a later
											// attempt, and the setpoint loop ends.
											if (!isSettingSent)
											{
												NbTry--;
												if (uiFRecevied != null)
												{
													if (RaiseRvcMsgTeleEvent != null)
													{
														RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiFRecevied));
													}
												}
												break;
											}
											else
											{
												lock (siteAction.m_OrderListLock)
												{
													siteAction.OrderList.Remove(nextSetting);
												}
											}
										}
									}
									catch (Exception)
									{
										// An exception here consumes a try and raises the 11000
										// message, but Trytoresend stays unchanged, so
										// interrogation still runs on this pass.
										NbTry--;
										isSettingSent = false;
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tFailed to send setpoint [{1}] with value [{2}].", PLinfos.SiteLabel, string.Empty, string.Empty), "Equipement", SeverityLevel.ERROR);
										if (uiFRecevied != null)
										{
											if (RaiseRvcMsgTeleEvent != null)
											{
												RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiFRecevied));
											}
										}
									}
								}
								#endregion
								#region Interrogation

								// Counts time-stamped blocks read during this attempt, across
								// passes of the interrogation loop, so NbHistoryToRead can cap
								// them; -1 means no cap.
								int historiqueCount = 0;
								// The loop repeats only when the last time-stamped read returned
								// data and no maintenance order stopped it; every other outcome
								// leaves dmdInterrogation false.
								while (dmdInterrogation && !Trytoresend && !m_StopDmd && !mbValueReadError)
								{
									dmdInterrogation = false;
									#region Read control table

									// Only the first pass can reread here, because the flag is
									// cleared at once; later passes parse the table obtained
									// inside the time-stamped block loop.
									if (isWriteSuccessfull)
									{
										isWriteSuccessfull = false;
										if (!Trytoresend && !m_StopDmd && !mbValueReadError)
										{
											#region Communication with the PORT
											try
											{
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, InputsTableAddress), "Equipement", SeverityLevel.VERBOSE);
												if (IsSimulationModeActivated)
												{
													lock (m_PlReadDicLock)
													{
														response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
													}
												}
												else
												{
													response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
												}
												slaveIPAdress = string.Empty;
												for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
												{
													slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
												}
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
											}
											catch (Exception ex)
											{
												// Unlike the first read, any failure here stops the
												// attempt through mbValueReadError without consuming
												// a try.
												mbValueReadError = true;
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
											}
											#endregion
										}

									}
									#endregion
									#region Interpret control table (configuration parameters)

									if (!Trytoresend && !m_StopDmd && !mbValueReadError)
									{
										// Configuration block: the table gives its address at
										// position 16 and its count at 18; a zero in either means
										// there is nothing to read.
										var parser = new BitStream(slaveIPAdress);
										int retryGetParameters = 0;
										var slaveResponseAdress = response.SlaveAddress;
										var telereadingAdress = parser.ReadUInt16(16);
										var numberOfTelereading = parser.ReadUInt16(18);
										LacbusRtuMsg uiARecevied = new LacbusRtuMsg();
										while (retryGetParameters < 3)
										{
											try
											{
												// After each "P" block the inputs table is reread
												// and reparsed, so the loop follows the station
												// until it reports no further configuration data.
												while ((telereadingAdress != 0) && (numberOfTelereading != 0) && !m_StopDmd && !Trytoresend && !mbValueReadError)
												{
													#region Reading of configuration parameters

													// ReadInformations reads the block at the given
													// address and count with category "P" and returns
													// the decoded message, or null.
													uiARecevied = ReadInformations(PLinfos, comIpMaster, "P", slaveResponseAdress, telereadingAdress, numberOfTelereading, slaveAddress, plAddress, linkNumber, connectionInfoString, out unusedPort);

													// Envoi des informations remontées dans le callback
													if (uiARecevied != null)
													{
														if (RaiseRvcMsgTeleEvent != null)
														{
															RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiARecevied));
														}
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("'{0}'\tAuto-configuration succeeded.", PLinfos.SiteLabel), "Equipement", SeverityLevel.INFO);
													}
													#endregion
													#region Read control table

													if (!Trytoresend && !m_StopDmd && !mbValueReadError)
													{
														try
														{
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, InputsTableAddress), "Equipement", SeverityLevel.VERBOSE);
															if (IsSimulationModeActivated)
															{
																lock (m_PlReadDicLock)
																{
																	response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
																}
															}
															else
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
															slaveIPAdress = string.Empty;
															for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
															{
																slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
															}
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
														}
														catch (Exception ex)
														{
															mbValueReadError = true;
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
														}
													}
													#endregion

													var parserConfig = new BitStream(slaveIPAdress);
													slaveResponseAdress = response.SlaveAddress;
													telereadingAdress = parserConfig.ReadUInt16(16);
													numberOfTelereading = parserConfig.ReadUInt16(18);
												}
												// Reaching this line means the inner loop finished
												// without throwing, and setting 3 leaves the retry
												// loop.
												retryGetParameters = 3;
											}
											catch (Exception ex1)
											{
												#region Read control table

												// After an exception the register table, not the
												// inputs table, is reread before the block read is
												// retried; that table is not reparsed into the loop
												// variables.
												if (!Trytoresend && !m_StopDmd && !mbValueReadError)
												{
													try
													{
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, RegisterTableAddress), "Equipement", SeverityLevel.VERBOSE);
														if (IsSimulationModeActivated)
														{
															lock (m_PlReadDicLock)
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
														}
														else
														{
															response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
														}
														slaveIPAdress = string.Empty;
														for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
														{
															slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
														}
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
													}
													catch (Exception ex)
													{
														mbValueReadError = true;
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
													}
												}
												#endregion

												retryGetParameters++;
												// The third failure consumes one attempt;
												// Trytoresend is set only when the reread succeeded,
												// because a reread failure already stops the attempt
												// through mbValueReadError.
												if (retryGetParameters == 3)
												{
													NbTry--;
													if (!mbValueReadError)
														Trytoresend = true;

													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\tError reading configuration parameters: {0}", ex1.Message, PLinfos.SiteNumber), "Equipement", SeverityLevel.DEBUG);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("'{0}'\tAuto-configuration failed.", PLinfos.SiteLabel), "Equipement", SeverityLevel.ERROR);
												}
											}
										}

									}
									#endregion
									#region Interpret control table (operating parameters)

									// Operating block: address at position 6 and count at 8, read
									// with category "K" and followed the same way as the
									// configuration block.
									if (!Trytoresend && !m_StopDmd && !mbValueReadError)
									{
										var parser = new BitStream(slaveIPAdress);
										int retryGetOperating = 0;
										var slaveResponseAdress = response.SlaveAddress;
										var operatingAdress = parser.ReadUInt16(6);
										var numberOfOperating = parser.ReadUInt16(8);
										LacbusRtuMsg uiARecevied = new LacbusRtuMsg();
										while (retryGetOperating < 3)
										{
											try
											{
												while ((operatingAdress != 0) && (numberOfOperating != 0) && !m_StopDmd && !Trytoresend && !mbValueReadError)
												{
													uiARecevied = ReadInformations(PLinfos, comIpMaster, "K", slaveResponseAdress, operatingAdress, numberOfOperating, slaveAddress, plAddress, linkNumber, connectionInfoString, out unusedPort);
													if (uiARecevied != null)
													{
														if (RaiseRvcMsgTeleEvent != null)
														{
															RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiARecevied));
														}
													}
													#region Read control table

													if (!Trytoresend && !m_StopDmd && !mbValueReadError)
													{
														try
														{
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, InputsTableAddress), "Equipement", SeverityLevel.VERBOSE);
															if (IsSimulationModeActivated)
															{
																lock (m_PlReadDicLock)
																{
																	response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
																}
															}
															else
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
															slaveIPAdress = string.Empty;
															for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
															{
																slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
															}
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
														}
														catch (Exception ex)
														{
															mbValueReadError = true;
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
														}
													}
													#endregion

													var parserOperating = new BitStream(slaveIPAdress);
													slaveResponseAdress = response.SlaveAddress;
													operatingAdress = parserOperating.ReadUInt16(6);
													numberOfOperating = parserOperating.ReadUInt16(8);
												}
												// Leaves the retry loop once the "K" blocks are
												// exhausted without an exception.
												retryGetOperating = 3;
											}
											catch (Exception ex1)
											{
												#region Read control table

												if (!Trytoresend && !m_StopDmd && !mbValueReadError)
												{
													try
													{
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, RegisterTableAddress), "Equipement", SeverityLevel.VERBOSE);
														if (IsSimulationModeActivated)
														{
															lock (m_PlReadDicLock)
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
														}
														else
														{
															response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
														}
														slaveIPAdress = string.Empty;
														for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
														{
															slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
														}
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
													}
													catch (Exception ex)
													{
														mbValueReadError = true;
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
													}
												}
												#endregion

												retryGetOperating++;
												if (retryGetOperating == 3)
												{
													NbTry--;
													if (!mbValueReadError)
														Trytoresend = true;
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\tError reading operating parameters: {0}", ex1.Message, PLinfos.SiteNumber), "Equipement", SeverityLevel.VERBOSE);
												}
											}
										}
									}
									#endregion
									#region Interpret control table (current values)

									// Current-values block: address at position 2 and count at 4,
									// read once per pass with category "I", with no loop on the
									// returned pointers.
									if (!Trytoresend && !m_StopDmd && !mbValueReadError)
									{
										var parser = new BitStream(slaveIPAdress);
										int retryGetMeasurements = 0;
										var slaveResponseAdress = response.SlaveAddress;
										var measurementAdress = parser.ReadUInt16(2);
										var numberOfMeasurements = parser.ReadUInt16(4);
										LacbusRtuMsg uiARecevied = new LacbusRtuMsg();
										while (retryGetMeasurements < 3)
										{
											try
											{
												uiARecevied = ReadInformations(PLinfos, comIpMaster, "I", slaveResponseAdress, measurementAdress, numberOfMeasurements, slaveAddress, plAddress, linkNumber, connectionInfoString, out unusedPort);
												if (uiARecevied != null)
												{
													if (RaiseRvcMsgTeleEvent != null)
													{
														RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiARecevied));
													}
												}
												#region Read control table

												if (!Trytoresend && !m_StopDmd && !mbValueReadError)
												{
													try
													{
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, InputsTableAddress), "Equipement", SeverityLevel.VERBOSE);
														if (IsSimulationModeActivated)
														{
															lock (m_PlReadDicLock)
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
														}
														else
														{
															response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
														}
														slaveIPAdress = string.Empty;
														for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
														{
															slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
														}
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
													}
													catch (Exception ex)
													{
														mbValueReadError = true;
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
													}
												}
												#endregion
												// One successful read and reread is enough for
												// current values, so the retry loop ends.
												retryGetMeasurements = 3;
											}
											catch (System.Exception ex)
											{
												#region Read control table

												if (!Trytoresend && !m_StopDmd && !mbValueReadError)
												{
													try
													{
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, RegisterTableAddress), "Equipement", SeverityLevel.VERBOSE);
														if (IsSimulationModeActivated)
														{
															lock (m_PlReadDicLock)
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
														}
														else
														{
															response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
														}
														slaveIPAdress = string.Empty;
														for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
														{
															slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
														}
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
													}
													catch (Exception ex1)
													{
														mbValueReadError = true;
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex1.Message, "DebugFile", SeverityLevel.DEBUG);
													}
												}
												#endregion

												// As in the other blocks, three consecutive
												// exceptions cost one attempt.
												retryGetMeasurements++;
												if (retryGetMeasurements == 3)
												{
													NbTry--;
													if (!mbValueReadError)
														Trytoresend = true;
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\tError reading current values: {0}", ex.Message, PLinfos.SiteNumber), "Equipement", SeverityLevel.VERBOSE);
												}
											}
										}
									}
									#endregion
									#region Interpret control table (time-stamped values)

									// Time-stamped block: skipped when m_HistoricRefusal is set or
									// the NbHistoryToRead cap is reached; its address is at
									// position 10 and its count at 12.
									if (!Trytoresend && !m_StopDmd && !m_HistoricRefusal && (PLinfos.NbHistoryToRead == -1 || historiqueCount < PLinfos.NbHistoryToRead) && !mbValueReadError)
									{
										var parser = new BitStream(slaveIPAdress);
										int retryGetHistoric = 0;
										var slaveResponseAdress = response.SlaveAddress;
										var defaultHistoryAddress = parser.ReadUInt16(10);
										var defaultHistoryNumber = parser.ReadUInt16(12);
										LacbusRtuMsg uiARecevied = new LacbusRtuMsg();
										while (retryGetHistoric < 3)
										{
											try
											{
												// The cap is checked before each block, e.g.
												// NbHistoryToRead 2 allows two reads in this
												// attempt, even across several interrogation passes.
												while ((defaultHistoryAddress != 0) && (defaultHistoryNumber != 0) && !m_StopDmd && !Trytoresend
													&& (PLinfos.NbHistoryToRead == -1 || historiqueCount < PLinfos.NbHistoryToRead) && !mbValueReadError)
												{
													uiARecevied = ReadInformations(PLinfos, comIpMaster, "H", slaveResponseAdress, defaultHistoryAddress, defaultHistoryNumber, slaveAddress, plAddress, linkNumber, connectionInfoString, out unusedPort);
													if (uiARecevied != null)
													{
														if (RaiseRvcMsgTeleEvent != null)
															RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiARecevied));
														// Returned data asks for another interrogation pass;
														// a null result ends the loop after this pass.
														dmdInterrogation = true;
													}
													else
														dmdInterrogation = false;
													#region Read control table

													if (!Trytoresend && !m_StopDmd && !mbValueReadError)
													{
														try
														{
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, InputsTableAddress), "Equipement", SeverityLevel.VERBOSE);
															if (IsSimulationModeActivated)
															{
																lock (m_PlReadDicLock)
																{
																	response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
																}
															}
															else
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, InputsTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
															slaveIPAdress = string.Empty;
															for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
															{
																slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
															}
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
														}
														catch (Exception ex)
														{
															mbValueReadError = true;
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
															LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
														}
													}
													#endregion

													var parserHistoric = new BitStream(slaveIPAdress);
													slaveResponseAdress = response.SlaveAddress;
													defaultHistoryAddress = parserHistoric.ReadUInt16(10);
													defaultHistoryNumber = parserHistoric.ReadUInt16(12);
													historiqueCount++;
													// isSendData records whether the newest control
													// table still announces time-stamped data; it
													// becomes the Value of the returned pair.
													if (defaultHistoryAddress > 0 && defaultHistoryNumber > 0)
														isSendData = true;
													else
														isSendData = false;

													var siteAction = GetActionFromSiteLabel(PLinfos.SiteLabel);
													if (siteAction != null)
													{
														if (siteAction.OrderList != null)
														{
															lock (siteAction.m_OrderListLock)
															{
																// A maintenance order with MinuteMaintainTime 0
																// stops both the time-stamped loop and further
																// interrogation passes; the break leaves only the
																// inner while.
																if (siteAction.OrderList.Where(y => y.Type == TypeOfComIpTransfertObject.Maintenance && y.MinuteMaintainTime == 0).Count() > 0)
																{
																	dmdInterrogation = false;
																	break;
																}
															}
														}
													}
												}
												retryGetHistoric = 3;
											}
											catch (System.Exception ex)
											{
												#region Read control table

												if (!Trytoresend && !m_StopDmd && !mbValueReadError)
												{
													try
													{
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSend request for control table (@{3})", localEndPoint, Address, port, RegisterTableAddress), "Equipement", SeverityLevel.VERBOSE);
														if (IsSimulationModeActivated)
														{
															lock (m_PlReadDicLock)
															{
																response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
															}
														}
														else
														{
															response = comIpMaster.ReadHoldingInputRegisters(slaveAddress, RegisterTableAddress, numberOfPoints, NbMaxConnexion, string.Empty, 0, 0, PLinfos.SiteNumber, endpoint);
														}
														slaveIPAdress = string.Empty;
														for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
														{
															slaveIPAdress += response.Data.NetworkBytes[i].ToString("X2");
														}
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tReception of control table: {3}", localEndPoint, Address, port, slaveIPAdress), "Equipement", SeverityLevel.VERBOSE);
													}
													catch (Exception ex1)
													{
														mbValueReadError = true;
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tError reading control table", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex1.Message, "DebugFile", SeverityLevel.DEBUG);
													}
												}
												#endregion
												retryGetHistoric++;

												if (retryGetHistoric == 3)
												{
													NbTry--;
													if (!mbValueReadError)
														Trytoresend = true;
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\tError reading time-stamped values: {0}", ex.Message, PLinfos.SiteNumber), "Equipement", SeverityLevel.VERBOSE);
												}
											}
										}
									}
									#endregion
									// Before another pass, the protocol bit and the identity are
									// checked again against the newest control table.
									if (dmdInterrogation)
									{
										#region Protocol Detection

										if (!Trytoresend && !m_StopDmd && !mbValueReadError)
										{
											var equipmentModeByte = new BitStream(response.Data.NetworkBytes).ReadByte(14);
											var byteArray = new System.Collections.BitArray(new[] { equipmentModeByte });
											if (!byteArray[0])
											{
												NbTry--;
												Trytoresend = true;
												string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tProtocol detection KO: the protocol used is SOFBUS not LACBUS-RTU", localEndPoint, Address, port);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
											}
											else
											{
												string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tProtocol detection OK: LACBUS-RTU", localEndPoint, Address, port);
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
											}
										}
										#endregion
										#region Identification by serial number or address

										if (!Trytoresend && !m_StopDmd && !mbValueReadError)
										{
											// identification by serial number
											if (authBySerialNumber)
											{
												if (PLinfos.Type != EquipmentType.LACBUS_SOFBUS_UNDEFINED)
												{
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tIdentification by serial number requested", PLinfos.SiteNumber), "DebugFile", SeverityLevel.DEBUG);
													var serialNumberPosition = 21;
													var serialNumber = new BitStream(response.Data.NetworkBytes).ReadUInt32(serialNumberPosition);
													// Here a wrong serial number consumes only one
													// attempt, unlike the first identification, which
													// clears the remaining budget.
													if (serialNumber != PLinfos.SerialNumber)
													{
														NbTry--;
														Trytoresend = true;
														string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by serial number KO (detection '{3}')", localEndPoint, Address, port, serialNumber);
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
													}
													else
													{
														LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by serial number OK (detection '{3}')", localEndPoint, Address, port, serialNumber), "Equipement", SeverityLevel.VERBOSE);
													}
												}
												else
												{
													string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tCan not identify by serial number", localEndPoint, Address, port);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
												}
											}
											// identification by address
											else
											{
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tIdentification by address requested", PLinfos.SiteNumber), "DebugFile", SeverityLevel.DEBUG);
												int detect_equipmentAddress = new BitStream(response.Data.NetworkBytes).ReadUInt16(0);
												int detect_regionAddress = response.Data.NetworkBytes[27] | response.Data.NetworkBytes[26] << 8;
												int detect_agencyAddress = response.Data.NetworkBytes[29] | response.Data.NetworkBytes[28] << 8;
												bool equipmentFound = false;
												if (detect_equipmentAddress != PLinfos.SiteNumber)
												{
													string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address KO (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
												}
												else if (region != detect_regionAddress)
												{
													string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address KO (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
												}
												else if (agency != detect_agencyAddress)
												{
													string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address KO (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
												}
												else
												{
													equipmentFound = true;
													string msg = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tIdentification by address OK (detection '{3}/{4}/{5}')", localEndPoint, Address, port, detect_equipmentAddress, detect_regionAddress, detect_agencyAddress);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
												}
												if (!equipmentFound)
												{
													NbTry--;
													Trytoresend = true;
													// An address mismatch still ends the call without
													// further attempts.
													NbTry = 0;
													string msg = string.Format("'{0}/{1}/{2}'\tUnrecognized equipment '{3}' ('{4}').",
														detect_equipmentAddress, detect_regionAddress, detect_agencyAddress, PLinfos.SiteLabel, PLinfos.Address);
													LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.INFO);
												}
											}
										}

										#endregion
									}
								}
								#endregion
								#region Sending of the UI F

								// UI F is sent when the attempt succeeded and the link is not
								// kept, when a stop was requested, or after a read error; && binds
								// before ||, so the first pair is grouped together.
								if ((!Trytoresend && !MaintainRequest || IsStopDmd) || mbValueReadError)
								{
									bool alarmAcknowledgement = PLinfos.PLIAlarmAcknowledgement;
									// No acknowledgement is sent after a control-table read error,
									// even if PLIAlarmAcknowledgement is set.
									alarmAcknowledgement &= !mbValueReadError;
									var uiFResponse = new WriteMultipleRegistersResponse();
									bool settingDate = PLinfos.PLISettingDate;
									var dateStream = new BitStream(10);
									if (settingDate)
									{
										DateTime now = System.DateTime.Now;
										// The year byte is the last two digits of the year, parsed
										// from text; the day of week is the DayOfWeek value, which
										// starts at 0 for Sunday.
										string yearString = now.Year.ToString().Substring(2);
										byte year = 0;
										byte.TryParse(yearString, out year);
										dateStream.WriteByte(0, 72);
										dateStream.WriteByte(1, 0);
										dateStream.WriteByte(2, 7);
										dateStream.WriteByte(3, (byte)now.Day);
										dateStream.WriteByte(4, (byte)now.Month);
										dateStream.WriteByte(5, year);
										dateStream.WriteByte(6, (byte)now.Hour);
										dateStream.WriteByte(7, (byte)now.Minute);
										dateStream.WriteByte(8, (byte)now.Second);
										dateStream.WriteByte(9, (byte)now.DayOfWeek);
									}
									// Both trailers are six bytes and differ only at index 3 (1
									// for acknowledgement, 0 otherwise).
									var noAcknowledgementFrame = new byte[] { 90, 0, 2, 0, 0, 0 };
									var acknowledgementFrame = new byte[] { 90, 0, 2, 1, 0, 0 };
									var uiFFrames = new List<byte>();
									// Takes the low and high bytes of SiteNumber (index 0 is the
									// low byte on little-endian hosts), written high byte first
									// into the header.
									byte siteNumberLow = BitConverter.GetBytes(PLinfos.SiteNumber)[0];
									byte siteNumberHigh = BitConverter.GetBytes(PLinfos.SiteNumber)[1];
									// Function 16 writes from register 0x0BB8 (11*256+184 = 3000).
									// Without a date it writes 7 registers, 14 bytes: 8 header
									// data bytes plus the 6-byte trailer. With a date it writes 12
									// registers, 24 bytes: 8 + 10 + 6.
									var uiFHeader = new byte[] { slaveAddress, 16, 11, 184, 0, 7, 14, 0, 7, siteNumberHigh, siteNumberLow, 70, 0, 0, 0 };
									var uiFHeaderWithDate = new byte[] { slaveAddress, 16, 11, 184, 0, 12, 24, 0, 12, siteNumberHigh, siteNumberLow, 70, 0, 0, 0 };
									if (settingDate)
									{
										uiFFrames.AddRange(uiFHeaderWithDate);
										uiFFrames.AddRange(dateStream.ToArray());
									}
									else
									{
										uiFFrames.AddRange(uiFHeader);
									}
									if (alarmAcknowledgement)
									{
										uiFFrames.AddRange(acknowledgementFrame);
									}
									else
									{
										uiFFrames.AddRange(noAcknowledgementFrame);
									}
									var uiFRequest = ModbusMessageFactory.CreateModbusRequest(uiFFrames.ToArray());
									// For the UI F log only, drops the first six bytes and the
									// last byte of the built frame; the full frame is logged next
									// as TX.
									var uiFData = new byte[uiFRequest.MessageFrame.Length - 7];
									Array.Copy(uiFRequest.MessageFrame, 6, uiFData, 0, uiFData.Length);
									var uiFStream = new BitStream(uiFData);
									string uiFLog = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tSending UI F: {3}", localEndPoint, Address, port, uiFStream.ToString().Replace("-", ""));
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, uiFLog, "Equipement", SeverityLevel.VERBOSE);
									uiFStream = new BitStream(uiFRequest.MessageFrame);
									uiFLog = string.Format("{0}\t[MODBUS]\tTX: {1}", connectionInfoString, uiFStream.ToString().Replace("-", ""));
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, uiFLog, "Equipement", SeverityLevel.DEBUG);
									try
									{
										if (IsSimulationModeActivated)
										{
											lock (m_PlWriteDicLock)
											{
												uiFResponse = comIpMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(uiFRequest);
											}
										}
										else
										{
											uiFResponse = comIpMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(uiFRequest);
										}
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[MODBUS]\tRX: {3}", localEndPoint, Address, port, ConvertToHex(uiFResponse.MessageFrame)), "Equipement", SeverityLevel.DEBUG, eventLogComplements);
										// After a UI F reply, the TLS stream and the socket are
										// closed and the pool entries cleared, since this session
										// ends the conversation.
										if (PLinfos.Security == true && sslStream != null)
										{
											sslStream.Close();
											sslStream.Dispose();
											sslStream = null;
										}
										if ((client != null) && (client.Client != null))
										{
											client.Close();
											if ((client.Client == null) || (!client.Connected))
											{
												RemoveTCPDictionary(plAddress);
												RemoveTransactionIdDictionary(plAddress);
												client.Dispose();
												client = null;
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tDisconnection", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE, eventLogComplements);
											}
											else
											{
												// A socket still connected after Close is treated as
												// a failed attempt and retried.
												Trytoresend = true;
												NbTry--;
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tFailed to disconnect", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE, eventLogComplements);
											}
										}
									}
									catch (Exception ex)
									{
										// A UI F failure marks a retry but does not consume an
										// attempt; the connection is still torn down.
										Trytoresend = true;
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tError sending UI F", PLinfos.SiteNumber), "DebugFile", SeverityLevel.DEBUG);
										LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
										if (PLinfos.Security == true && sslStream != null)
										{
											sslStream.Close();
											sslStream.Dispose();
											sslStream = null;
										}
										if ((client != null) && (client.Client != null))
										{
											client.Close();
											if ((client.Client == null) || (!client.Connected))
											{
												RemoveTCPDictionary(plAddress);
												RemoveTransactionIdDictionary(plAddress);
												client.Dispose();
												client = null;
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tDisconnection", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE, eventLogComplements);
											}
											else
											{
												LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tFailed to close connection", localEndPoint, Address, port), "Equipement", SeverityLevel.VERBOSE);
											}
										}
									}
								}
								#endregion
								// Success ends the retry loop by exhausting the counter.
								if (!Trytoresend)
								{
									NbTry = 0;
								}
							}
							else
							{
								// A client without a connected socket counts as a failed attempt.
								NbTry--;
								Trytoresend = true;
							}
						}
						catch (Exception ex)
						{
							// Catches failures not handled inside, such as connect timeouts,
							// socket errors and a slave address that does not fit in a byte; it
							// logs the whole inner-exception chain and consumes one attempt.
							string msg1 = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tFailed to connect", localEndPoint, Address, port);
							LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg1, "Equipement", SeverityLevel.VERBOSE);
							LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception: " + ex.Message, "Equipement", SeverityLevel.DEBUG);
							LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception: " + ex.StackTrace, "Equipement", SeverityLevel.DEBUG);
							Exception InnerEx = ex.InnerException;
							while (InnerEx != null)
							{
								LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception: " + InnerEx.Message, "Equipement", SeverityLevel.DEBUG);
								InnerEx = InnerEx.InnerException;
							}

							lock (m_PlConnectedDicLock)
							{
								PlConnectedList.Remove(plConnected);
							}
							NbTry--;
							Trytoresend = true;
						}
						// The disconnection event is raised at the end of every pass, retries
						// included, unless the link is being kept with no stop and no read error.
						if ((!MaintainRequest || IsStopDmd) || mbValueReadError)
						{
							// Indiquer la rupture de communication
							if (S500DisconnectionEvent != null)
							{
								S500DisconnectionEvent(this, new Common.Events.GenericEventArgs<PlConnectedObject>(plConnected));
							}
						}
						// The in-progress entry is dropped after every pass, so a later call can
						// pass the duplicate check.
						lock (m_PlConnectedDicLock)
						{
							PlConnectedList.Remove(plConnected);
						}
						#region Clear communication

						// When the link is not kept, the stream and socket are closed here; a kept
						// link stays pooled and the stream goes back to the caller through ref.
						if (!MaintainRequest)
						{
							if (PLinfos.Security == true)
							{
								if (sslStream != null)
								{
									sslStream.Close();
									sslStream.Dispose();
									sslStream = null;
								}
							}
							if ((client != null) && (client.Client != null))
							{
								client.Close();
								if ((client.Client == null) || (!client.Connected))
								{
									RemoveTCPDictionary(plAddress);
									RemoveTransactionIdDictionary(plAddress);
									client.Dispose();
									client = null;
									var msg = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tDisconnection", localEndPoint, Address, port);
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE, eventLogComplements);
								}
								else
								{
									string msg = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tFailed to close connection", localEndPoint, Address, port);
									LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
								}
							}
						}

						// A stop request or a read error ends the loop even if attempts remain.
						if (IsStopDmd || mbValueReadError)
						{
							break;
						}
						#endregion
					}
					#endregion

					// Trytoresend here reflects only the last attempt made.
					if (Trytoresend)
					{
						string failMsg = string.Format("{0}\tError: Maximum number of failed connection attempts reached for equipment '{1}'", PLinfos.SiteLabel, PLinfos.Address);
						LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, failMsg, "Equipement", SeverityLevel.DEBUG);
					}

					// The 14000 message with value false is published whenever the link is not
					// kept after this call.
					if (!MaintainRequest || Trytoresend || IsStopDmd || mbValueReadError)
					{
						var ui1 = new UiMsg
						{
							UiType = 0x49,
							ProtocoleType = SubProtocol.LACBUS_RTU,
							StationSiteNumber = 0
						};
						var BlocDisconnectState = new BlocCurrentStateMsg();
						var disconnectInformationMsg = new InformationMsg(InformationDirection.UO, 14000, TransmissionTypeMsg.NO_DELAY, DataType.LOGIC_BITS, false);
						disconnectInformationMsg.Date = System.DateTime.Now;
						BlocDisconnectState.AddInformation(disconnectInformationMsg);
						ui1.Blocs.Add(BlocDisconnectState);

						LacbusRtuMsg uiCRecevied = new LacbusRtuMsg(ui1, plConnected);
						if (uiCRecevied != null)
						{
							if (RaiseRvcMsgTeleEvent != null)
							{
								RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiCRecevied));
							}
						}
					}
					#region Result of the sending of the UI F / Stack error

					// A read error always yields a failure result, even though it never set
					// Trytoresend inside the loop.
					if (mbValueReadError)
					{
						Trytoresend = mbValueReadError;
					}
					if (Trytoresend || !isSettingSent)
					{
						string exceptionString = string.Format("{0}\tFailed to communicate with the equipment '{1}' at address {2}", PLinfos.SiteLabel, PLinfos.Address, Address);
						LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, exceptionString, "Equipement", SeverityLevel.DEBUG);
					}

					var ui2 = new UiMsg
					{
						UiType = 0x49,
						ProtocoleType = SubProtocol.LACBUS_RTU,
						StationSiteNumber = 0
					};
					var BlocResultState = new BlocCurrentStateMsg();
					// The 11000 message carries true on failure or when a setpoint was not sent,
					// and false on full success.
					var resultInformationMsg = new InformationMsg(InformationDirection.UO, 11000, TransmissionTypeMsg.NO_DELAY, DataType.LOGIC_BITS, Trytoresend || !isSettingSent);
					resultInformationMsg.Date = System.DateTime.Now;
					BlocResultState.AddInformation(resultInformationMsg);
					ui2.Blocs.Add(BlocResultState);

					LacbusRtuMsg uiFResult = new LacbusRtuMsg(ui2, plConnected);
					if (uiFResult != null)
					{
						if (RaiseRvcMsgTeleEvent != null)
						{
							RaiseRvcMsgTeleEvent(this, new Common.Events.GenericEventArgs<LacbusRtuMsg>(uiFResult));
						}
					}

					// A failed call closes the link even when MaintainRequest is set, so the next
					// call opens a new connection and TLS session.
					if (Trytoresend)
					{
						if (PLinfos.Security == true)
						{
							if (sslStream != null)
							{
								sslStream.Close();
								sslStream.Dispose();
								sslStream = null;
							}
						}
						if ((client != null) && (client.Client != null))
						{
							client.Close();
							if ((client.Client == null) || (!client.Connected))
							{
								RemoveTCPDictionary(plAddress);
								RemoveTransactionIdDictionary(plAddress);
								client.Dispose();
								client = null;
								var msg = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tDisconnection", localEndPoint, Address, port);
								LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE, eventLogComplements);
							}
							else
							{
								string msg = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tFailed to close connection", localEndPoint, Address, port);
								LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "Equipement", SeverityLevel.VERBOSE);
							}
						}
					}
					// Key is the failure flag and Value is isSendData, i.e. whether more
					// time-stamped data was pending after the last read.
					return new KeyValuePair<bool, bool>(Trytoresend, isSendData);

					#endregion
				}
				// Reached only when the duplicate check failed: another session for this station
				// is in progress or the connection limit is reached.
				lock (m_PlConnectedDicLock)
				{
					PlConnectedList.Remove(plConnected);
				}

				string msg2 = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tThe equipment is already connected", localEndPoint, Address, port);
				LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg2, "Equipement", SeverityLevel.VERBOSE);
			}

			// Also reached with a null PLinfos; in both cases the result is a failure with
			// isSendData false.
			return new KeyValuePair<bool, bool>(true, isSendData);
		}
	}
}
