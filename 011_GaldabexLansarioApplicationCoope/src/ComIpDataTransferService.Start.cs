/*
 * Configures, starts and feeds an IP communication service that exchanges messages with PL
 * stations. Initialize copies the settings, creates the message queues, the per-slot events and
 * the slot array, sets up the protocol and fills a per-station table of link delays, then marks
 * the state INITIALIZED. Start builds a new manager, subscribes to its events, opens the
 * connection, creates and starts the worker threads and one task per telegestion slot;
 * StartCommunicationLacBusPC is accepted only after that. The manager's receive events enqueue
 * messages and signal a wait handle; ReceivingThreadTele drains that queue into TODs, while
 * SendingThreadTele records the PL address of the highest-priority action.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.DataConversion;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
	public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService

	{
		/// <summary>
		/// Fonction d'initialisation des données statiques de l'objet. L'objet passe alors dans l'état : INITIALISE.
		/// </summary>
		/// <param name="initObject"></param>
		/// <param name="errCode">Il peut prendre les valeurs suivantes:
		///						PC_COM_NO_ERROR si le traitement est OK,
		///						PC_COM_UNRECOVERABLE_ERROR si erreur lors de l'initialisation du protocole de comm.
		/// </param>
		/// <returns></returns>
		public bool
			Initialize(
				DtInitObject initObject,
				out int errCode)
		{
			// The out parameter is assigned first so it holds the success value on every path that
			// does not overwrite it.
			errCode = 0;

			try
			{
				m_AsyncSending = initObject.AsyncSending;
				m_PcNumber = initObject.PcNumber;
				m_HostAdress = initObject.HostAdress;
				m_HostPort = initObject.HostPort;
				m_HostPortSecured = initObject.HostPortSecured;

				// The bag is swapped under the same lock that InitDelayDictionnary takes, so a
				// reader never walks a half-replaced collection.
				lock (m_RegisteredPLLock)
				{
					m_RegisteredPL = new ConcurrentBag<InitComIp>(initObject.RegistredPL);
				}

				MaxIpDirectCnx = initObject.MaxIpDirectCnx;
				MaxIpDirectTelegestionCnx = initObject.MaxIpDirectTelegestionCnx;
				TimeOutReceiveData = initObject.TimeOutReceiveData;
				AuthBySerialNumber = initObject.AuthentifyBySerialNumber;
				SetDateTime = initObject.SetDateTime;
				AckAlarm = initObject.AckAlarm;
				CertificatPath = initObject.CertificatePath;
				CertificatPassword = initObject.CertificatPassword;
				SecuredAuth = initObject.SecuredAuthentification;
				// A zero interval is replaced by 5: a value of 0 gives 5 and 12 stays 12. Start
				// later copies this value into the manager.
				m_WaitingTimeBetweenInterrogation = initObject.TimeBetweenInterrogation == 0 ? 5 : initObject.TimeBetweenInterrogation;
				NbFrameTry = initObject.NbFrameTry;
				TimeOutToConnect = initObject.TimeOutToConnect;

				// These two queues are recreated on each call, so any pending messages in them are
				// discarded.
				m_SendingMessages = new QueueThreadSafe<List<TransmissionTOD>>();
				m_ReceivingMessages = new QueueThreadSafe<LacbusRtuMsg>();

				// The telegestion receive queue is created only when absent, so messages already
				// queued by the telegestion receive event survive a re-initialization.
				if (m_ReceivingMessagesTele == null)
				{
					m_ReceivingMessagesTele = new QueueThreadSafe<LacbusRtuMsg>();
				}

				// The delay table is emptied here and refilled by InitDelayDictionnary at the end
				// of this method.
				delayLock = new object();
				delayDictionnary = new Dictionary<string, List<DelayLink>>();

				lock (m_PLConnexionLock)
				{
					m_TeleGestionList = new Dictionary<string, string>();
				}

				m_minuteMaintain_Running = new Dictionary<string, bool>();
				m_Default_PL = new Dictionary<string, bool[]>();

				lock (m_PLConnexionLock)
				{
					m_PLConnexion = new string[MaxIpDirectTelegestionCnx];
				}

				// On failure, the protocol's own error code is replaced by UnrecoverableError and
				// the method returns before any thread or event is created.
				if (InitializeCommProtocol(out errCode) == false)
				{
					errCode = (int)ComIpDataTransferServiceErrorCode.UnrecoverableError;
					return false;
				}

				// These threads are only created, not started; Start replaces every one of them
				// with a new unnamed Thread before starting it.
				m_SendingThread = new Thread(SendingThread);
				m_SendingThread.Name = "ComIpDataTransferService_SendingThread";

				m_ReceivingThread = new Thread(ReceivingThread);
				m_ReceivingThread.Name = "ComIpDataTransferService_ReceivingThread";

				m_ReceivingThreadTele = new Thread(ReceivingThreadTele);
				m_ReceivingThreadTele.Name = "ComIpDataTransferService_ReceivingThreadTele";

				m_SendingThreadTele = new Thread(SendingThreadTele);
				m_SendingThreadTele.Name = "ComIpDataTransferService_SendingThreadTele";

				m_ScheduleThread = new Thread(ScheduleTreatment);
				m_ScheduleThread.Name = "ComIpDataTransferService_ScheduleTreatment";

				//Initialization of the ConnexionPLThEvents and WaitStopDataTransfer events
				m_ConnexionPLThEvents = new
					AutoResetEvent[MaxIpDirectTelegestionCnx];

				// Each index of these event arrays matches the slot with the same index in
				// m_PLConnexion; every event starts unsignaled.
				m_WaitStopDataTransfer = new
					AutoResetEvent[MaxIpDirectTelegestionCnx];

				lock (m_PLConnexionLock)
				{
					m_PLConnexion = new string[MaxIpDirectTelegestionCnx];

					// With a zero limit the arrays are empty and the loop does nothing; a negative
					// limit makes the array creation throw, which the catch below logs and
					// rethrows.
					for (int i = 0; i < MaxIpDirectTelegestionCnx; i++)
					{
						m_ConnexionPLThEvents[i] = new AutoResetEvent(false);
						m_WaitStopDataTransfer[i] = new AutoResetEvent(false);
						m_PLConnexion[i] = string.Empty;
					}
				}

				//attributes initialization
				InitDelayDictionnary();

				// The flags are set last, so an exception at any earlier step leaves the service
				// in its previous state.
				m_DataTransferInitialized = true;
				m_State = AutomateState.INITIALIZED;
			}
			catch (Exception ex)
			{
				//Erreur d'initialisation
				LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
					IDCOOPERATEDATATRANSFER,
					"Initialization exception: " + ex.Message,
					"DebugFile",
					SeverityLevel.Error);
				// Unlike the worker threads, this always rethrows, whatever the handler returns.
				ExceptionHandler.HandleException(ex);
				throw;
			}

			return true;
		}

		/// <summary>
		/// For each registered station, ensures its label maps to two DelayLink entries: link 0
		/// with MinimumCommunicationInterval_1 and link 1 with MinimumCommunicationInterval_2. Each
		/// entry gets LastCommunication set to DateTime.MinValue, so the first CanInterrogate on it
		/// passes. When two stations share a label, the later one's intervals overwrite the earlier
		/// one's.
		/// </summary>
		private void InitDelayDictionnary()
		{
			lock (m_RegisteredPLLock)
			{
				foreach (var pl in m_RegisteredPL)
				{
					// Locks are nested as m_RegisteredPLLock, then delayLock.
					lock (delayLock)
					{
						//Add link num0 delay
						if (!this.delayDictionnary.ContainsKey(pl.SiteLabel))
						{
							this.delayDictionnary.Add(pl.SiteLabel, new List<DelayLink>());

							// The list was created just above, so this lookup always finds nothing
							// and the add path is taken.
							var link = this.delayDictionnary[pl.SiteLabel].FirstOrDefault(x => x.LinkNumber == 0);

							if (link == null)
							{
								this.delayDictionnary[pl.SiteLabel]
									.Add(
										new DelayLink()
										{
											Delay = pl.MinimumCommunicationInterval_1,
											LastCommunication = DateTime.MinValue,
											LinkNumber = 0,
											IsCurrentInterrogationLink = false
										}
									);
							}
							else
							{
								link.Delay = pl.MinimumCommunicationInterval_1;
								link.LastCommunication = DateTime.MinValue;
								link.IsCurrentInterrogationLink = false;
							}

							//Add link num1 delay
							var link2 = this.delayDictionnary[pl.SiteLabel].FirstOrDefault(x => x.LinkNumber == 1);

							if (link2 == null)
							{
								this.delayDictionnary[pl.SiteLabel]
									.Add(
										new DelayLink()
										{
											Delay = pl.MinimumCommunicationInterval_2,
											LastCommunication = DateTime.MinValue,
											LinkNumber = 1,
											IsCurrentInterrogationLink = false
										}
									);
							}
							else
							{
								link2.Delay = pl.MinimumCommunicationInterval_2;
								link2.LastCommunication = DateTime.MinValue;
								link2.IsCurrentInterrogationLink = false;
							}
						}
						else
						{
							// For a label that already exists, missing links are added and
							// existing ones have their delay reset and their wait cleared.
							var link = this.delayDictionnary[pl.SiteLabel].FirstOrDefault(x => x.LinkNumber == 0);

							if (link == null)
							{
								this.delayDictionnary[pl.SiteLabel]
									.Add(
										new DelayLink()
										{
											Delay = pl.MinimumCommunicationInterval_1,
											LastCommunication = DateTime.MinValue,
											LinkNumber = 0,
											IsCurrentInterrogationLink = false
										}
									);
							}
							else
							{
								link.Delay = pl.MinimumCommunicationInterval_1;
								link.LastCommunication = DateTime.MinValue;
								link.IsCurrentInterrogationLink = false;
							}

							var link2 = this.delayDictionnary[pl.SiteLabel].FirstOrDefault(x => x.LinkNumber == 1);

							if (link2 == null)
							{
								this.delayDictionnary[pl.SiteLabel]
									.Add(
										new DelayLink()
										{
											Delay = pl.MinimumCommunicationInterval_2,
											LastCommunication = DateTime.MinValue,
											LinkNumber = 1,
											IsCurrentInterrogationLink = false
										}
									);
							}
							else
							{
								link2.Delay = pl.MinimumCommunicationInterval_2;
								link2.LastCommunication = DateTime.MinValue;
								link2.IsCurrentInterrogationLink = false;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies the same two-link setup as InitDelayDictionnary to one station, holding only
		/// delayLock. Re-adding an existing station resets LastCommunication, so any pending wait
		/// on its links is lifted.
		/// </summary>
		public void AddStationToDelayDictionnary(InitComIp station)
		{
			lock (this.delayLock)
			{
				if (!this.delayDictionnary.ContainsKey(station.SiteLabel))
				{
					this.delayDictionnary.Add(station.SiteLabel, new List<DelayLink>());

					var link = this.delayDictionnary[station.SiteLabel].FirstOrDefault(x => x.LinkNumber == 0);

					if (link == null)
					{
						this.delayDictionnary[station.SiteLabel]
							.Add(
								new DelayLink()
								{
									Delay = station.MinimumCommunicationInterval_1,
									LastCommunication = DateTime.MinValue,
									LinkNumber = 0,
									IsCurrentInterrogationLink = false
								}
							);
					}
					else
					{
						link.Delay = station.MinimumCommunicationInterval_1;
						link.LastCommunication = DateTime.MinValue;
						link.IsCurrentInterrogationLink = false;
					}

					var link2 = this.delayDictionnary[station.SiteLabel].FirstOrDefault(x => x.LinkNumber == 1);

					if (link2 == null)
					{
						this.delayDictionnary[station.SiteLabel]
							.Add(
								new DelayLink()
								{
									Delay = station.MinimumCommunicationInterval_2,
									LastCommunication = DateTime.MinValue,
									LinkNumber = 1,
									IsCurrentInterrogationLink = false
								}
							);
					}
					else
					{
						link2.Delay = station.MinimumCommunicationInterval_2;
						link2.LastCommunication = DateTime.MinValue;
						link2.IsCurrentInterrogationLink = false;
					}
				}
				else
				{
					var link = this.delayDictionnary[station.SiteLabel].FirstOrDefault(x => x.LinkNumber == 0);

					if (link == null)
					{
						this.delayDictionnary[station.SiteLabel]
							.Add(
								new DelayLink()
								{
									Delay = station.MinimumCommunicationInterval_1,
									LastCommunication = DateTime.MinValue,
									LinkNumber = 0,
									IsCurrentInterrogationLink = false
								}
							);
					}
					else
					{
						link.Delay = station.MinimumCommunicationInterval_1;
						link.LastCommunication = DateTime.MinValue;
						link.IsCurrentInterrogationLink = false;
					}

					var link2 = this.delayDictionnary[station.SiteLabel].FirstOrDefault(x => x.LinkNumber == 1);

					if (link2 == null)
					{
						this.delayDictionnary[station.SiteLabel]
							.Add(
								new DelayLink()
								{
									Delay = station.MinimumCommunicationInterval_2,
									LastCommunication = DateTime.MinValue,
									LinkNumber = 1,
									IsCurrentInterrogationLink = false
								}
							);
					}
					else
					{
						link2.Delay = station.MinimumCommunicationInterval_2;
						link2.LastCommunication = DateTime.MinValue;
						link2.IsCurrentInterrogationLink = false;
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the station label is known, the link exists and the seconds
		/// elapsed since LastCommunication are at least Delay. Example: Delay 600, last at 10:00:00
		/// and now 10:05:00 gives 300, which is refused and logged as unavailable until 10:10:00.
		/// An unknown station or link returns false without logging.
		/// </summary>
		private bool CanInterrogate(string plAddress, int linkNumber, string stationName)
		{
			bool canIntertoState = false;
			lock (this.delayLock)
			{
				if (this.delayDictionnary.ContainsKey(stationName))
				{
					var link = this.delayDictionnary[stationName].FirstOrDefault(x => x.LinkNumber == linkNumber);

					if (link != null)
					{
						// The link is flagged as the current interrogation link even when the call
						// is then refused.
						link.IsCurrentInterrogationLink = true;

						// we check that the time elapsed since the last interrogation is > to the minimum delay
						double timeElap = (DateTime.Now - link.LastCommunication).TotalSeconds;

						// A link that has never communicated holds DateTime.MinValue, so the
						// elapsed time is enormous and the check passes.
						if (timeElap >= link.Delay)
						{
							canIntertoState = true;
						}
						else
						{
							// Only links 0 and 1 produce a log line; any other link number is
							// refused silently.
							if (linkNumber == 0)
							{
								LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
									IDCOOPERATEDATATRANSFER,
									string.Format("{0}\tOutgoing call failed, main link is not available until [{1}]",
										stationName,
										link.LastCommunication.AddSeconds(link.Delay)),
									"Equipement",
									SeverityLevel.Info);
							}

							if (linkNumber == 1)
							{
								LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
									IDCOOPERATEDATATRANSFER,
									string.Format("{0}\tOutgoing call failed, secondary link is not available until [{1}]",
										stationName,
										link.LastCommunication.AddSeconds(link.Delay)),
									"Equipement",
									SeverityLevel.Info);
							}
						}
					}
				}
			}
			return canIntertoState;
		}

		/// <summary>
		/// Matches a timer-callback signature: the state object is the PL address, and its maintain
		/// flag is cleared. An unknown address is ignored.
		/// </summary>
		private void CheckStatus(object stateInfo)
		{
			// Callback methode for Maintain time
			string plAddress = (string)stateInfo;
			if (m_minuteMaintain_Running.ContainsKey(plAddress))
			{
				m_minuteMaintain_Running[plAddress] = false;
			}
		}

		/// <summary>
		/// This method is used to process received messages from PL.
		/// </summary>
		private void ReceivingThreadTele()
		{
			// The error code is shared across every message and passed by reference to NotifyTod.
			int errCode = 0;

			// The loop ends only when the state leaves STARTED, and it notices this only after the
			// wait handle below is signaled.
			while (State == AutomateState.STARTED)
			{
				// The queue is drained fully before waiting, so messages enqueued while earlier
				// ones were being processed are still handled.
				while (ReceivingMessagesTeleCount > 0)
				{
					try
					{
						LacbusRtuMsg rtuMsg = m_ReceivingMessagesTele.Dequeue();
						// The RTU form is kept alongside because its connection object supplies
						// the PL address.
						LacbusPcMsg msg = rtuMsg;

						bool increaseMajorCounterValue = false;
						bool connexionReceived = false;

						if (msg.UiMsg != null)
						{
							// A message without a PL address takes the address of the connection
							// it arrived on.
							if (string.IsNullOrEmpty(msg.UiMsg.PLAddress) &&
								!String.IsNullOrEmpty(rtuMsg.PlConnectedObject.PlAddress))
							{
								msg.UiMsg.PLAddress = rtuMsg.PlConnectedObject.PlAddress;
							}

							// Configuration content takes precedence: a message carrying both
							// station configuration and blocs only produces the configuration TOD.
							if (msg.UiMsg.UiConfMsg.StationMsgCount > 0)
							{
								ReceivedConfigurationTOD rcTOD =
									ConvertConfigurationToTOD(msg);

								if (rcTOD != null)
								{
									NotifyTod(ref errCode, msg, increaseMajorCounterValue, connexionReceived, new List<ITOD>() {rcTOD});
								}
							}
							else if (msg.UiMsg.Blocs.Count > 0)
							{
								// Each bloc is converted on its own; a bloc that fails is logged
								// and skipped while the others are still notified.
								foreach (BlocDataMsg blocDataMsg in msg.UiMsg.Blocs)
								{
									var lstTOD = ConvertLacbusPcMsgBlocToTOD(msg.UiMsg,
										blocDataMsg,
										rtuMsg.PlConnectedObject.PlAddress,
										out connexionReceived,
										out increaseMajorCounterValue,
										out errCode);

									if (lstTOD == null)
									{
										string message = string.Format(
											CultureInfo.InvariantCulture,
											RECEIVINGMAPPINGERRORMESSAGE,
											errCode,
											msg.Stream);

										// error with messages mapping
										LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
														IDCOOPERATEDATATRANSFER,
														message,
														"DebugFile",
														SeverityLevel.Error);
										// The log line shows the converter's code; only after
										// logging is errCode replaced by ReceivingMappingError.
										errCode = (int)ComIpDataTransferServiceErrorCode.ReceivingMappingError;
									}
									else
									{
										NotifyTod(ref errCode, msg, increaseMajorCounterValue, connexionReceived, lstTOD);
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
							IDCOOPERATEDATATRANSFER,
							"Exception in the receiving worker thread: " + ex.Message,
							"DebugFile",
							SeverityLevel.Error);

						// A rethrow here ends the thread; otherwise the loop moves on to the next
						// queued message.
						if (ExceptionHandler.HandleException(ex))
						{
							throw;
						}
					}
				}

				m_WaitReceptionTele.WaitOne();
			}
		}

		/// <summary>
		/// On each wake-up while connected, takes the manager's highest-priority action. If its key
		/// is not yet in m_TeleGestionList, it resets PriorityCurrentAction to -1 and maps the key
		/// to the address of the action's first order.
		/// </summary>
		private void SendingThreadTele()
		{
			while (State == AutomateState.STARTED)
			{
				if (this.State != AutomateState.STARTED)
				{
					break;
				}

				if (this.m_IsConnected)
				{
					try
					{
						// Locks are nested in this order: m_lock, the manager's action lock,
						// m_PLConnexionLock, then the action's order-list lock.
						lock (m_lock)
						{
							lock (m_ComIpManager.m_ActionDictionnaryDicLock)
							{
								//Get the KeyValuePair of the action with the highest priority
								KeyValuePair<string, ActionPL> PriorityAction = m_ComIpManager.GetPriorityAction();

								if (PriorityAction.Value != null)
								{
									lock (m_PLConnexionLock)
									{
										// An action whose key is already listed is left untouched.
										if (m_TeleGestionList.Any(x => x.Key == PriorityAction.Key) == false)
										{
											PriorityAction.Value.PriorityCurrentAction = -1;

											#region get next pL addres
											ComIpTransfertObject current = null;
											lock (PriorityAction.Value.m_OrderListLock)
											{
												current = PriorityAction.Value.OrderList.FirstOrDefault();
											}

											// When the order list is empty nothing is recorded,
											// although PriorityCurrentAction has already been set
											// to -1.
											if (current != null)
											{
												m_TeleGestionList.Add(PriorityAction.Key, current.PLinfos.Address);
											}
											#endregion
										}
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
							IDCOOPERATEDATATRANSFER,
							"Exception in the Telegestion send worker thread:" + ex.Message,
							"DebugFile",
							SeverityLevel.Error);

						if (ExceptionHandler.HandleException(ex))
						{
							throw;
						}

					}
				}
				// The thread waits here even when not connected, so each new pass needs a signal.
				m_WaitSendingTele.WaitOne();


			}
		}

		/// <summary>
		/// Every value must hold at least two flags, index 0 for link 0 and index 1 for link 1; a
		/// shorter array throws, and a null dictionary throws at the foreach.
		/// </summary>
		public void UpdateDefaultDictionnary(Dictionary<string, bool[]> defaultDico)
		{
			foreach (KeyValuePair<string, bool[]> dico in defaultDico)
			{
				AddDefaultPLDictionary(dico.Key, 0, dico.Value[0]);
				AddDefaultPLDictionary(dico.Key, 1, dico.Value[1]);
			}
		}

		#region m_ComIpManager Event handler

		/// <summary>
		/// Runs on the manager's side: the message is enqueued before the signal, so the woken
		/// worker finds it in the queue.
		/// </summary>
		private void m_ComIpManager_RaiseRvcMsgEvent(object sender, GenericEventArgs<LacbusRtuMsg> e)
		{
			// mise à jour du message dans la queue de reception
			m_ReceivingMessages.Enqueue(e.Data);

			// trigger reception event
			m_WaitReception.Set();
		}

		private void m_ComIpManager_RaiseRvcMsgTeleEvent(object sender, GenericEventArgs<LacbusRtuMsg> e)
		{
			// mise à jour du message dans la queue de reception
			m_ReceivingMessagesTele.Enqueue(e.Data);

			// trigger reception event
			m_WaitReceptionTele.Set();
		}
		#endregion

		#region IDataTransfer Methods

		/// <summary>
		/// <para>Fonction d' initialisation de l' <b>objectif métier</b> ( les correspondantes entre les <b>TOD</b>
		/// et les trames des <b>PL</b> à transmettre) par fréquence.</para>
		/// <para>C' est un appel de la fonction MappingInitialize de la classe DataConversion du service Conversion.</para>
		/// </summary>
		/// <param name="informationTODTable">Liste des objects TransmissionInformationTOD</param>
		/// <param name="errCode">Il peut prendre les valeurs suivantes:
		///				PC_COM_NO_ERROR si le traitement est OK,
		///				PC_COM_UNINITIALIZE_ERROR si le service n'est pas initialisé,
		///				PC_COM_UNRECOVERABLE_ERROR si erreur de mise en correspondance.
		/// </param>
		/// <returns></returns>
		public bool
			MappingInitialize(
				Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>> informationTODTable,
				out int errCode)
		{
			// The argument is checked before any converter is created.
			if (informationTODTable == null)
			{
				throw new ArgumentNullException("informationTODTable");
			}

			// The converter is created on first use and reused by later calls.
			if (m_DataConversion == null)
			{
				m_DataConversion = new DataConversion();
			}

			// Call to the DataConversion service
			return m_DataConversion.MappingInitialize(informationTODTable, out errCode);
		}

		/// <summary>
		///	Fonction permettant la mise en place du lien avec les PL dans le mode
		/// d' acquisition direct au travers de la plateforme GPRS
		/// </summary>
		/// <param name="errCode">Il peut prendre les valeurs suivantes:
		///				PC_COM_NO_ERROR si le traitement est OK,
		///				PC_COM_UNINITIALIZE_ERROR si le service n'est pas démarré,
		///				PC_COM_UNRECOVERABLE_ERROR si erreur de démarrage LAC.
		/// </param>
		/// <returns></returns>
		public bool StartCommunicationLacBusPC(out int errCode)
		{
			errCode = 0;
			try
			{
				// Only the STARTED state is accepted, so Start must have succeeded first.
				if (m_State != AutomateState.STARTED)
				{
					errCode = (int)ComIpDataTransferServiceErrorCode.UninitializeError;
					return false;
				}

				// The attempt counter is reset before each new connection; a zero code from
				// EstablishConnection means success.
				m_NbTentativesDeConnexion = 0;
				errCode = EstablishConnection();

				return (errCode == 0);
			}
			catch (Exception ex)
			{
				LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
					IDCOOPERATEDATATRANSFER,
					"Exception in StartCommunicationLacBusPC: " + ex.Message,
					"DebugFile",
					SeverityLevel.Error);
				ExceptionHandler.HandleException(ex);
				throw;
			}
		}

		/// <summary>
		///	Fonction permettant l' acquisition des données:
		/// <para>- initialisations des ressources de communication.</para>
		/// <para>- passage dans l' état : DEMARRE.</para>
		/// </summary>
		/// <param name="errCode">Il peut prendre les valeurs suivantes:
		///				PC_COM_NO_ERROR si le service a démarré,
		///				PC_COM_UNINITIALIZE_ERROR si service n'est pas en état initialisé,
		///				ou le code d'erreur de l'initialisation de la connexion.
		/// </param>
		/// <returns></returns>
		public bool Start(out int errCode)
		{
			errCode = 0;
			m_InitializationNumber = 0;
			bool retour = true;

			try
			{
				//test se state
				if (m_State == AutomateState.NOT_INITIALIZED)
				{
					retour = false;
					errCode = (int)ComIpDataTransferServiceErrorCode.ServiceNotInitialized;
					return retour;
				}

				// Handlers are attached before InitializeConnection, so events raised while
				// connecting are already handled.
				m_ComIpManager = new ComIpMng(true);
				m_ComIpManager.CnxEstablishEventHandler += new EventHandler<GenericEventArgs<ConnexionEventArgs>>(CnxEventReceived);
				m_ComIpManager.RaiseRvcMsgEvent += m_ComIpManager_RaiseRvcMsgEvent;
				m_ComIpManager.PlConnectionEvent += ComIpManagerOnPlConnectionEvent;
				m_ComIpManager.S500ConnectionEvent += ComIpManagerOnS500ConnectionEvent;
				m_ComIpManager.PlDisconnectionEvent += ComIpManagerOnPlDisconnectionEvent;
				m_ComIpManager.S500DisconnectionEvent += ComIpManagerOnS500DisconnectionEvent;
				m_ComIpManager.RaiseRvcMsgTeleEvent += m_ComIpManager_RaiseRvcMsgTeleEvent;
				// Passes on the interval that Initialize defaulted to 5 when it was zero.
				m_ComIpManager.m_WaitingTimeBetweenInterrogation = this.m_WaitingTimeBetweenInterrogation;

				// client connection start and associate a local end point
				if (InitializeConnection(out errCode) == false)
				{
					return false;
				}

				// first creation of the thread
				m_SendingThread = new Thread(SendingThread);
				m_ReceivingThread = new Thread(ReceivingThread);
				m_ReceivingThreadTele = new Thread(ReceivingThreadTele);
				m_SendingThreadTele = new Thread(SendingThreadTele);
				m_ScheduleThread = new Thread(ScheduleTreatment);

				// start thread
				m_State = AutomateState.STARTED;

				#region start receiving and sending message on IP redirecting

				m_SendingThread.Start();
				m_SendingThreadTele.Start();
				m_ReceivingThread.Start();
				m_ReceivingThreadTele.Start();

				// Every slot is cleared before the slot tasks begin.
				lock (m_PLConnexionLock)
				{
					for (int i = 0; i < MaxIpDirectTelegestionCnx; i++)
					{
						m_PLConnexion[i] = string.Empty;
					}
				}

				// Starts one pool task per slot index; a limit of 3 starts TeleGestion_DoWork with
				// 0, 1 and 2. Each lambda captures its own Select parameter, so every task gets a
				// distinct index.
				m_AvailableThreads =
					Enumerable.Range(0, this.MaxIpDirectTelegestionCnx)
						.Select(i => Task.Run(() => this.TeleGestion_DoWork(i))).ToArray();

				m_ScheduleThread.Start();

				#endregion

				m_WaitCnxEstablish.Reset();

				// The manager's limits are applied only after the workers are running.
				ManageFrontalDiag(false);
				m_ComIpManager.SetMaximumPlConnected(MaxIpDirectCnx);
				m_ComIpManager.SetTimeOutReceiveData(TimeOutReceiveData);
				m_ComIpManager.SetTimeOutToConnect(TimeOutToConnect);

				m_isStopDmd = false;
			}
			catch (Exception ex)
			{
				LogHandler.Write((int)LogManagerReturnCode.LogManagerSuccess,
					IDCOOPERATEDATATRANSFER,
					"Exception in Start: " + ex.Message,
					"DebugFile",
					SeverityLevel.Error);
				ExceptionHandler.HandleException(ex);
				throw;
			}

			// Reaching here means every step succeeded, so the result is true.
			return retour;
		}

		#endregion
	}
}
