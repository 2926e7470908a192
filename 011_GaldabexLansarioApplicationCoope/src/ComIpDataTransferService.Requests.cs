/*
 * Handles the caller-facing requests of the IP data-transfer service and its shutdown. Stop puts
 * the service into Stopping, waits until the send queue and every telegestion connection slot are
 * empty, closes and stops the ComIpManager, wakes and joins the worker threads, then detaches the
 * manager's events and clears the connected-station lists. SetTransmissionTOD puts a copied batch
 * on the send queue and wakes the sender. The per-station request methods share one path: require
 * the Started state, find the registered station by site label under its lock, add a
 * ComIpTransfertObject through AddActionsDictionary, and wake the telegestion sender only while a
 * connection slot is free. DecodeConfiguration loads a configuration file's bytes and hands them
 * to the communication protocol for decoding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Common;
using System.Threading.Tasks;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using System.Globalization;
using System.IO;
using System.Security.Policy;
using System.ServiceModel;
using Galdabex.Lansario.Framework.Common.Queue;
using ServiceModel = System.ServiceModel;
using Timer = System.Timers.Timer;


namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        #region public methods
        /// <summary>
        /// Returns true only when no step set errCode. Later failures overwrite earlier codes: a
        /// failed CloseConnexion gives 9, a failed StopDmd then gives 8, and a thread that misses
        /// its join gives 1, so a close failure followed by a join timeout reports 1. Exceptions
        /// are logged, passed to ExceptionHandler and rethrown.
        /// </summary>
        public bool Stop(bool shutdownWinbox, out int errCode)
        {
            var returnResult = false;
            errCode = 0;
            try
            {
                #region si l'IP Direct n'est pas démarrez
                if (!m_DataTransferInitialized)
                {
                    // Stop before the transfer was initialized returns false with code 2 and
                    // changes nothing.
                    errCode = 2;
                    return false;
                }
                #endregion
                #region si l'état n'est pas conforme
                if (State != AutomateState.Started)
                {
                    // Any state other than Started returns code 23, so a second Stop while one is
                    // stopping or after it has stopped is refused here.
                    errCode = 23;
                    return false;
                }
                #endregion
                // The state is set to Stopping before the waits below, and stays Stopping for as
                // long as those waits last.
                m_State = AutomateState.Stopping;
                m_isStopDmd = true;

                // Sets every per-connection stop handle, so anything blocked on one of the
                // MaxIpDirectTelegestionCnx slots is released before Stop starts waiting for the
                // slots to empty.
                for (int i = 0; i < MaxIpDirectTelegestionCnx; i++)
                {
                    m_WaitStopDataTransfer[i].Set();
                }
                // Wait while there are queued sends pending.
                var waited = false;
                // The flag only controls whether a matching end-of-wait line is logged after the
                // loop.
                if (m_SendingMessages.Count > 0)
                {
                    waited = true;
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Stop data transfer, there are still messages to send ({m_SendingMessages.Count}) > start of waiting", "DebugFile", SeverityLevel.Information);
                }
                // Polls every LOOPSLEEP_DURATION until the send queue is empty. This wait has no
                // time limit.
                while (m_SendingMessages.Count > 0)
                {
                    Thread.Sleep(LOOPSLEEP_DURATION);
                }
                // Repeats a scan of the connection slots under m_PLConnexionLock. A pass stops at
                // the first slot holding a non-empty label and sleeps, so the loop ends only after
                // a pass in which every slot it checked is null or empty.
                var x = true;
                while (x)
                {
                    lock (m_PLConnexionLock)
                    {
                        foreach (string t in m_PLConnexion)
                        {
                            x = !string.IsNullOrEmpty(t);
                            if (x)
                            {
                                break;
                            }
                        }
                    }

                    // Sleeps outside the lock, so the code that clears a slot can take
                    // m_PLConnexionLock in the meantime.
                    if (x)
                    {
                        Thread.Sleep(LOOPSLEEP_DURATION);
                    }
                }
                if (waited)
                {
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Stop data transfer, end of waiting list of messages to send", "DebugFile", SeverityLevel.Information);
                }

                // On ferme les connexions
                if (!m_ComIpManager.CloseConnexion())
                {
                    var text = string.Format(CultureInfo.InvariantCulture, CLOSECONNECTIONERRORMESSAGE, errCode);
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, text, "DebugFile", SeverityLevel.Information);
                    errCode = 9;
                }

                // StopDmd is called even when CloseConnexion failed. Its failure code 8 replaces a
                // 9 set just before.
                if (!m_ComIpManager.StopDmd())
                {
                    var text = string.Format(CultureInfo.InvariantCulture, STOPCOMIPMANAGERERRORMESSAGE, errCode);
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, text, "DebugFile", SeverityLevel.Information);
                    errCode = 8;
                }

                // Wait while ComIpManager is stopping
                waited = false;
                if (m_ComIpManager.IsRunning)
                {
                    waited = true;
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, "Stop data transfer, ComIpManager thread is still Running > Start of waiting", "DebugFile", SeverityLevel.Information);
                }

                // Waits with no time limit until the manager reports that it is no longer running.
                while (m_ComIpManager.IsRunning)
                {
                    Thread.Sleep(LOOPSLEEP_DURATION);
                }

                if (waited)
                {
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, "Stop data transfer, ComIpManager thread is still Running > End of waiting", "DebugFile", SeverityLevel.Information);
                }
                // Signals every handle the receive, send and connection threads can wait on. These
                // handles are set before the joins below, so a thread blocked on one of them can
                // run and end instead of using up its join timeout.
                m_WaitReception.Set();
                m_WaitReceptionTele.Set();
                m_WaitSending.Set();
                m_WaitSendingTele.Set();
                m_WaitCnxEstablish.Set();
                for (int i = 0; i < MaxIpDirectTelegestionCnx; i++)
                {
                    m_ConnexionPLThEvents[i].Set();
                }

                // Each Join waits up to STOPWAITINGTIME. Because of the short-circuit ||, the
                // first thread that misses its timeout stops the check, and the remaining threads
                // are not joined. Any miss gives code 1.
                if (!m_ReceivingThread.Join(STOPWAITINGTIME) || !m_SendingThread.Join(STOPWAITINGTIME) ||
                    !m_ReceivingThreadTele.Join(STOPWAITINGTIME) || !m_SendingThreadTele.Join(STOPWAITINGTIME)
                    )
                {
                    errCode = 1;
                }

                // Waits with no timeout for every task in m_AvailableThreads.
                Task.WaitAll(m_AvailableThreads);

                // The thread references are cleared even when a join above timed out.
                m_ReceivingThread = null;
                m_SendingThread = null;
                m_ReceivingThreadTele = null;
                m_SendingThreadTele = null;

                // Every handler is detached before the manager reference is dropped, so the
                // dropped manager no longer calls into this service.
                m_ComIpManager.CnxEstablishEventHandler -= CnxEventReceived;
                m_ComIpManager.RaiseRvcMsgEvent -= m_ComIpManager_RaiseRvcMsgEvent;
                m_ComIpManager.PlConnectionEvent -= ComIpManagerOnPlConnectionEvent;
                m_ComIpManager.S500ConnectionEvent -= ComIpManagerOnS500ConnectionEvent;
                m_ComIpManager.PlDisconnectionEvent -= ComIpManagerOnPlDisconnectionEvent;
                m_ComIpManager.S500DisconnectionEvent -= ComIpManagerOnS500DisconnectionEvent;
                m_ComIpManager.RaiseRvcMsgTeleEvent -= m_ComIpManager_RaiseRvcMsgTeleEvent;
                m_ComIpManager = null;

                // Both connected-station lists are cleared under the same lock, so nothing else
                // that takes m_PlConnectedDicLock can see one list cleared and the other not.
                lock (m_PlConnectedDicLock)
                {
                    _mPlConnectedList.Clear();
                    _mPlConnectedListTele.Clear();
                }

                if (errCode == 0)
                {
                    returnResult = true;
                }

                // The state becomes Stopped even when errCode is non-zero. In that case the method
                // returns false, but the service is still left stopped.
                StopListeningToIpDefault();
                m_State = AutomateState.Stopped;
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in Stop: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            return returnResult;
        }

        /// <summary>
        /// A null list throws ArgumentNullException, which the catch logs and rethrows. The
        /// connection check runs before the state check, so a service that is both disconnected and
        /// not Started reports 6, not 3.
        /// </summary>
        public bool SetTransmissionTOD(List<TransmissionTOD> DataContainer, out int ErrCode)
        {
            ErrCode = 0;
            try
            {
                if (DataContainer == null)
                {
                    throw (new ArgumentNullException("DataContainer"));
                }
                #region transfert pas connectée
                if (!m_IsConnected)
                {
                    ErrCode = 6;
                    return false;
                }
                #endregion
                #region si l'état n'est pas conforme
                if (State != AutomateState.Started)
                {
                    ErrCode = 3;
                    return false;
                }
                #endregion

                // The queue gets a new list holding the same items, so the caller can add to or
                // remove from its own list later without changing the queued batch.
                var container = new List<TransmissionTOD>();
                foreach (var tod in DataContainer)
                {
                    container.Add(tod);
                }
                // The batch is queued before m_WaitSending is set, so a sender woken by the signal
                // already finds it. Stop waits for this queue to drain before it closes any
                // connection.
                m_SendingMessages.Enqueue(container);
                m_WaitSending.Set();
                var text = string.Format(CultureInfo.InvariantCulture, SETTRANSMISSIONTODMESSAGE);
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, text, "DebugFile", SeverityLevel.Information);
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in SetTransmissionTOD: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            return true;
        }
        /// <summary>
        /// The state check runs outside the try, so code 3 comes back without logging. An unknown
        /// site label returns false with errCode still 0. A known label always returns true,
        /// whether or not AddActionsDictionary accepted the action.
        /// </summary>
        public bool ExploitationParameterRequest(string stationSiteLabel, int linkNumber, out int errCode)
        {
            errCode = 0;
            #region si l'état n'est pas conforme
            if (State != AutomateState.Started)
            {
                errCode = 3;
                return false;
            }
            #endregion
            try
            {
                #region reccuplere element de registredPL
                InitComIp pl = null;
                lock (m_RegisteredPLLock)
                {
                    // Takes the first registered station whose SiteLabel matches exactly. The lock
                    // keeps the list from changing during the search.
                    pl = m_RegisteredPL.FirstOrDefault(x => x.SiteLabel == stationSiteLabel);
                }
                #endregion
                if (pl != null)
                {
                    // Builds an exploitation-map request for the given link with a maintain time
                    // of 0 and the final argument 3.
                    var obj = new ComIpTransfertObject(stationSiteLabel, 0, linkNumber, pl, null, null, TypeOfComIpTransfertObject.ExploaitationMapRequest, 3);
                    if (AddActionsDictionary(pl.SiteLabel, obj))
                    {

                        // Counts the occupied telegestion slots. With a limit of 4 and all 4
                        // labels set, the sender is not woken here, and the action stays in the
                        // dictionary. With 3 in use, m_WaitSendingTele is set.
                        int UsedTeleCnx = 0;
                        lock (m_PLConnexionLock)
                        {
                            for (int i = 0; i < m_PLConnexion.Count(); i++)
                            {
                                if (!string.IsNullOrEmpty(m_PLConnexion[i]))
                                {
                                    UsedTeleCnx++;
                                }
                            }
                        }
                        if (UsedTeleCnx < MaxIpDirectTelegestionCnx)
                        {
                            m_WaitSendingTele.Set();
                        }
                        return true;
                    }

                    // Reached when AddActionsDictionary returns false. The caller still gets true,
                    // and the sender is not woken.
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in PLIRequest: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            return false;
        }
        /// <summary>
        /// Follows the same path as ExploitationParameterRequest: code 3 outside Started, false
        /// with code 0 for an unknown label, and true once the station is found.
        /// </summary>
        public bool PLIRequest(string stationSiteLabel, int linkNumber, bool rappel, out int errCode)
        {
            errCode = 0;
            #region si l'état n'est pas conforme
            if (State != AutomateState.Started)
            {
                errCode = 3;
                return false;
            }
            #endregion
            try
            {
                #region reccuplere element de registredPL
                InitComIp pl = null;
                lock (m_RegisteredPLLock)
                {
                    pl = m_RegisteredPL.FirstOrDefault(x => x.SiteLabel == stationSiteLabel);
                }
                #endregion
                if (pl != null)
                {
                    ComIpTransfertObject obj;
                    // if rappel is false => its an interrogation
                    if (!rappel)
                    {
                        // An interrogation (rappel false) and a reminder (rappel true) build the
                        // same ModbusSwithchToTPStd object. The only difference is the final
                        // argument: 2 for an interrogation and 5 for a reminder.
                        obj = new ComIpTransfertObject(stationSiteLabel, 0, linkNumber, pl, null, null, TypeOfComIpTransfertObject.ModbusSwithchToTPStd, 2);
                    }
                    // Otherwise its a reminder request
                    else
                    {
                        obj = new ComIpTransfertObject(stationSiteLabel, 0, linkNumber, pl, null, null, TypeOfComIpTransfertObject.ModbusSwithchToTPStd, 5);
                    }

                    if (AddActionsDictionary(pl.SiteLabel, obj))
                    {

                        // Wakes the telegestion sender only while fewer than
                        // MaxIpDirectTelegestionCnx slots hold a label.
                        int UsedTeleCnx = 0;
                        lock (m_PLConnexionLock)
                        {
                            for (int i = 0; i < m_PLConnexion.Count(); i++)
                            {
                                if (!string.IsNullOrEmpty(m_PLConnexion[i]))
                                {
                                    UsedTeleCnx++;
                                }
                            }
                        }
                        if (UsedTeleCnx < MaxIpDirectTelegestionCnx)
                        {
                            m_WaitSendingTele.Set();
                        }
                        return true;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in PLIRequest: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            return false;
        }
        /// <summary>
        /// Same flow as PLIRequest. minuteMaintainTime is passed straight into the object, which
        /// uses the type SwithchTpStdWithMaintaining and the final argument 4.
        /// </summary>
        public bool PLIRequestWithMaintain(string stationSiteLabel, int minuteMaintainTime, int linkNumber, out int errCode)
        {
            errCode = 0;
            #region si l'état n'est pas conforme
            if (State != AutomateState.Started)
            {
                errCode = 3;
                return false;
            }
            #endregion
            try
            {
                #region reccuplere element de registredPL
                InitComIp pl = null;
                lock (m_RegisteredPLLock)
                {
                    pl = m_RegisteredPL.FirstOrDefault(x => x.SiteLabel == stationSiteLabel);
                }
                #endregion
                if (pl != null)
                {
                    var obj = new ComIpTransfertObject(stationSiteLabel, minuteMaintainTime, linkNumber, pl, null, null, TypeOfComIpTransfertObject.SwithchTpStdWithMaintaining, 4);
                    if (AddActionsDictionary(pl.SiteLabel, obj))
                    {

                        int UsedTeleCnx = 0;
                        lock (m_PLConnexionLock)
                        {
                            for (int i = 0; i < m_PLConnexion.Count(); i++)
                            {
                                if (!string.IsNullOrEmpty(m_PLConnexion[i]))
                                {
                                    UsedTeleCnx++;
                                }
                            }
                        }
                        if (UsedTeleCnx < MaxIpDirectTelegestionCnx)
                        {
                            m_WaitSendingTele.Set();
                        }
                        return true;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in PLIRequest: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            return false;
        }
        /// <summary>
        /// The request carries link number 0, since the method takes no link. An unknown label
        /// returns false with code 0, and a found station always returns true.
        /// </summary>
        public bool PLIConfigurationRequest(string stationSiteLabel, out int errCode)
        {
            errCode = 0;
            #region si l'état n'est pas conforme
            if (State != AutomateState.Started)
            {
                errCode = 3;
                return false;
            }
            #endregion
            try
            {
                #region reccuplere element de registredPL
                InitComIp pl = null;
                lock (m_RegisteredPLLock)
                {
                    pl = m_RegisteredPL.FirstOrDefault(x => x.SiteLabel == stationSiteLabel);
                }
                #endregion
                if (pl != null)
                {
                    // For a station whose Type is the default EquipmentType value, nothing is
                    // queued. The station is marked ConfigurationRead and the call reports success
                    // at once.
                    if (pl.Type != default(EquipmentType))
                    {
                        // Builds an ExploaitationRequest object with the final argument 3, the
                        // same value the exploitation-map request uses.
                        var obj = new ComIpTransfertObject(stationSiteLabel, 0, 0, pl, null, null, TypeOfComIpTransfertObject.ExploaitationRequest, 3);
                        if (AddActionsDictionary(pl.SiteLabel, obj))
                        {

                            int UsedTeleCnx = 0;
                            lock (m_PLConnexionLock)
                            {
                                for (int i = 0; i < m_PLConnexion.Count(); i++)
                                {
                                    if (!string.IsNullOrEmpty(m_PLConnexion[i]))
                                    {
                                        UsedTeleCnx++;
                                    }
                                }
                            }
                            if (UsedTeleCnx < MaxIpDirectTelegestionCnx)
                            {
                                m_WaitSendingTele.Set();
                            }
                            return true;
                        }

                        return true;
                    }
                    else
                    {
                        pl.ConfigurationRead = true;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in PLIRequest: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            return false;
        }
        public bool SendSMSText(SMSTextTOD sms, out int errCode)
        {
            errCode = NOT_IMPLEMENTED;
            return false;
        }
        /// <summary>
        /// Reads a configuration file and returns the decoded station configuration
        /// </summary>
        /// <param name="configurationMsg">Configuration message to decode</param>
        /// <param name="errCode">Error code, 0 on success</param>
        /// <returns>The decoded configuration message</returns>
        public ReceivedConfigurationTOD DecodeConfiguration(ReceivedConfigurationTOD configurationMsg, out int errCode)
        {
            errCode = 0;
            try
            {
                if (configurationMsg == null)
                {
                    throw (new ArgumentNullException("configurationMsg"));
                }
                // The protocol is created on first use. If that fails, the error code from
                // InitializeCommProtocol is replaced by 4 and null is returned, not the message.
                if (m_CommProtocol == null)
                {
                    if (!InitializeCommProtocol(out errCode))
                    {
                        errCode = 4;
                        return null;
                    }
                }
                // With a non-empty path, the whole file is read into Binarystream and replaces any
                // bytes already there. With a null or empty path, the bytes already in the message
                // are decoded.
                if (!string.IsNullOrEmpty(configurationMsg.DataFileFullPath))
                {
                    using (FileStream fs = new FileStream(configurationMsg.DataFileFullPath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] b = new byte[fs.Length];
                        fs.Read(b, 0, (int)fs.Length);
                        configurationMsg.Binarystream = b;
                    }
                }
                // A decode failure logs the protocol's code and then sets 17. Even then the same
                // message object is returned, not null, so callers must check errCode.
                if (m_CommProtocol != null && !m_CommProtocol.DecodeConfiguration(configurationMsg, out errCode))
                {
                    var text = string.Format(CultureInfo.InvariantCulture, DECODECONFIGURATIONERRORMESSAGE, errCode);
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, text, "DebugFile", SeverityLevel.Information);
                    errCode = 17;
                }
                else
                {
                    #region debug log

                    // On success, writes one debug entry per station UI and one per information
                    // UI, each tagged with the station number. A null list writes no entries.
                    if (configurationMsg.UiConfigurationStationMsgList != null)
                    {
                        foreach (var ui in configurationMsg.UiConfigurationStationMsgList)
                        {
                            string message = DECODECONFIGURATIONMESSAGE;
                            message += string.Format(CultureInfo.InvariantCulture, STATIONCONFIGURATIONMESSAGE,
                                configurationMsg.StationSiteNumber, ui.CurrentConfigurationUi, configurationMsg.UiCount,
                                ui.BatteryParameter, ui.StationLabelSize, ui.InformationLabelSize,
                                ui.NumericInformationUnitSize, ui.LogicalInformationSuffixeSize, ui.DerogationPeriodMaxCount,
                                ui.Label, ui.SerialNumber, ui.Text
                             );
                            var log = new EventLogComplements();
                            log.StationNumber = configurationMsg.StationSiteNumber.ToString();
                            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, message, "DebugFile", SeverityLevel.Information, log);
                        }
                    }
                    if (configurationMsg.UiConfigurationInformationMsgList != null)
                    {
                        foreach (var ui in configurationMsg.UiConfigurationInformationMsgList)
                        {
                            string message = DECODECONFIGURATIONMESSAGE;
                            message += string.Format(CultureInfo.InvariantCulture, INFORMATIONCONFIGURATIONMESSAGE,
                                configurationMsg.StationSiteNumber,
                                ui.CurrentConfigurationUi, configurationMsg.UiCount, ui.Label, ui.Number,
                                ui.SMSConversionMax, ui.SMSConversionRealCoef,
                                ui.RtuExploitationParameter, ui.IsRtuArchivingByPL, ui.IsSMSArchivingByPC, ui.IsInput,
                                ui.IsOutput, ui.IsLogical, ui.IsNumerical, ui.IsPCModify,
                                ui.LogicalSuffixStateZero, ui.LogicalSuffixStateOne,
                                ui.RtuMinOutputNumericalValue, ui.RtuMaxOutputNumericalValue);
                            var log = new EventLogComplements();
                            log.StationNumber = configurationMsg.StationSiteNumber.ToString();
                            LogHandler.Write(0, IDCOOPERATEDATATRANSFER, message, "DebugFile", SeverityLevel.Information, log);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, IDCOOPERATEDATATRANSFER, $"Exception in DecodeConfiguration: {ex.Message}", "DebugFile", SeverityLevel.Information);
                ExceptionHandler.HandleException(ex);
                throw;
            }
            // The returned object is the same instance that was passed in, filled in place.
            return configurationMsg;
        }
        #endregion
    }

    /// <summary>
    /// Holds a link's number, its delay, the time of its last communication, and whether it is the
    /// current interrogation link. The class only stores these values and has no logic of its own.
    /// </summary>
    public class DelayLink
    {
        public int LinkNumber { get; set; }
        public int Delay { get; set; }
        public DateTime LastCommunication { get; set; }
        public bool IsCurrentInterrogationLink { get; set; }
    }
}
