/*
 * Runs the worker's start-up sequence. It loads the log level, checks the option key, reads the
 * configuration, and seeds per-device state maps. It then initializes, wires and starts the
 * communication manager and the OPC UA worker, and starts the file watchers and the state service.
 * If the key check, the configuration read, the parameters or the equipment list fail, it raises
 * Stopping and returns. If the OPC UA worker fails to start, it stops the communication manager
 * and calls InternalStop. Each device either reuses existing csv configuration files or gets a
 * configuration read request, and the state becomes Started only when every non-supervisor device
 * is configured. A background thread rechecks the option key every six hours while the state is
 * Starting or Started.
 */
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Application.Kernel.Kernel.Business;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Threading;

namespace Galdabex.Lansario.Kernel.Business
{
    public sealed partial class WorkerService
    {
        #region méthodes
        /// <summary>
        /// Starts the worker and retrieves parameters.
        /// </summary>
        public void Start(EnumWorkerStarMode StartMode)
        {
            // An exception escaping any step below is logged with its whole inner-exception chain
            // and then swallowed. In that case Start returns without raising Stopping, and
            // WorkerState keeps whatever value it was last given.
            try
            {
                // This state keeps InternetVerification_DoWork looping even when the final
                // readiness check never moves the worker to Started.
                WorkerState = EnumWorkerState.Starting;

                // Attached before the configuration is read, so the deletion handler is in place
                // for the rest of the start-up sequence.
                ConfigurationBusiness.m_ConfigDeleted += Configuration_Changed;

                // KERNEL-143 - #02
                m_TraceLevel = ConfigurationBusiness.LoadLogsLevel();
                // The stored log level is applied before the first LogHandler.Write, so start-up
                // messages follow it. The switch on m_Parameters.TraceLevel further down replaces
                // the severity once the parameters are read.
                ConfigureLogs();

                if (StartMode == EnumWorkerStarMode.ByWatchdogSafeMode)
                {
                    // Safe mode is the only start mode that removes the context files before
                    // initialization. The other modes differ only in the message and severity they
                    // log.
                    RemoveAllCtxFile();
                    LogHandler.Write(0, LOGID, "All\tStart-up on watchdog request: Initialization without recovery file and without context file", "Superviseur", SeverityLevel.High);
                }
                else if (StartMode == EnumWorkerStarMode.ByWatchdog)
                {
                    LogHandler.Write(0, LOGID, "All\tStart-up on watchdog request: Initialization. ", "Superviseur", SeverityLevel.Medium);
                }
                else if (StartMode == EnumWorkerStarMode.BySystray)
                {
                    LogHandler.Write(0, LOGID, "All\tStart-up on user request: Initialization. ", "Superviseur", SeverityLevel.Medium);
                }
                else
                {
                    LogHandler.Write(0, LOGID, "All\tStart-up: Initialization. ", "Superviseur", SeverityLevel.Medium);
                }

                // KERNEL-177 - #04 - KEY FILE
                if (!GetOptions())
                {
                    // The key check aborts before any configuration is read. Stopping is raised
                    // with null event arguments, so its handlers must accept a null argument.
                    LogHandler.Write(0, LOGID, "All\tStop: Invalid protection key. ", "Superviseur", SeverityLevel.High);

                    Stopping?.Invoke(this, null); // OK
                    return;
                }

                // RAZ des dates des équipements supprimés
                LogHandler.Write(0, LOGID, "Removal of the data from devices deleted at the last modification of the configuration file...", "Configuration", SeverityLevel.Verbose);
                // The deletion file is processed before LoadConfiguration runs, so data from
                // removed devices is cleared before the new device list is built.
                LoadEquipmentDeletionFile();

                LogHandler.Write(0, LOGID, string.Format("OPC UA server {0}", KernelVersion()), "Configuration", SeverityLevel.Medium);

                LogHandler.Write(0, LOGID, "Reading configuration file...", "Configuration", SeverityLevel.Verbose);

                bool hasConfigFileError;
                try
                {
                    // The Log folder sits next to the executing assembly, and the path is joined
                    // with a literal backslash separator.
                    string configPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Log\";

                    // The previous configuration log is deleted only when it exists and is not
                    // locked. A locked file is left in place instead of letting File.Delete throw.
                    if (File.Exists(configPath + CONFIGURATIONLOGFILE)
                        && !IsFileLocked(string.Concat(configPath, CONFIGURATIONLOGFILE)))
                    {
                        File.Delete(configPath + CONFIGURATIONLOGFILE);
                    }
                    // The returned flag reports errors that did not prevent loading, and it is
                    // passed on to OpcUaWorker.Init. Only an exception from this block stops the
                    // worker.
                    hasConfigFileError = ConfigurationBusiness.LoadConfiguration();
                    Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [WorkerService] Reading configuration file OK" + (hasConfigFileError ? " with errors" : ""));

                    LogHandler.Write(0, LOGID, string.Format("Reading configuration file OK"), "Configuration", Galdabex.Lansario.Framework.Logger.SeverityLevel.Low);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [WorkerService] Reading configuration file KO");
                    LogHandler.Write(0, LOGID, string.Format("Reading configuration file KO"), "Configuration", Galdabex.Lansario.Framework.Logger.SeverityLevel.High);

                    Stopping?.Invoke(this, null);

                    return;
                }

                // Without general parameters nothing below can be configured, so the worker stops
                // here.
                m_Parameters = ConfigurationBusiness.GetParameters();
                if (m_Parameters == null)
                {
                    LogHandler.Write(0, LOGID, "Stopping the server: General parameters unread", "Superviseur", SeverityLevel.High);
                    Stopping?.Invoke(this, null);
                    return;
                }

                // The configuration's levels (Error, Warning, Information, Verbose) map in order
                // onto Low, Medium, High and the most detailed severity.
                switch (m_Parameters.TraceLevel)
                {
                    // A trace level outside these four cases leaves the severity that
                    // ConfigureLogs set unchanged.
                    case EnumTraceLevel.Error:
                        LogHandler.m_SeverityLevel = SeverityLevel.Low;
                        break;

                    case EnumTraceLevel.Warning:
                        LogHandler.m_SeverityLevel = SeverityLevel.Medium;
                        break;

                    case EnumTraceLevel.Information:
                        LogHandler.m_SeverityLevel = SeverityLevel.High;
                        break;

                    case EnumTraceLevel.Verbose:
                        LogHandler.m_SeverityLevel = SeverityLevel.Verbose;
                        break;
                }


                // Comparing with true turns a null nullable value into false, so a missing setting
                // disables the option.
                ValueDataSource.SendGoodMoreData = m_Parameters.SendGoodMoreData == true;



                m_EquipmentList = ConfigurationBusiness.GetEquipments();
                if (m_EquipmentList == null)
                {
                    LogHandler.Write(0, LOGID, "Stopping the server: Equipments parameters unread", "Superviseur", SeverityLevel.High);
                    Stopping?.Invoke(this, null);
                    return;
                }
                // Each non-supervisor device is reset to "not configured" with no configuration
                // date, whether its name is new or already known, so a repeated Start keeps no
                // stale flags. Supervisors are never added, so the later All check over
                // m_EquipmentConfig ignores them.
                foreach (Equipment eqp in m_EquipmentList)
                {
                    if (eqp.Type != EnumEquipmentType.Supervisor)
                    {
                        // m_EquipmentConfig is touched under m_EquipmentConfigLock here, in the
                        // csv pass and in the final readiness check. m_EquipmentConfigDate is
                        // updated without the lock.
                        lock (m_EquipmentConfigLock)
                        {
                            if (!m_EquipmentConfig.ContainsKey(eqp.Name))
                            {
                                m_EquipmentConfig.Add(eqp.Name, false);
                            }
                            else
                            {
                                m_EquipmentConfig[eqp.Name] = false;
                            }
                        }

                        if (!m_EquipmentConfigDate.ContainsKey(eqp.Name))
                        {
                            m_EquipmentConfigDate.Add(eqp.Name, null);
                        }
                        else
                        {
                            m_EquipmentConfigDate[eqp.Name] = null;
                        }
                    }
                }


                // Both configuration events are attached only after the equipment maps have been
                // seeded.
                ConfigurationBusiness.ConfigurationChanged += ConfigurationBusiness_ConfigurationChanged;

                // KERNEL-200
                ConfigurationBusiness.AvailableConfiguration += ConfigurationBusiness_AvailableConfiguration;

                // The OPC list holds one converted entry for every equipment, supervisors
                // included, in the same order as m_EquipmentList.
                m_OpcEquipmentList = new List<OpcEquipment>();
                foreach (Equipment eq in m_EquipmentList)
                {
                    m_OpcEquipmentList.Add(Converter.EquipmentToOPCEquipment(eq));
                }

                // The station list is emptied before InitConfigurationFirstStart runs. The same
                // list instance is then given to the communication manager through
                // commManagerInit, so both share it.
                m_stationList.Clear();

                InitConfigurationFirstStart(true);

                CommManager = new CommunicationManager();
                // Each .Value read on a nullable parameter throws when that setting is absent. The
                // outer catch then logs the exception and Start ends without raising Stopping.
                CommunicationParameters commPara = new CommunicationParameters();
                {
                    commPara.MaxIncomingIPConnection = m_Parameters.MaxIncomingIPConnection.Value;
                    commPara.MaxOutgoingIPConnection = m_Parameters.MaxOutgoingIPConnection.Value;
                    commPara.TimeOutReceiveData = m_Parameters.FrameTimeout.Value;
                    commPara.AckAlarm = m_Parameters.AckAlarm.Value;
                    commPara.AuthenticationMethod = m_Parameters.AuthenticationMethod;
                    commPara.Certificate = m_Parameters.Certificate;
                    commPara.Password = m_Parameters.Password;
                    commPara.IdentifyBySerialNumber = m_Parameters.IdentifyBySerialNumber.Value;
                    commPara.InactivityTime = m_Parameters.InactivityTime.Value;
                    commPara.IPTestPeriod = m_Parameters.IPTestPeriod.Value;
                    commPara.MaxHistoFrames = m_Parameters.MaxHistoFrames.Value;
                    commPara.NbFrameTry = m_Parameters.NbFrameTry.Value;
                    commPara.PCNumber = m_Parameters.PCNumber.Value;
                    commPara.PortNumber = m_Parameters.PortNumber;
                    commPara.PortNumberSecure = m_Parameters.PortNumberSecure.Value;
                    commPara.SetDateTime = m_Parameters.SetDateTime;
                    commPara.TimeBetweenInterrogation = m_Parameters.InactivityTime.Value;
                    commPara.TimeOutToConnect = m_Parameters.ConnectionTimeout.Value;
                }
                ComManagerInitObject commManagerInit = new ComManagerInitObject()
                {
                    InfoList = infoListManager.InfoList,
                    ExpParamList = m_ExpParamList,
                    StationList = m_stationList,
                    CommunicationParameters = commPara,
                    IPAddresses = new IPAddresses()
                };


                // The addresses are copied one by one into a new array. When the parameter list is
                // null, IPAddresses.IPAddress stays unset.
                if (m_Parameters.IPAddresses != null)
                {
                    commManagerInit.IPAddresses.IPAddress = new string[m_Parameters.IPAddresses.Count()];

                    for (int i = 0; i < m_Parameters.IPAddresses.Count(); i++)
                    {
                        commManagerInit.IPAddresses.IPAddress[i] = m_Parameters.IPAddresses[i];
                    }
                }

                // The handlers are attached after Initialize and before Start.
                CommManager.Initialize(commManagerInit);

                CommManager.NewElementArrived += CommManager_NewElementArrived;
                CommManager.ArchivesTreatmentFinished += CommManager_ArchivesTreatmentFinished;
                CommManager.NoInterrogationDelay += CommManager_InterrogationDelayNotGood;
                CommManager.ResetConfigurationRead += CommManager_ResetConfigurationRead;
                CommManager.Start();
                LogHandler.Write(0, LOGID, string.Format("CommunicationManager initialized and started"), "DebugFile", SeverityLevel.Low);

                List<OpcClient> listClient = new List<OpcClient>();
                List<OpcEndPoint> listEp = new List<OpcEndPoint>();

                // A client that fails conversion is skipped without logging, so one bad entry
                // shortens the list instead of stopping the start-up.
                foreach (ClientId client in m_Parameters.Clients)
                {
                    OpcClient c;

                    try
                    {
                        c = Converter.ClientIdToOPCClient(client);
                    }
                    catch
                    {
                        continue;
                    }
                    listClient.Add(c);
                }

                // Endpoints follow the same rule: any endpoint whose conversion throws is dropped
                // without logging.
                foreach (EndPoint ep in m_Parameters.Endpoints)
                {
                    OpcEndPoint point;

                    try
                    {
                        point = Converter.EndPointToOPCEndPoint(ep);
                    }
                    catch
                    {
                        continue;
                    }
                    listEp.Add(point);
                }

                // Splitting on ';' keeps empty parts, so "a;;b" gives three entries: "a", "", "b".
                // An empty or null setting gives an empty list.
                List<string> AlternativeDomains = new List<string>();
                if (!string.IsNullOrEmpty(m_Parameters.AlternativeDomains))
                    AlternativeDomains.AddRange(m_Parameters.AlternativeDomains.Split(';'));

                OpcUaWorker.Init(m_Parameters.HistoNotifDelay.Value,
                    m_Parameters.Redundancy,
                    listClient,
                    listEp,
                    hasConfigFileError,
                    m_Parameters.IdentifyBySerialNumber.Value,
                    m_Parameters.UserIdentityTokens.ToList(),
                    m_Parameters.TraceLevel.ToString(),
                    m_Parameters.SaveContextDelay, AlternativeDomains, m_Parameters.MaxClientConnection, // KERNEL-135
                    (uint)m_Parameters.MaxSessionTimeout, false);

                OpcUaWorker.ConnexionAsked += OpcUaWorker_ConnexionAsked;
                OpcUaWorker.ExploitationParametersAsked += OpcUaWorker_ExploitationParametersAsked;
                OpcUaWorker.ConfigurationReadAsked += OpcUaWorker_ConfigurationReadAsked;
                OpcUaWorker.ClientContextChanged += OpcUaWorker_ClientContextChanged;
                OpcUaWorker.OrderAsked += OpcUaWorker_OrderAsked;
                // The handlers and the equipment list are set on the OPC UA worker before its
                // Start call.
                OpcUaWorker.SetEquipementList(m_OpcEquipmentList);

                // Only after a successful start are the maximum date, DL, PL and version, and the
                // upload flag, read from m_InfoManager and pushed as the control key. On failure
                // the communication manager is stopped and InternalStop runs, with no Stopping
                // event raised here.
                if (OpcUaWorker.Start())
                {
                    LogHandler.Write(0, LOGID, string.Format("OPCUAManager initialized and started"), "DebugFile", SeverityLevel.Low);

                    DateTime maxDate = m_InfoManager.GetMaxDate();
                    string maxDL = m_InfoManager.GetMaxDL();
                    string maxPL = m_InfoManager.GetMaxPL();
                    string maxVersion = m_InfoManager.GetMaxVersion();
                    bool upload = m_InfoManager.GetUploadDLConfiguration();

                    OpcUaWorker.UpdateControlKeyFromOptions(maxDate,
                         maxDL,
                         maxPL,
                         maxVersion,
                         upload);
                }
                else
                {
                    LogHandler.Write(0, LOGID, string.Format("OPCUAManager can't start"), "DebugFile", SeverityLevel.High);
                    CommManager.Stop(true);
                    InternalStop(false);
                    return;
                }

                // A failure of either watcher is only logged, and start-up continues without file
                // observation.
                if (!ConfigurationBusiness.StartWatching())
                {
                    LogHandler.Write(0, LOGID, string.Format("Configuration file observation failed"), "DebugFile", SeverityLevel.Medium);
                }
                else
                {
                    LogHandler.Write(0, LOGID, string.Format("Configuration file observation started"), "DebugFile", SeverityLevel.Low);
                }

                if (!ConfigurationBusiness.StartConfigurationWatching())
                {
                    LogHandler.Write(0, LOGID, string.Format("Datalogger Configuration file observation failed"), "DebugFile", SeverityLevel.Medium);
                }
                else
                {
                    LogHandler.Write(0, LOGID, string.Format("Datalogger Configuration file observation started"), "DebugFile", SeverityLevel.Low);
                }

                // The watchdog settings come from the parameters. A failed StateService start is
                // logged and does not stop the worker.
                if (!StateService.Start(m_Parameters.WatchdogLifeDelay, m_Parameters.WatchdogLifeNbLost))
                {
                    LogHandler.Write(0, LOGID, string.Format("Starting StateService failed"), "DebugFile", SeverityLevel.Medium);
                }
                else
                {
                    LogHandler.Write(0, LOGID, string.Format("StateService started"), "DebugFile", SeverityLevel.Low);
                }

                // Initialisation du scrutation par réseau des PL
                Dictionary<string, bool[]> readTimePLNetworkInterrogator = new Dictionary<string, bool[]>();
                // Each PL station that is not an induction loop and has PL support gets two flags.
                // Index 0 is automatic polling and index 1 is quarter-hour synchronization, both
                // read from the saved context. A missing saved value counts as true. For example,
                // a saved auto flag of false with no synchronization entry gives {false, true].
                // When labels repeat, the later station overwrites the earlier values.
                foreach (Station s in m_stationList)
                {
                    if (s is PLStation)
                    {
                        if (s.EquipmentType != EquipmentType.InductionLoop.ToString() && (s as PLStation).PLSupport.Count > 0) // KERNEL-256 - #05 - issue with equipmentType being a string
                        {
                            CurrentState state_isInterogationPLNetworkAuto = ContextManager.GetSavedContextForProperties(s.Label, EnumEquipmentProperty.IsInterogationPLNetworkAuto.ToString());
                            CurrentState state_isInterogationPLNetworkSynchronized = ContextManager.GetSavedContextForProperties(s.Label, EnumEquipmentProperty.IsInterogationPLNetworkSynchronized.ToString());

                            if (!readTimePLNetworkInterrogator.ContainsKey(s.Label))
                            {
                                readTimePLNetworkInterrogator.Add(s.Label,
                                    new bool[] { state_isInterogationPLNetworkAuto == null || (bool)state_isInterogationPLNetworkAuto.Value , // Scrutation automatique activée
                                    state_isInterogationPLNetworkSynchronized == null || (bool)state_isInterogationPLNetworkSynchronized.Value }); // Synchronisation au quart d'heure
                            }
                            else
                            {
                                readTimePLNetworkInterrogator[s.Label][0] = state_isInterogationPLNetworkAuto == null || (bool)state_isInterogationPLNetworkAuto.Value;
                                readTimePLNetworkInterrogator[s.Label][1] = state_isInterogationPLNetworkSynchronized == null || (bool)state_isInterogationPLNetworkSynchronized.Value;
                            }
                        }
                    }
                }
                // The default dictionary is pushed only when at least one PL station qualified.
                if (readTimePLNetworkInterrogator.Count > 0)
                {
                    CommManager.UpdateDefaultDictionnary(readTimePLNetworkInterrogator);
                }

                // The thread object is created only when none exists yet. It is then named and
                // started.
                if (m_WorkerDateVerification == null)
                {
                    m_WorkerDateVerification = new Thread(DoWork_DateVerification);
                }
                
                m_WorkerDateVerification.Name = "ExpiryDateVerification";
                m_WorkerDateVerification.Start();

                // m_IsFirstStart stays true unless the readiness check below finds every device
                // configured.
                m_IsFirstStart = true;

                // A device counts as already configured when any .csv file in the Equipments
                // folder has a name "<device>_<part>". For example, a file named
                // "ST10_1" does not match the device "ST1".
                string[] eqpFiles = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Equipments\");
                // Only files with the exact extension ".csv" count, and each is stored by its name
                // without the extension.
                List<string> eqpExisting = new List<string>();
                foreach (string file in eqpFiles)
                {
                    if (Path.GetExtension(file) == ".csv")
                    {
                        if (File.Exists(file))
                        {
                            eqpExisting.Add(Path.GetFileNameWithoutExtension(file));
                        }
                    }
                }

                int numberOfUpdatedEquipment = 0;
                // A device with matching csv files is reloaded through UpdateConfiguration and
                // flagged as configured, but only non-supervisors are counted. A non-supervisor
                // without files gets a configuration read request through the same handler the OPC
                // UA worker uses. A supervisor without files is marked as read directly on its OPC
                // equipment and its station.
                foreach (Equipment eqp in m_EquipmentList)
                {
                    if (eqpExisting.Where(x => x.StartsWith(eqp.Name + "_")).Count() > 0)
                    {
                        UpdateConfiguration(eqp.Name);

                        lock (m_EquipmentConfigLock)
                        {
                            if (m_EquipmentConfig.ContainsKey(eqp.Name))
                            {
                                m_EquipmentConfig[eqp.Name] = true;
                            }
                        }

                        if (eqp.Type != EnumEquipmentType.Supervisor)
                        {
                            numberOfUpdatedEquipment++;
                        }
                    }
                    else
                    {
                        if (eqp.Type != EnumEquipmentType.Supervisor)
                        {
                            OpcUaWorker_ConfigurationReadAsked(this, new ConnexionAskedEventArgs()
                            {
                                StationAddress = eqp.Address,
                                SerialNumber = eqp.SerialNumber
                            });
                        }
                        else
                        {
                            OpcEquipment opcEqp = m_OpcEquipmentList.FirstOrDefault(x => x.Name == eqp.Name);
                            if (opcEqp != null)
                            {
                                opcEqp.Connection_ConfigurationRead = true;
                            }

                            Station station = m_stationList.FirstOrDefault(x => x.Label == eqp.Name);
                            if (station != null)
                            {
                                station.ReadConfiguration = true;
                            }
                        }
                    }
                }

                // This call receives the info list from infoListManager after the device pass has
                // run.
                CommManager.ConvertInformationListToTransmissionInformationTOD(infoListManager.InfoList);

                lock (m_EquipmentConfigLock)
                {
                    // Example: with three non-supervisor devices and csv files for two of them,
                    // the count is 2 against 3 and one flag is false, so the worker stays
                    // Starting. Because All is true on an empty dictionary, a configuration with
                    // only supervisors passes at once.
                    if (m_EquipmentList.Count(x => x.Type != EnumEquipmentType.Supervisor) == numberOfUpdatedEquipment
                        || m_EquipmentConfig.All(x => x.Value))
                    {
                        m_IsFirstStart = false;

                        // The station list is pushed, the OPC equipment initialized and sessions
                        // started only on this path. In the shown code nothing else here does it
                        // when devices are still unconfigured.
                        CommManager.UpdateStationList(m_stationList);
                        OpcUaWorker.InitEquipments(m_OpcEquipmentList);

                        OpcUaWorker.StartSessionManager();

                        WorkerState = EnumWorkerState.Started;
                    }
                }

                // A new license-check thread is created on every Start call, unlike the
                // date-verification thread, which is reused.
                m_InternetVerificationThread = new Thread(InternetVerification_DoWork);
                m_InternetVerificationThread.Name = "InternetVerificationThread";
                m_InternetVerificationThread.Start();
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, LOGID, string.Format("Exception when starting the worker: {0}", ex), "DebugFile", SeverityLevel.High);

                Exception inner = ex.InnerException;
                while (inner != null)
                {
                    LogHandler.Write(0, LOGID, "Exception: " + inner.Message, "DebugFile", SeverityLevel.High);

                    inner = inner.InnerException;
                }
            }
        }

        /// <summary>
        /// Forwards the configurations listed in the event arguments unchanged to the communication
        /// manager.
        /// </summary>
        private void ConfigurationBusiness_AvailableConfiguration(object sender, AvailableConfigurationEventArgs e)
        {
            CommManager.NotifyConfigurationAvailable(e.AvailableConfigurations);
        }

        /// <summary>
        /// Méthode qui vérifie que la clé licence est ok
        /// </summary>
        private void InternetVerification_DoWork()
        {
            // The loop ends once WorkerState is neither Starting nor Started when the condition is
            // next checked, that is, after the next wake-up.
            while (WorkerState == EnumWorkerState.Started || WorkerState == EnumWorkerState.Starting)
            {
                try
                {
                    // A valid key sets the OPC UA worker's exist flag to true and an invalid key
                    // sets it to false. Each flag is written only when it differs from its current
                    // value.
                    if (GetOptions())
                    {
                        if (!OpcUaWorker.GetExist())
                        {
                            OpcUaWorker.SetExist(true);
                        }
                        LogHandler.Write(0, LOGID, "All\tLicense key OK", "Superviseur", SeverityLevel.Medium);
                    }
                    else
                    {
                        if (OpcUaWorker.GetExist())
                        {
                            OpcUaWorker.SetExist(false);
                        }
                        LogHandler.Write(0, LOGID, "All\tLicense key KO", "Superviseur", SeverityLevel.Medium);
                    }
                }
                catch (Exception)
                {
                    // An exception during the check is treated like an invalid key: the flag is
                    // cleared and "KO" is logged.
                    if (OpcUaWorker.GetExist())
                    {
                        OpcUaWorker.SetExist(false);
                    }
                    LogHandler.Write(0, LOGID, "All\tLicense key KO", "Superviseur", SeverityLevel.Medium);
                }

                // The thread sleeps up to six hours between checks, or less when
                // m_InternetVerificationEvent is signalled, and then re-evaluates the loop
                // condition.
                m_InternetVerificationEvent.WaitOne(new TimeSpan(6, 0, 0));
            }
        }

        #endregion
    }
}
