/*
 * Turns decoded ComIp messages and connection events into application events, and runs a
 * background check that pings a set of addresses to report an IP fault. Received transfer objects
 * are split by type and converted, then `Notify` dispatches them to whichever events have
 * subscribers. Connection errors trigger `EstablishConnection` while the service is Running, and
 * `m_IsConnected` and `m_NbTentativesDeConnexion` carry the link state between calls.
 * `StartListeningToIpDefault` stores the addresses and starts `DefaultIpThread`, which calls
 * `IsDefaultIp` each period and sends the fault state through `SendDefaultIpTod`.
 * `StopListeningToIpDefault` sets `m_WaitDefautIp` to end that thread's waits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.DataConversion;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        #region Méthodes privées uniquement pour TC64
        /// <summary>
        /// Recheche le PlConnectedObject par le endPointTele
        /// </summary>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        private PlConnectedObject FindPlConnectedByEndPointTele(string endPoint)
        {
            // Takes the same lock as other code that touches the tele list, so the scan does not
            // run while that code changes it. The first entry whose end point matches wins, and
            // FirstOrDefault yields the default value when none matches.
            lock (this.m_PlConnectedDicLock)
            {
                return PlConnectedListTele.FirstOrDefault(x => x.EndPoint == endPoint);
            }
        }

        /// <summary>
        /// Recheche le PlConnectedObject par le numero de serie
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        private PlConnectedObject FindPlConnectedBySerialNumberTele(UInt64 serialNumber)
        {
            // Same locked scan as the end-point lookup, keyed on the serial number instead. If
            // several entries share a serial number, the first one in list order is returned.
            lock (this.m_PlConnectedDicLock)
            {
                return PlConnectedListTele.FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
        }

        /// <summary>
        /// Checks the stream length against what the function code implies. Function codes 3 and 4
        /// need exactly 6 bytes. For code 0x10, the element at index 6 is read as a count of the
        /// bytes after it. Any other code returns false.
        /// </summary>
        private bool IsLengthConsistent(LacbusPcMsg msg, UInt16 functionCode)
        {
            bool rc = false;
            switch (functionCode)
            {
                case 0x03:
                case 0x04:
                    {
                        rc = (msg.Stream.Length == 6);
                        break;
                    }
                // Worked example: a stream of 11 bytes whose element 6 reads 4 gives 11 - 7 = 4,
                // so the length is consistent. The same stream with element 6 reading 5 fails.
                case 0x10:
                    {
                        int z = 0;
                        // If byte 6 is missing or cannot be parsed, the count stays 0, so only a
                        // 7-byte stream matches.
                        if (msg.Stream.Length > 6)
                            int.TryParse(msg.Stream.GetValue(6).ToString(), out z);
                        // The element is parsed from its string form, so a value that does not
                        // print as an integer leaves z at 0.
                        rc = msg.Stream.Length - 7 == z;
                        break;
                    }
                default: break;
            };

            return rc;
        }
        #endregion

        /// <summary>
        /// Returns the same value it writes to errCode. A failed decode sets 12. A UI message whose
        /// sub-protocol is not LACBUS-RTU then overrides that with 24 and returns at once. When
        /// decoding succeeds, errCode keeps whatever DecodeComIpMsg wrote.
        /// </summary>
        private int DecodeMessage(out int errCode, LacbusPcMsg msg, bool needDecode, bool isS500, string trace)
        {
            errCode = 0;
            // One empty complement object serves both log calls below.
            EventLogComplements evt = new EventLogComplements();
            if ((this.m_CommProtocol.DecodeComIpMsg(msg, needDecode, isS500, out errCode)) == false)
            {
                errCode = 12;
            }
            if ((msg.UiMsg != null))
            {
                // The sub-protocol check runs only when the decode produced a UI message. Without
                // one, the result of the decode alone decides errCode.
                if (msg.UiMsg.ProtocoleType != SubProtocol.LacbusRtu)
                {
                    LogHandler.Write(0, ComIpDataTransferService.IDCOOPERATEDATATRANSFER, string.Concat(trace, "\t[LACBUS]\tProtocol detection KO "), "Equipement", SeverityLevel.warning, evt);
                    errCode = 24;
                    return errCode;
                }
                // A successful detection is also logged at warning level, next to the failure
                // case.
                LogHandler.Write(0, ComIpDataTransferService.IDCOOPERATEDATATRANSFER, string.Concat(trace, "\t[LACBUS]\tProtocol detection OK : LACBUS-RTU"), "Equipement", SeverityLevel.warning, evt);
            }
            return errCode;
        }

        /// <summary>
        /// Every ConvertTypedToBanalized call writes errCode, and a failed item then sets it to 21.
        /// The value the caller sees after the loop therefore comes from the last
        /// received-information item processed. Categories are notified in a fixed order: received
        /// information first, then exploitation parameters, then every other object one at a time.
        /// </summary>
        private void NotifyTod(ref int errCode, LacbusPcMsg msg, bool isArchive, bool isCurrentState, List<ITOD> tods)
        {
            List<ReceivedInformationTOD> ritToConvert = new List<ReceivedInformationTOD>();
            List<TransmissionExploitationParameterTOD> trtToConvert = new List<TransmissionExploitationParameterTOD>();
            List<object> others = new List<object>();

            // On sépare les ritTOD des ITOD afin de pouvoir bien traiter le traitement des ritTOD
            foreach (var tod in tods)
            {
                // The type tests run in this order, so an object matching the first test never
                // reaches the later ones.
                if (tod is ReceivedInformationTOD)
                {
                    ritToConvert.Add(tod as ReceivedInformationTOD);
                }
                else if (tod is TransmissionExploitationParameterTOD)
                {
                    trtToConvert.Add(tod as TransmissionExploitationParameterTOD);
                }
                else
                {
                    others.Add(tod);
                }
            }

            // Conversion du TypedsTOD en BanalizedTOD
            // et passage de ces BanalizedTOD à l'application
            // si le résultat est supérieur à 0
            if (ritToConvert.Count > 0)
            {
                // Only successful conversions are collected. If every item fails, an empty list is
                // still passed to Notify, and subscribers receive an empty batch.
                List<ReceivedInformationTOD> lstData = new List<ReceivedInformationTOD>();

                foreach (var objTOD in ritToConvert)
                {
                    ReceivedInformationTOD data = this.m_DataConversion.ConvertTypedToBanalized(objTOD, out errCode);
                    // A failed conversion does not stop the batch. Error 21 is kept, and the item
                    // is left out of the list.
                    if (data == null)
                    {
                        string traceDebug = string.Format(CultureInfo.InvariantCulture,
                                                          ComIpDataTransferService.DATACONVERSIONERRORMESSAGE,
                                                          errCode,
                                                          objTOD.StationSiteNumber,
                                                          objTOD.TransferNumber);
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, traceDebug, "DebugFile", SeverityLevel.debug);
                        // pas d'arrêt du driver, on continue le traitement
                        errCode = 21;
                    }
                    else
                    {
                        lstData.Add(data);
                    }
                }
                // The list runs through the current-state and archive branches of Notify according
                // to the two flags, and can go through both.
                Notify(lstData, isCurrentState, isArchive);
            }
            if (trtToConvert.Count > 0)
            {
                // Exploitation parameters are passed on as received, with no conversion step.
                Notify(trtToConvert, isCurrentState, isArchive);
            }
            foreach (var other in others)
            {
                // Each remaining object is matched by its runtime type in Notify. Objects of
                // unknown type are only logged.
                Notify(other, isCurrentState, isArchive);
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of tod. Each event is raised only when it has
        /// subscribers; when it has none, nothing is raised or logged for that branch. Handlers run
        /// synchronously on the calling thread, so an exception from a handler propagates back
        /// through NotifyTod.
        /// </summary>
        private void Notify(object tod, bool isCurrentState, bool isArchive)
        {
            if (tod is List<ReceivedInformationTOD>)
            {
                if (isCurrentState)
                {
                    // The current-state event receives the same list instance, with no filtering.
                    if (this.ReceivedCurrentStatesEvent != null)
                    {
                        GenericEventArgs<ReceivedCurrentStatesEventArgs> eventData =
                            new GenericEventArgs<ReceivedCurrentStatesEventArgs>(
                                new ReceivedCurrentStatesEventArgs((List<ReceivedInformationTOD>)tod));
                        this.ReceivedCurrentStatesEvent(this, eventData);
                        string trace = string.Format(CultureInfo.InvariantCulture,
                                            ComIpDataTransferService.CURRENTSTATENOTIFICATIONMESSAGE);
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                    }
                }
                if (isArchive)
                {
                    if (this.ReceivedArchivesEvent != null)
                    {
                        //EX 646790 ne pas notifier pour les archives antérieures à l'année limite
                        List<ReceivedInformationTOD> lstData = tod as List<ReceivedInformationTOD>;
                        // Items whose year is below YEARLOWERLIMIT are left out of the archive
                        // event; an item dated in the limit year itself is kept, because the test
                        // is >=. A new list is built for the event, so lstData still holds every
                        // item.
                        GenericEventArgs<ReceivedArchivesEventArgs> eventData =
                            new GenericEventArgs<ReceivedArchivesEventArgs>(
                                new ReceivedArchivesEventArgs((tod as List<ReceivedInformationTOD>)
                                .Where(x => x.Date.Year >= ComIpDataTransferService.YEARLOWERLIMIT).ToList()));
                        this.ReceivedArchivesEvent(this, eventData);
                        string trace = string.Format(CultureInfo.InvariantCulture,
                                            ComIpDataTransferService.ARCHIVENOTIFICATIONMESSAGE);
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);

                        //on essaye de logger le lot des archives ignorées
                        List<ReceivedInformationTOD> ignoredArchives = lstData.Where(x => x.Date.Year < ComIpDataTransferService.YEARLOWERLIMIT).ToList();
                        if (ignoredArchives.Count > 0)
                        {
                            // Each ignored item appears as its transfer number followed by its
                            // short date in parentheses. Entries are joined with commas.
                            string traceInfo = string.Join(",", ignoredArchives.Select(x => string.Format("{0}-({1})", x.TransferNumber, x.Date.ToShortDateString())).ToArray());
                            trace = string.Format(CultureInfo.InvariantCulture,
                                                ComIpDataTransferService.ARCHIVENOTIFICATIONIGNOREDMESSAGE,
                                                traceInfo);
                            LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                        }
                    }
                }
            }
            else if (tod is List<TransmissionExploitationParameterTOD>)
            {
                if (this.ReceivedExploitationParametersEvent != null)
                {
                    GenericEventArgs<ReceivedExploitationParametersEventArgs> eventData =
                        new GenericEventArgs<ReceivedExploitationParametersEventArgs>(
                            new ReceivedExploitationParametersEventArgs((tod as List<TransmissionExploitationParameterTOD>)));
                    this.ReceivedExploitationParametersEvent(this, eventData);
                    string trace = string.Format(CultureInfo.InvariantCulture,
                                        ComIpDataTransferService.EXPLOITATIONPARAMETERSNOTIFICATIONMESSAGE);
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                }
            }
            else if (tod is ReceivedConfigurationTOD)
            {
                // Configuration and front-end state objects arrive singly, through the others
                // list, not as lists.
                if (this.ReceivedConfigurationEvent != null)
                {
                    GenericEventArgs<ReceivedConfigurationsEventArgs> eventData =
                        new GenericEventArgs<ReceivedConfigurationsEventArgs>(
                            new ReceivedConfigurationsEventArgs(tod as ReceivedConfigurationTOD));
                    this.ReceivedConfigurationEvent(this, eventData);
                    string trace = string.Format(CultureInfo.InvariantCulture,
                                        ComIpDataTransferService.CONFIGURATIONNOTIFICATIONMESSAGE);
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                }
            }
            else if (tod is ReceivedFrontEndStatesTOD)
            {
                if (this.ReceivedFrontEndStatesEvent != null)
                {
                    GenericEventArgs<ReceivedFrontEndStatesEventArgs> eventData =
                        new GenericEventArgs<ReceivedFrontEndStatesEventArgs>(
                            new ReceivedFrontEndStatesEventArgs(tod as ReceivedFrontEndStatesTOD));
                    this.ReceivedFrontEndStatesEvent(this, eventData);
                    string trace = string.Format(CultureInfo.InvariantCulture,
                                        ComIpDataTransferService.FRONTENDSTATESNOTIFICATIONMESSAGE);
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                }
            }
            else
            {
                // Reached for null and for any type not matched above, including lists of other
                // element types. The object's ToString output is appended when there is one.
                string trace = string.Format(CultureInfo.InvariantCulture,
                                        ComIpDataTransferService.NOTODNOTIFICATIONMESSAGE);
                if (tod != null)
                {
                    trace += tod.ToString();
                }
                LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
            }
        }

        /// <summary>
        /// Evénement levé par le composant de gestion de la connexion ComIp.
        /// </summary>
        /// <param name="sender">La référence de l'expéditeur</param>
        /// <param name="e">Les arguments du listener</param>
        private void CnxEventReceived(object sender, GenericEventArgs<ConnexionEventArgs> e)
        {
            // Handles state changes reported by the ComIp connection component. Only
            // ConnexionError and ConnexionEstablished are acted on; any other state is just logged
            // by the trace below.
            string trace = string.Empty;

            trace = string.Format(CultureInfo.InvariantCulture,
                                    ComIpDataTransferService.CONNECTIONEVENTMESSAGE,
                                    e.Data.ConnexionState,
                                    this.m_IsConnected,
                                    this.m_NbTentativesDeConnexion,
                                    this.State);
            LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
            ConnexionState st = e.Data.ConnexionState;
            switch (st)
            {
                case ConnexionState.ConnexionError:
                    // When the link was already down, this error comes from a failed attempt. A
                    // retry follows while Running, and the attempt counter keeps growing.
                    if (this.m_IsConnected == false)
                    {
                        if (this.State == AutomateState.Running)
                        {
                            // The retry runs synchronously inside this handler. Subscribers below
                            // are told of the error only after the attempt returns.
                            this.EstablishConnection();
                        }
                    }
                    else
                    {
                        // The flag is cleared before reconnecting, so a later error is treated as
                        // a failed retry and not as a new loss of link.
                        this.m_IsConnected = false;

                        if (this.State == AutomateState.Running)
                        {
                            // Resetting the counter makes EstablishConnection log its
                            // start-of-initialization message again for this new loss of link.
                            this.m_NbTentativesDeConnexion = 0;
                            this.EstablishConnection();
                        }
                    }
                    // The error is sent to subscribers once, whether or not the link was up.
                    if (this.ConnexionEstablishedEvent != null)
                    {
                        trace = string.Format(CultureInfo.InvariantCulture, ComIpDataTransferService.CONNECTIONFAILUREMESSAGE);
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                        // Errors and successes both go out through ConnexionEstablishedEvent.
                        // Subscribers tell them apart by ConnexionState in the arguments, which
                        // are passed on unchanged with the original sender.
                        this.ConnexionEstablishedEvent(sender, e);
                    }
                    break;
                case ConnexionState.ConnexionEstablished:
                    // The flag is set even when no one subscribes, because the ConnexionError
                    // branch relies on it.
                    this.m_IsConnected = true;
                    if (this.ConnexionEstablishedEvent != null)
                    {
                        this.ConnexionEstablishedEvent(sender, e);
                        trace = string.Format(CultureInfo.InvariantCulture, ComIpDataTransferService.ESTABLISHEDCONNECTIONMESSAGE);
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                    }
                    break;
            }
        }

        /// <summary>
        /// Méthode qui assure l'établissement de la connexion Scada
        /// </summary>
        /// <returns>erreur éventuelle</returns>
        private int EstablishConnection()
        {
            // Returns 0 on success or when both ports are 0, and 7 when OpenConnexion reports
            // failure.
            string trace = string.Empty;
            int errCode = 0;

            // An attempt is made when either the plain or the secured port is set. Both sides of
            // the non-short-circuit | are evaluated.
            if ((this.m_HostPort != 0) | (m_HostPortSecured != 0))
            {
                // A counter of 0 marks the first attempt of a sequence; CnxEventReceived resets it
                // after a lost link.
                if (this.m_NbTentativesDeConnexion == 0)
                {
                    trace = string.Format(CultureInfo.InvariantCulture,
                                            ComIpDataTransferService.STARTCONNECTIONINITIALIZATIONMESSAGE);
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                }
                trace = string.Format(CultureInfo.InvariantCulture, ComIpDataTransferService.CMDOPENCONNECTIONMESSAGE);
                LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);

                bool isConnected = m_ComIpManager.OpenConnexion();

                if (!isConnected)
                {
                    trace = string.Format(CultureInfo.InvariantCulture,
                                            ComIpDataTransferService.OPENNINGCONNECTIONERRORMESSAGE,
                                            errCode,
                                            this.m_PcNumber,
                                            this.m_HostAdress,
                                            this.m_HostPort);
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                    errCode = 7;
                }
                else
                {
                    trace = string.Format(CultureInfo.InvariantCulture, "Opening the SCADA connection {0}, Host address {1}, Port {2}: Success", this.m_PcNumber, this.m_HostAdress, this.m_HostPort);
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, trace, "DebugFile", SeverityLevel.debug);
                }
                // The counter grows after every attempt, successful or not, so only the first
                // attempt of a sequence logs the start message.
                m_NbTentativesDeConnexion++;
            }
            else
            {
                // With both ports at 0 no connection is tried, the counter does not change, and
                // the method returns 0.
                LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("Inhibiting listening at the server address {0} port {1} -> port = 0", m_HostAdress, m_HostPort), "DebugFile", SeverityLevel.debug);
            }
            return errCode;
        }

        #region Default IP Configuration
        /// <summary>
        /// Example: a frequency of 30 gives an interval of 30 * LOOPSLEEP_DURATION_1S. A negative
        /// frequency still starts the thread but keeps the interval already stored in
        /// m_IpDefaultFrequency, and 0 starts no thread. Returns false only when an exception is
        /// thrown here.
        /// </summary>
        public bool StartListeningToIpDefault(string[] ipAddresses, int frequency)
        {
            try
            {
                // The thread reads this array on every pass, so it must be stored before the
                // thread starts.
                m_IpAddresses = ipAddresses;

                if (frequency > 0)
                {
                    //Passage de secondes à millisecondes
                    m_IpDefaultFrequency = frequency * LOOPSLEEP_DURATION_1S;
                }
                if (frequency != 0)
                {
                    m_DefaultIpThread = new Thread(DefaultIpThread);
                    // Clearing the stop event first keeps a Set left over from an earlier stop
                    // from ending the new thread's waits at once.
                    m_WaitDefautIp.Reset();
                    m_DefaultIpThread.Start();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHandler.Write((UInt32)LogPeriod.None, 0, ex.Message, "DebugFile", SeverityLevel.debug);
                return false;
            }
        }

        public bool StopListeningToIpDefault()
        {
            try
            {
                // Setting the event wakes the thread's timed waits. The Thread.Sleep calls inside
                // IsDefaultIp are not woken by it, so the join can time out while pings are in
                // progress.
                m_WaitDefautIp.Set();
                if (m_DefaultIpThread != null)
                {
                    bool isStopOk = m_DefaultIpThread.Join(STOPWAITINGTIME);
                    // The reference is cleared even when the join timed out, so a thread that did
                    // not stop is no longer tracked here.
                    m_DefaultIpThread = null;
                    if (isStopOk)
                    {
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, "Thread IP fault stopped", "DebugFile", SeverityLevel.debug);
                    }
                    else
                    {
                        LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, "Thread IP fault not stopped", "DebugFile", SeverityLevel.debug);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHandler.Write((UInt32)LogPeriod.None, 0, ex.Message, "DebugFile", SeverityLevel.debug);
                return false;
            }
        }

        /// <summary>
        /// Loop run by the IP fault thread. It sends the fault state once at start, then only when
        /// the state changes, and ends when the service leaves Running and Paused, or when the
        /// listening is stopped.
        /// </summary>
        private void DefaultIpThread()
        {
            // m_curIpState holds true when the check reports an IP fault. previousIpState starts
            // at true and is forced to true on the first pass.
            bool previousIpState = true;
            bool isFirstLoop = true;
            while (this.State == AutomateState.Running || State == AutomateState.Paused)
            {
                try
                {
                    if (isFirstLoop)
                        previousIpState = true;
                    else
                        previousIpState = m_curIpState;

                    // This call can block for a long time, because each address is pinged up to
                    // five times, about 5 s per try, before the next one.
                    m_curIpState = IsDefaultIp(m_IpAddresses);

                    if (isFirstLoop)
                    {
                        // On the first pass the report is delayed by up to 10 s. The wait ends
                        // early if the stop event is set, and the state is still sent afterwards.
                        m_WaitDefautIp.WaitOne(10000);
                        if (m_curIpState == false)
                        {
                            string strTmp = string.Format("All\tDisappearance of IP fault.");
                            LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, strTmp, "Superviseur", SeverityLevel.info);
                        }
                        else
                        {
                            string strTmp = string.Format("All\tAppearance of IP fault.");
                            LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, strTmp, "Superviseur", SeverityLevel.error);
                        }

                        // The first pass always sends the state, whether or not it differs from
                        // the initial value.
                        SendDefaultIpTod(m_curIpState);
                    }
                    else
                    {
                        //Lors d'un changement d'état de l'IP fault, 
                        //on envoi une notification à l'application
                        if (previousIpState != m_curIpState)
                        {
                            if (m_curIpState == false)
                            {
                                string strTmp = string.Format("All\tDisappearance of IP fault.");
                                LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, strTmp, "Superviseur", SeverityLevel.info);
                            }
                            else
                            {
                                string strTmp = string.Format("All\tAppearance of IP fault.");
                                LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, strTmp, "Superviseur", SeverityLevel.error);
                            }

                            SendDefaultIpTod(m_curIpState);
                        }
                    }
                }

                catch (Exception e)
                {
                    LogHandler.Write((UInt32)LogPeriod.None, IDCOOPERATEDATATRANSFER, "Exception in the IP fault determination thread: " + e.Message, "DebugFile", SeverityLevel.warning);
                    // When the exception handler says so, the exception is rethrown out of the
                    // thread method, ending the loop. Otherwise the loop goes on.
                    if (ExceptionHandler.HandleException(e))
                    {
                        throw;
                    }
                }
                isFirstLoop = false;
                // The stop event also ends this wait, and ends the loop even while the service
                // stays running.
                if (m_WaitDefautIp.WaitOne(m_IpDefaultFrequency))
                    break;
            }
        }

        /// <summary>
        /// Returns true for an IP fault and false when the check is not applicable or some address
        /// answers. It returns true at once when the service is not Running, including when Paused.
        /// </summary>
        private bool IsDefaultIp(string[] ipAddresses)
        {
            // One Ping instance is reused for every try and disposed when the method returns.
            using (var p1 = new Ping())
            {
                bool has0000 = false;
                bool hasOtherAddress = false;
                int indexEmpty = 0;

                if (State != AutomateState.Running)
                {
                    return true;
                }
                foreach (string ipAddress in ipAddresses)
                {
                    if (ipAddress != null)
                    {
                        if (String.Compare(ipAddress, "0.0.0.0") == 0)
                            has0000 = true;
                        else
                            hasOtherAddress = true;
                    }
                    else
                    {
                        indexEmpty++;
                    }
                }
                // Exactly four null entries mean the check is not configured, and no fault is
                // reported.
                if (indexEmpty == 4)
                {
                    LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("IP fault not set, all addresses are empty"), "DebugFile", SeverityLevel.warning);
                    return false;
                }
                if (has0000 && !hasOtherAddress)
                {
                    LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("IP fault not set, all addresses are set at 0.0.0.0"), "DebugFile", SeverityLevel.warning);
                    return false;
                }

                bool vIsDnsError = false;
                if ((State == AutomateState.Running) | (State == AutomateState.Paused))
                {
                    foreach (string ipAddress in ipAddresses)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(ipAddress))
                            {
                                continue;
                            }
                            if (ipAddress.Contains("0.0.0.0"))
                            {
                                continue;
                            }

                            IPAddress vTempIpAddress = null;
                            if (!IPAddress.TryParse(ipAddress, out vTempIpAddress))
                            {
                                try
                                {
                                    // A name is resolved through DNS and its first address is
                                    // used. If resolution fails, the name is skipped and the next
                                    // address is tried.
                                    vTempIpAddress = System.Net.Dns.GetHostEntry(ipAddress).AddressList.FirstOrDefault();
                                    LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("DNS resolution of {0} succeeded", ipAddress), "DebugFile", SeverityLevel.debug);
                                    vIsDnsError = false;
                                }
                                catch (Exception)
                                {
                                    LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("DNS resolution of {0} not possible", ipAddress), "DebugFile", SeverityLevel.debug);
                                    vIsDnsError = true;
                                    continue;
                                }
                            }
                            else
                            {
                                vTempIpAddress = IPAddress.Parse(ipAddress);
                                vIsDnsError = false;
                                LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("Parse of address {0} successful: {1}", ipAddress, vTempIpAddress), "DebugFile", SeverityLevel.debug);
                            }
                            // Each address gets up to five pings. The first successful reply
                            // returns false at once. If every try of every address fails, the
                            // method falls through and reports a fault.
                            for (int i = 0; i < 5; i++)
                            {
                                if ((State == AutomateState.Running) | (State == AutomateState.Paused))
                                {
                                    PingReply p = null;

                                    var vPrevTimeNow = DateTime.Now;
                                    try
                                    {
                                        // A null address, which a resolution with no results can
                                        // give, makes Send throw. The catch below logs it, and the
                                        // try counts as failed.
                                        p = p1.Send(vTempIpAddress);
                                    }
                                    catch (Exception)
                                    {
                                        LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("Ping of address {0} not possible", vTempIpAddress), "DebugFile", SeverityLevel.warning);
                                    }
                                    if (p != null)
                                    {
                                        if (p.Status == IPStatus.Success)
                                        {
                                            if (vIsDnsError == false)
                                            {
                                                LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("Address {0} responded to ping", vTempIpAddress), "DebugFile", SeverityLevel.debug);
                                                return false;
                                            }
                                            else
                                            {
                                                // EX 682 pas de test de ping réussis
                                            }
                                        }
                                        else
                                        {
                                            LogHandler.Write((UInt32)LogPeriod.None, IDFRAMEWORKCOMIPMANAGER, string.Format("Address {0} did not respond to ping", vTempIpAddress), "DebugFile", SeverityLevel.warning);
                                        }
                                    }
                                    if ((State == AutomateState.Running) | (State == AutomateState.Paused))
                                    {
                                        //EX 646900 Attente max de 5 sec (et non pas 15 sec)
                                        var vDeltaTime = DateTime.Now - vPrevTimeNow;
                                        // Each try is padded to 5 s from its start. Example: a
                                        // ping taking 1200 ms is followed by a 3800 ms sleep. A
                                        // try lasting 5 s or more gets a further full 5000 ms
                                        // sleep.
                                        int sleepTime = (int)(5000 - vDeltaTime.TotalMilliseconds);
                                        if (sleepTime > 0)
                                        {
                                            Thread.Sleep(sleepTime);
                                        }
                                        else
                                        {
                                            Thread.Sleep(5000);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An unexpected error for one address is logged, and the loop moves on
                            // to the next address.
                            LogHandler.Write((UInt32)LogPeriod.None, 0, e.Message, "DebugFile", SeverityLevel.debug);
                        }
                    }
                }
                // Reached when no address answered, or when the state left Running and Paused
                // during the tries. Both cases report a fault.
                return true;
            }
        }
        #endregion
    }
}
