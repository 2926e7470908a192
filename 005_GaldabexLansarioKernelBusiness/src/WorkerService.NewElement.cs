/*
 * Routes each message raised by the communication manager to the OPC UA worker, choosing the work
 * by the message's runtime type: live logical and numeric values, diagnostics, archived values and
 * operating periods. Configuration dates, equipment faults, communication faults with a false
 * value and last-communication dates also drive a startup gate. That gate is shared through
 * m_EquipmentConfig, m_EquipmentConfigDate, m_IsFirstStart and m_UpdateAsked under
 * m_EquipmentConfigLock. Each such message marks its station as reported. Once every station is
 * marked, the worker's equipments are initialised and its session manager started on first start,
 * the update request is cleared, and the stored configuration data of every station is
 * republished.
 */
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using PLLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Linq;

namespace Galdabex.Lansario.Kernel.Business
{		
	public sealed partial class WorkerService
	{
		#region Methods

		#region EventMethods
		/// <summary>
		/// Each type test below is a separate if rather than an else-if chain, so a message is
		/// checked against every group in turn. The handler returns nothing; its effects are the
		/// OPC UA notifications, the debug log and the shared gate fields.
		/// </summary>
		private void CommManager_NewElementArrived(object sender, GenericEventArgs<IMessage> e)
		{
			// Sentinel date: a message whose TimeStamp equals it is published with the current UTC
			// time instead of its own UTC time stamp. The EquipmentFault case writes this value
			// into TimeStamp when a fault is set.
			DateTime defaultDate = new DateTime(2000, 1, 1, 0, 0, 0);

			#region InformationReceived
			if (e.Data is Information)
			{
			#region LogicalInformationReceived
			if (e.Data is LogicalInformation)
			{
				LogicalInformation information = e.Data as LogicalInformation;
				#region ConfigurationReceived
				// A descriptive item whose label equals the name text of the configuration-date
				// enum member counts as a received configuration, so renaming that member changes
				// what matches here.
				if (information.Category == Category.Descriptive && information.Label == EnumEquipmentProperty.Connection_ConfigurationDate.ToString())
				{
					// These notifications run for every configuration message before the gate: the
					// configuration date is sent as both value and time stamp, and the in-progress
					// flag is cleared.
					OpcUaWorker.SetGlobalReceived(true);
					OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONDATE, information.UtcTimeStamp, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
					OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONINPROGRESS, false, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());

					LogHandler.Write(0, LOGID, string.Format("{3}\tNew configuration: name: {0}, value: {1}, date (utc): {2}, equipment: {3}", information.Label, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Info);
					UpdateConfiguration(information.ParentStation.Label);
					// Startup gate: while the worker is on its first start or an update was asked,
					// the message counts its station as reported. Otherwise the else branch below
					// takes the normal path.
					if (m_IsFirstStart || m_UpdateAsked)
					{
						lock (m_EquipmentConfigLock)
						{
							if (m_EquipmentConfig.ContainsKey(information.ParentStation.Label))
							{
								// During an asked update, the first report from a station whose
								// flag is still false calls UpdateEquipments with the first OPC
								// equipment whose Name matches the label. Setting the flag
								// afterwards keeps later reports from the same station from
								// repeating that call. Labels not already in the dictionary are
								// ignored, so they never join the gate.
								if (!m_EquipmentConfig[information.ParentStation.Label] && m_UpdateAsked)
								{
									OpcUaWorker.UpdateEquipments(m_OpcEquipmentList.FirstOrDefault(x => x.Name == information.ParentStation.Label));
								}
								m_EquipmentConfig[information.ParentStation.Label] = true;
							}

							// Keeps the latest message of each known station for the replay below;
							// a label that is not already a key is not added.
							if (m_EquipmentConfigDate.ContainsKey(information.ParentStation.Label))
							{
								m_EquipmentConfigDate[information.ParentStation.Label] = information;
							}


							// All flags true means every station has reported at least once in
							// this round, and on an empty dictionary All is true at once. Example:
							// with stations A and B both false, a report from A leaves B false and
							// nothing more happens. The next report from B completes the set and
							// runs this block once, because the flags it clears then close the
							// gate.
							if (m_EquipmentConfig.All(x => x.Value))
							{
								CommManager.UpdateStationList(m_stationList);
								// Only the first completion initialises the equipment list, starts
								// the session manager and reports Started. A completion after an
								// asked update skips this and only reloads the station list and
								// replays.
								if (m_IsFirstStart)
								{
									m_IsFirstStart = false;
									OpcUaWorker.InitEquipments(m_OpcEquipmentList);
									OpcUaWorker.StartSessionManager();
									WorkerState = EnumWorkerState.Started;
								}

								// With both flags now false, later messages bypass the gate and
								// take their normal paths.
								m_UpdateAsked = false;
								// Replays the stored configuration date, address and serial number
								// of every station. Entries still null, meaning no message was
								// stored for that station, are skipped. The dictionary is read
								// here while the lock is still held.
								foreach (string station in m_EquipmentConfigDate.Keys)
								{
									Information configInfo = m_EquipmentConfigDate[station];
									if (configInfo != null)
									{
										DateTime timeStamp = configInfo.UtcTimeStamp;
										// A stored message that carries the sentinel date is
										// published with the time of the replay rather than its
										// own time.
										if (configInfo.TimeStamp.Equals(defaultDate))
										{
											timeStamp = DateTime.UtcNow;
										}
										OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONDATE, configInfo.UtcTimeStamp, timeStamp, configInfo.ParentStation.SerialNumber.ToString());
										OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, configInfo.ParentStation.Adress, timeStamp, configInfo.ParentStation.SerialNumber.ToString());
										OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, configInfo.ParentStation.SerialNumber, timeStamp, configInfo.ParentStation.SerialNumber.ToString());
									}
								}
							}
						}
					}
					else
					{
						// Outside startup, a new configuration reloads the station list and
						// refreshes only this station's equipment, and only when
						// RestartOnConfigurationReceived is true.
						if (m_Parameters.RestartOnConfigurationReceived == true)
						{
							CommManager.UpdateStationList(m_stationList);
							OpcUaWorker.UpdateEquipments(m_OpcEquipmentList.FirstOrDefault(x => x.Name == information.ParentStation.Label));
						}

						// Saved link-fault states from the context manager are republished,
						// stamped with this message's time. A null result means nothing was saved,
						// and that property is not sent.
						CurrentState conf5 = ContextManager.GetSavedContextForProperties(information.ParentStation.Label, EnumEquipmentProperty.PRIMARYLINKFAULT.ToString());
						CurrentState conf6 = ContextManager.GetSavedContextForProperties(information.ParentStation.Label, EnumEquipmentProperty.SECONDARYLINKFAULT.ToString());
						if (conf5 != null)
						{
							OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.PRIMARYLINKFAULT, conf5.Value, information.UtcTimeStamp,information.ParentStation.SerialNumber.ToString());
						}
						if (conf6 != null)
						{
							OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.SECONDARYLINKFAULT, conf6.Value, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
						}

						// On the normal path address and serial number are sent here; during
						// startup the replay sends them once every station has reported.
						OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, information.ParentStation.Adress, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
						OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, information.ParentStation.SerialNumber, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
					}
				}
				#endregion
				#region DiagnosticReceived
				else if (information.ExtendedInformation is Diagnostic)
				{
					// Diagnostics are examined only when the message is not a configuration date.
					// Functions without a case reach the default and are ignored.
					switch ((information.ExtendedInformation as Diagnostic).Function)
					{
						#region EquipmentFault
						case DiagnosticFunction.EquipmentFault:
							if (information != null && information.ParentStation != null)
							{
								LogHandler.Write(0, LOGID, string.Format("{4}\tEquipment fault: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);

								if (m_IsFirstStart || m_UpdateAsked)
								{
									lock (m_EquipmentConfigLock)
									{
										// The flags are tested again once the lock is held,
										// because another message may have completed the gate and
										// cleared them while this one waited. Without the re-test
										// the completion could run a second time.
										if (m_IsFirstStart || m_UpdateAsked)
										{
											if (m_EquipmentConfig.ContainsKey(information.ParentStation.Label))
											{
												if (!m_EquipmentConfig[information.ParentStation.Label] && m_UpdateAsked)
												{
													OpcUaWorker.UpdateEquipments(m_OpcEquipmentList.FirstOrDefault(x => x.Name == information.ParentStation.Label));
												}
												m_EquipmentConfig[information.ParentStation.Label] = true;
											}

											if (m_EquipmentConfigDate.ContainsKey(information.ParentStation.Label))
											{
												// A set fault stamps the incoming object itself with
												// the sentinel date before it is stored, so both the
												// replay and the EQUIPMENTFAULT notification below
												// use the current time. Example: a fault set at
												// 10:00 UTC, received during first start for a known
												// station, is published with the moment of handling
												// instead of 10:00.
												if (information.Value)
												{
													information.TimeStamp = new DateTime(2000, 1, 1, 0, 0, 0);
												}
												m_EquipmentConfigDate[information.ParentStation.Label] = information;
											}

											if ((m_EquipmentConfig.All(x => x.Value)))
											{
												CommManager.UpdateStationList(m_stationList);
												if (m_IsFirstStart)
												{
													m_IsFirstStart = false;
													OpcUaWorker.InitEquipments(m_OpcEquipmentList);
													OpcUaWorker.StartSessionManager();
													WorkerState = EnumWorkerState.Started;
												}

												m_UpdateAsked = false;
												foreach (string station in m_EquipmentConfigDate.Keys)
												{
													Information configInfo = m_EquipmentConfigDate[station];
													if (configInfo != null)
													{
														DateTime stime = configInfo.UtcTimeStamp;
														if (configInfo.TimeStamp.Equals(defaultDate))
														{
															stime = DateTime.UtcNow;
														}
														OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONDATE, configInfo.TimeStamp, stime, configInfo.ParentStation.SerialNumber.ToString());
														OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, configInfo.ParentStation.Adress, stime,configInfo.ParentStation.SerialNumber.ToString());
														OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, configInfo.ParentStation.SerialNumber, stime, configInfo.ParentStation.SerialNumber.ToString());
													}
												}
											}										
										}
									}
								}

								// The fault's own UTC time is used unless its TimeStamp holds the
								// sentinel, which is the case after the stamping above or when the
								// message arrived with that date.
								DateTime timeStamp1 = information.UtcTimeStamp;
								if (information.TimeStamp.Equals(defaultDate))
								{
									timeStamp1 = DateTime.UtcNow;
								}
								OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.EQUIPMENTFAULT, information.Value, timeStamp1, information.ParentStation.SerialNumber.ToString());

								// Station items are marked bad quality only for a set fault and
								// only when BadQualityOnCommunicationFailure is true; clearing a
								// fault leaves item quality untouched in this handler.
								if (information.Value && m_Parameters.BadQualityOnCommunicationFailure == true)
								{
									SetBadQualityToEquipmentItems(information.ParentStation.Adress, information.ParentStation.SerialNumber.ToString());
								}
							}
							break;
						#endregion
						#region CommunicationFault
						// A false value runs the startup gate and resets the call state before the
						// communication state is published; a true value only publishes
						// COMMUNICATIONSTATE.
						case DiagnosticFunction.CommunicationFault:
							LogHandler.Write(0, LOGID, string.Format("{4}\tCommunication state: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
							if (!information.Value)
							{
								if (m_IsFirstStart || m_UpdateAsked)
								{
									lock (m_EquipmentConfigLock)
									{
										if (m_IsFirstStart || m_UpdateAsked)
										{
											if (m_EquipmentConfig.ContainsKey(information.ParentStation.Label))
											{
												if (!m_EquipmentConfig[information.ParentStation.Label] && m_UpdateAsked)
												{
													OpcUaWorker.UpdateEquipments(m_OpcEquipmentList.FirstOrDefault(x => x.Name == information.ParentStation.Label));
												}
												m_EquipmentConfig[information.ParentStation.Label] = true;
											}

											if (m_EquipmentConfigDate.ContainsKey(information.ParentStation.Label))
											{
												m_EquipmentConfigDate[information.ParentStation.Label] = information;
											}

											if (m_EquipmentConfig.All(x => x.Value))
											{
												CommManager.UpdateStationList(m_stationList);
												if (m_IsFirstStart)
												{
													m_IsFirstStart = false;
													OpcUaWorker.InitEquipments(m_OpcEquipmentList);
													OpcUaWorker.StartSessionManager();
													WorkerState = EnumWorkerState.Started;
												}

												m_UpdateAsked = false;
												foreach (string station in m_EquipmentConfigDate.Keys)
												{
													Information configInfo = m_EquipmentConfigDate[station];
													if (configInfo != null)
													{
														DateTime stime = configInfo.UtcTimeStamp;
														if (configInfo.TimeStamp.Equals(defaultDate))
														{
															stime = DateTime.UtcNow;
														}
														OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONDATE, configInfo.UtcTimeStamp, stime, configInfo.ParentStation.SerialNumber.ToString());
														OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, configInfo.ParentStation.Adress, stime, configInfo.ParentStation.SerialNumber.ToString());
														OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, configInfo.ParentStation.SerialNumber, stime, configInfo.ParentStation.SerialNumber.ToString());
													}
												}
											}
										}
									}
								}

								// The call-failed and call-timeout flags are stamped with the
								// current time, while the retry count, serial number and address
								// take the message's own UTC time.
								OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.CALLFAILED, false, DateTime.UtcNow, information.ParentStation.SerialNumber.ToString());
								OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.CALLTIMEOUT, false, DateTime.UtcNow, information.ParentStation.SerialNumber.ToString());
								OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.CALLRETRYCOUNT, 0, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
								OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, information.ParentStation.SerialNumber, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
								OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, information.ParentStation.Adress, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
								// The connection is over: the asked flags and the connection duration go back to rest.
								OpcUaWorker.AskConnectionEnded(information.ParentStation.Label, information.ParentStation.Adress, information.ParentStation.SerialNumber.ToString());
							}
							// Sent for both values; when the value is false it follows the resets
							// and the connection-ended request above.
							OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.COMMUNICATIONSTATE, information.Value, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
							break;
						#endregion
						#region IPFault
						// This case uses no station: the value goes to SetDefaultIP, and the log
						// line repeats the label at its start.
						case DiagnosticFunction.IPFault:
							LogHandler.Write(0, LOGID, string.Format("{0}\tIP fault: name: {0}, value: {1}, date (utc): {2}", information.Label, information.Value, information.UtcTimeStamp), "DebugFile", SeverityLevel.Debug);
							OpcUaWorker.SetDefaultIP(information.Value);
							break;
						#endregion
						#region LinkFaults
						// Besides its own state, a primary link fault also clears the
						// configuration-in-progress flag; the secondary link case below does not.
						case DiagnosticFunction.PrimaryLinkFault:
							LogHandler.Write(0, LOGID, string.Format("{4}\tPrimary link fault: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
							OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.PRIMARYLINKFAULT, information.Value, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
							OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONINPROGRESS, false, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
							break;
						case DiagnosticFunction.SecondaryLinkFault:
							LogHandler.Write(0, LOGID, string.Format("{4}\tSecondary link fault: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
							OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.SECONDARYLINKFAULT, information.Value, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
							break;
						#endregion
						default:
							break;
					}
				}
				#endregion
				else
				{
					// Any other logical item is a live value, addressed by its number in the
					// station and sent with its own UTC time.
					LogHandler.Write(0, LOGID, string.Format("{4}\tLogical current status: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
					// The PL lock state is reduced to a boolean, true only for Locked.
					OpcUaWorker.NotifyCurrentState(information.ParentStation.Label, information.ParentStation.Adress, information.ParentStation.SerialNumber.ToString(), information.NumberInStation, information.Value, information.UtcTimeStamp,information.IsPLLocked == PLLockState.Locked ? true : false, false);
				}
			}
			#endregion

			#region NumericalInformationReceived
			// Numeric messages follow the logical pattern, but only the last-communication date is
			// treated as descriptive. Every other numeric item goes to NotifyCurrentState.
			if (e.Data is NumericInformation)
			{
				NumericInformation information = e.Data as NumericInformation;
				#region ConfigurationReceived
				if (information.Category == Category.Descriptive && information.Label == EnumEquipmentProperty.Connection_Date.ToString())
				{
					LogHandler.Write(0, LOGID, string.Format("{4}\tDate of last communication: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
					// Same startup gate as for configuration dates, with the flags tested again
					// under the lock. The stored numeric message is later read by the replay as
					// Information.
					if (m_IsFirstStart || m_UpdateAsked)
					{
						lock(m_EquipmentConfigLock)
						{
							if (m_IsFirstStart || m_UpdateAsked)
							{
								if (m_EquipmentConfig.ContainsKey(information.ParentStation.Label))
								{
									if (!m_EquipmentConfig[information.ParentStation.Label] && m_UpdateAsked)
									{
										OpcUaWorker.UpdateEquipments(m_OpcEquipmentList.FirstOrDefault(x => x.Name == information.ParentStation.Label));
									}
									m_EquipmentConfig[information.ParentStation.Label] = true;
								}

								if (m_EquipmentConfigDate.ContainsKey(information.ParentStation.Label))
								{
									m_EquipmentConfigDate[information.ParentStation.Label] = information;
								}


								if (m_EquipmentConfig.All(x => x.Value))
								{
									CommManager.UpdateStationList(m_stationList);
									if (m_IsFirstStart)
									{
										m_IsFirstStart = false;
										OpcUaWorker.InitEquipments(m_OpcEquipmentList);
										OpcUaWorker.StartSessionManager();
										WorkerState = EnumWorkerState.Started;
									}

									m_UpdateAsked = false;
									foreach (string station in m_EquipmentConfigDate.Keys)
									{
										Information configInfo = m_EquipmentConfigDate[station];
										if (configInfo != null)
										{
											DateTime timeStamp = configInfo.UtcTimeStamp;
											if (configInfo.TimeStamp.Equals(defaultDate))
											{
												timeStamp = DateTime.UtcNow;
											}
											OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.CONFIGURATIONDATE, configInfo.UtcTimeStamp, timeStamp, configInfo.ParentStation.SerialNumber.ToString());
											OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, configInfo.ParentStation.Adress, timeStamp, configInfo.ParentStation.SerialNumber.ToString());
											OpcUaWorker.NotifyEquipmentState(configInfo.ParentStation.Label, configInfo.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, configInfo.ParentStation.SerialNumber, timeStamp, configInfo.ParentStation.SerialNumber.ToString());
										}
									}
								}								
							}
						}
					}

					// These three notifications run on every last-communication message, whether
					// or not the gate was open. The date is sent with the message's UTC time as
					// both value and stamp.
					OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.LASTCOMMUNICATIONDATE, information.UtcTimeStamp, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
					OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.ADDRESS, information.ParentStation.Adress, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
					OpcUaWorker.NotifyEquipmentState(information.ParentStation.Label, information.ParentStation.Adress, EnumEquipmentProperty.SERIALNUMBER, information.ParentStation.SerialNumber, information.UtcTimeStamp, information.ParentStation.SerialNumber.ToString());
				}
				#endregion
				else
				{
					LogHandler.Write(0, LOGID, string.Format("{4}\tNumerical current status: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Label, information.NumberInStation, information.Value, information.UtcTimeStamp, information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
					// Same reduction of the PL lock state to a boolean as for logical values.
					OpcUaWorker.NotifyCurrentState(information.ParentStation.Label, information.ParentStation.Adress, information.ParentStation.SerialNumber.ToString(), information.NumberInStation, information.Value, information.UtcTimeStamp, information.IsPLLocked == PLLockState.Locked ? true : false, false);
				}
			}
			#endregion
			} 
			#endregion
								
			#region ArchivedInformationReceived
			// Archived values carry their own value and UTC date, but take the station and item
			// number from the Information they refer to. Both kinds go to AddHistoricalData rather
			// than to the current state.
			if (e.Data is ArchivedInformation)
			{
				#region ArchivedLogicalInformationReceived
				if (e.Data is ArchivedLogicalInformation)
				{
					ArchivedLogicalInformation information = e.Data as ArchivedLogicalInformation;
					LogHandler.Write(0, LOGID, string.Format("{4}\tLogical time-stamped value: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Information.Label, information.Information.NumberInStation, information.Value, information.UtcDate, information.Information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);

					OpcUaWorker.AddHistoricalData(information.Information.ParentStation.Label, information.Information.ParentStation.Adress, information.Information.NumberInStation, information.Value, information.UtcDate, information.Information.ParentStation.SerialNumber.ToString());
				}
				#endregion
				#region ArchivedNumericInformationReceived
				if (e.Data is ArchivedNumericInformation)
				{
					ArchivedNumericInformation information = e.Data as ArchivedNumericInformation;
					LogHandler.Write(0, LOGID, string.Format("{4}\tNumerical time-stamped value: name: {0}, number: {1}, value: {2}, date (utc): {3}, equipment: {4}", information.Information.Label, information.Information.NumberInStation, information.Value, information.UtcDate, information.Information.ParentStation.Label), "DebugFile", SeverityLevel.Debug);
					OpcUaWorker.AddHistoricalData(information.Information.ParentStation.Label, information.Information.ParentStation.Adress, information.Information.NumberInStation, information.Value, information.UtcDate, information.Information.ParentStation.SerialNumber.ToString());
				}
				#endregion
			}
			#endregion

			#region PeriodParamReceived
			// Operating parameters are turned into text: a weekly plan goes to NotifyTimePeriod
			// and an annual period to NotifyUniversalPeriod. Any other parameter type is only
			// logged.
			if (e.Data is ExploitationParameter)
			{
				ExploitationParameter information = e.Data as ExploitationParameter;
				LogHandler.Write(0, LOGID, string.Format("{3}\tReceipt of operating parameter: name: {0}, number: {1}, date (utc): {2}, equipment: {3}", information.Label, information.NumberInStation, information.UtcTimeStamp, information.Station.Label), "DebugFile", SeverityLevel.Debug);

				if (information is WeeklyPeriod)
				{
					string finalsTRING = "";
					#region WEEKLY_PERIOD(WorkPlan) for BsP

					#region Setting a generic period format D_H-H
					WeeklyPeriod info = information as WeeklyPeriod;
					// Counter1 numbers the days from 1 and Counter numbers the slices within a day
					// from 1; together they choose the separator after each slice.
					int Counter1 = 1; //1->7 instead of 0->6
					if (info != null)
					{
						foreach (WPDay day in info.WeeklyPeriodDays)
						{
							int Counter = 1;
							foreach (WPTimeSlice timeSlice in day.WeeklyPeriodTimeSlices)
							{
								LogHandler.Write(0, LOGID, $"WPTimeSlice (StartTime = {timeSlice.StartTime}, EndTime = {timeSlice.EndTime})", "DebugFile", SeverityLevel.Debug);
								finalsTRING += timeSlice.StartTime.ToString(@"hh\:mm");
								finalsTRING += "-";
								finalsTRING += timeSlice.EndTime.ToString(@"hh\:mm");
								// Slices 1 to 3 of a day are followed by a comma, and a fourth or
								// later slice by a semicolon, except on day 7 or later, where
								// nothing is added. Example for a day with four slices:
								// "08:00-12:00,13:00-17:00,18:00-19:00,20:00-21:00;". A day with
								// fewer than four slices ends on a comma and gets no semicolon.
								if (Counter < 4)
									finalsTRING += ",";
								else
									if (Counter1 < 7)
									finalsTRING += ";";
								Counter++;
							}
							Counter1++;
						}
					}
					#endregion
					// The whole week is sent as one string. When the plan has no days the string
					// stays empty.
					OpcUaWorker.NotifyTimePeriod(information.Station.Label, information.Station.Adress, information.Station.SerialNumber.ToString(), information.NumberInStation, finalsTRING, information.UtcTimeStamp, false);

					#endregion
				}
				else if (information is AnnualPeriod)
				{
					#region ANNUAL_PERIOD(UniversalPeriod) for BsP

					#region Setting a generic period format D/M H:M-D/M H:M
					AnnualPeriod info = information as AnnualPeriod;
					// Each field is zero-padded to two digits. Example: StartDay 3, StartMonth 7,
					// StartHour 8, StartMinute 5, StopDay 15, StopMonth 9, StopHour 18, StopMinute
					// 30 give "03/07 08:05-15/09 18:30".
					string retString = string.Format("{0:00}/{1:00} {2:00}:{3:00}-{4:00}/{5:00} {6:00}:{7:00}", info.StartDay, info.StartMonth, info.StartHour, info.StartMinute, info.StopDay, info.StopMonth, info.StopHour, info.StopMinute);

					#endregion
					// The annual period is sent as one formatted string, stamped with the
					// parameter's UTC time.
					OpcUaWorker.NotifyUniversalPeriod(information.Station.Label, information.Station.Adress, information.Station.SerialNumber.ToString(), information.NumberInStation, retString, information.UtcTimeStamp, false);

					#endregion
				}
			}
			#endregion

		}
		#endregion

		#endregion Methods
	}
}
