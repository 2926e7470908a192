/*
 * Converts business objects (information points, weekly periods and annual periods) into transfer
 * objects for the data-transfer layer, and starts and stops acquisition. Start attaches handlers
 * to the data-transfer events and groups the configured information by station address and then by
 * transfer number for MappingInitialize. It then starts the data-transfer layer, sets State to
 * Running and launches named worker threads for current states, archives, archive notification,
 * configuration, exploitation parameters, front-end states and sending. Stop does work only from
 * Running. It wakes each thread through its wait handle, joins it with a timeout, clears the
 * shared collections, detaches the same handlers and ends in Idle. The station list and the
 * no-connection queue are shared with other code and are touched only under m_LockStationsList and
 * m_LockNoCnxQueue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Patterns;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    public partial class CommunicationManager : INotify<IMessage>, IDisposable
    {
        #region Méthodes privées

        /// <summary>
        /// Copies an annual period into its transfer object. The transfer number and the start and
        /// stop day, month, hour and minute are always copied. Station address, site number, serial
        /// number and protocol are copied only when the station is a PLStation. Protocol.NA and any
        /// protocol not listed in the switch leave apTod.Protocol as it was. The method only sets
        /// members and never replaces the reference passed by ref.
        /// </summary>
        private static void MappingBOToTOD(AnnualPeriod ap, ref APTOD apTod)
        {
            apTod.TransferNumber = ap.TransfertNumber;

            // A null Station fails the is test, so the station fields are simply skipped rather
            // than throwing.
            if (ap.Station is PLStation)
            {
                apTod.StationAddress = (ap.Station as PLStation).Adress;
                apTod.StationSiteNumber = (ap.Station as PLStation).SiteNumber;
                apTod.StationSerialNumber = (ap.Station as PLStation).SerialNumber;
                switch ((ap.Station as PLStation).Protocol)
                {
                    case Protocol.NA:
                        break;
                    case Protocol.Lacbus:
                        apTod.Protocol = SubProtocol.Lacbus;
                        break;
                    case Protocol.Galdabex:
                        apTod.Protocol = SubProtocol.Galdabex;
                        break;
                }
            }
            // The period bounds are copied whether or not the station block ran, so a period
            // without a PLStation still carries its dates.
            apTod.StartDay = ap.StartDay;
            apTod.StartMonth = ap.StartMonth;
            apTod.StartHour = ap.StartHour;
            apTod.StartMinute = ap.StartMinute;
            apTod.StopDay = ap.StopDay;
            apTod.StopMonth = ap.StopMonth;
            apTod.StopHour = ap.StopHour;
            apTod.StopMinute = ap.StopMinute;
        }

        /// <summary>
        /// Fills only the station fields of an information transfer object, taking them from the
        /// main station that info reports. It is meant to work with the other mappings in
        /// ConvertBOToTOD, which set the remaining fields.
        /// </summary>
        private static void MappingStationBOToTOD(Information info,
                                               ref TransmissionInformationTOD infoTod)
        {
            var mainStation = info.GetMainStation();
            if (mainStation == null)
            {
                mainStation = info.GetMainStation();
            }
            // When there is no main station or it is not a PLStation, infoTod is left unchanged. A
            // protocol other than Lacbus or Galdabex also leaves infoTod.Protocol unchanged.
            if (mainStation != null && mainStation is PLStation)
            {
                // The address, site and serial number come from the same PLStation, so the
                // transfer object always describes one station consistently.
                infoTod.StationAddress = (mainStation as PLStation).Adress;
                infoTod.StationSiteNumber = (mainStation as PLStation).SiteNumber;
                infoTod.StationSerialNumber = (mainStation as PLStation).SerialNumber;
                if ((mainStation as PLStation).Protocol == Protocol.Lacbus)
                {
                    infoTod.Protocol = SubProtocol.Lacbus;
                }
                else if ((mainStation as PLStation).Protocol == Protocol.Galdabex)
                {
                    infoTod.Protocol = SubProtocol.Galdabex;
                }
            }
        }

        /// <summary>
        /// Picks the transfer-object type from the runtime type of bo and returns null when bo is
        /// none of the handled types. The three checks are independent ifs. If an object matched
        /// several of them, a later branch would replace the result: AnnualPeriod wins over
        /// WeeklyPeriod, which wins over Information.
        /// </summary>
        private static TransmissionTOD ConvertBOToTOD(object bo)
        {
            TransmissionTOD result = null;

            // Each as-cast yields null for a non-matching type, so the variables below act as type
            // tests.
            var info = bo as Information;
            var numericInfo = bo as NumericInformation;
            var logialInfo = bo as LogicalInformation;
            var wp = bo as WeeklyPeriod;
            var ap = bo as AnnualPeriod;

            if (info != null)
            {
                result = new TransmissionInformationTOD();
                var tmpTMI = result as TransmissionInformationTOD;

                // InformationType is set only when ExtendedInformation is a
                // TransmissionInformation; any other or null extension leaves it at its default.
                var tmpStationInfo = info.ExtendedInformation as TransmissionInformation;
                if (info.ExtendedInformation != null && tmpStationInfo != null)
                {
                    tmpTMI.InformationType = MappingBOToTOD(tmpStationInfo.TransmissionType);
                }

                // The logical and numeric mappings run only inside the Information branch. A
                // logical or numeric object therefore gets its extra fields only when it is also
                // an Information.
                if (logialInfo != null)
                {
                    MappingBOToTOD(logialInfo, ref tmpTMI);
                }

                if (numericInfo != null)
                {
                    MappingBOToTOD(numericInfo, ref tmpTMI);
                }

                // NodeName and NodeValue are set on the base TransmissionTOD after the specific
                // mappings, so they hold the values from info.
                result.NodeName = info.NodeName;
                result.NodeValue = info.NodeValue;
            }
            if (wp != null)
            {
                // A weekly period produces a WPTOD filled by its own MappingBOToTOD overload; no
                // information fields are set on it.
                result = new WPTOD();
                var tmpWPTOD = result as WPTOD;
                MappingBOToTOD(wp, ref tmpWPTOD);
            }
            if (ap != null)
            {
                // An annual period produces an APTOD filled by the overload above, which also
                // carries its station identity.
                result = new APTOD();
                var tmpAPTOD = result as APTOD;
                MappingBOToTOD(ap, ref tmpAPTOD);
            }

            return result;
        }

        /// <summary>
        /// Convert a list of Information into a dictionary passable to DataTransfer
        /// </summary>
        /// <param name="infoList"></param>
        /// <returns>Dictionary(StationAdress, Dictionary(TransferNumber, List(TransmissionInformationTOD)))</returns>
        private Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>>
        convertInformationListToDictionary(IEnumerable<Information> infoList)
        {
            //init return value :
            var res = new Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>>();

            // Builds a two-level grouping in enumeration order. For example, items at address "A"
            // with transfer numbers 1 and 2 and one item at "B" with transfer number 1 give {"A":
            // {1: [a1], 2: [a2]}, "B": {1: [b1]}}. ParentStation is read for every item, so each
            // item must have one.
            foreach (var curInform in infoList)
            {
                //create adress entry if not exist
                if (!res.ContainsKey(curInform.ParentStation.Adress))
                {
                    // The address entry is created before conversion, so an address shows up even
                    // if its item is the first one seen for it.
                    res.Add(curInform.ParentStation.Adress, new Dictionary<int, List<TransmissionInformationTOD>>());
                }
                // The transfer number used as the inner key comes from the converted object, not
                // from the business object.
                var curTOD = ConvertBOToTOD(curInform);

                //create transfer number entry if not exist
                if (!res[curInform.ParentStation.Adress].ContainsKey(curTOD.TransferNumber))
                {
                    // Each transfer number gets its list on first use; later items with the same
                    // address and number are appended to that list.
                    res[curInform.ParentStation.Adress].Add(curTOD.TransferNumber,
                                                            new List<TransmissionInformationTOD>());
                }
                // The as-cast turns any result that is not a TransmissionInformationTOD into a
                // null entry in the list.
                res[curInform.ParentStation.Adress][curTOD.TransferNumber].Add(curTOD as TransmissionInformationTOD);
            }
            return res;
        }

        /// <summary>
        /// convertit la liste d'information BO en liste d'informations TOD pour le fonctionnement de DataTransfer
        /// </summary>
        /// <param name="infoList"></param>
        /// <returns>Success response type</returns>
        public int ConvertInformationListToTransmissionInformationTOD(IEnumerable<Information> infoList)
        {
            // The Success value is only a starting value. MappingInitialize overwrites intResult
            // through its out parameter, so the method returns whatever code that call reports.
            var intResult = (int)MessageResponseType.Success;

            //init paramters :
            var infoTODDico =
                new Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>>();

            // A null list still leads to a MappingInitialize call, with an empty dictionary, so
            // the data-transfer layer is always given a mapping.
            if (infoList != null)
            {
                infoTODDico = convertInformationListToDictionary(infoList);
            }
            m_DataTransfer.MappingInitialize(infoTODDico, out intResult);
            return intResult;
        }
        #endregion

        #region Méthodes publiques

        /// <summary>
        /// Lance l'acquisition
        /// </summary>
        public void Start()
        {
            // Any exception goes to ExceptionHandler.HandleException and is rethrown only when it
            // returns true. Otherwise Start returns quietly, leaving whatever handlers and threads
            // were set up before the failure.
            try
            {
                #region Associer les evènements Data Transfer            
                // Nine handlers are attached before the data-transfer layer is started, so events
                // it raises once started reach this class; Stop detaches the same nine.
                m_DataTransfer.ReceivedCurrentStatesEvent += CurrentStatesEventReceived;
                m_DataTransfer.ConnexionEstablishedEvent += ConnexionEstablished;
                m_DataTransfer.ReceivedArchivesEvent += ArchivesEventReceived;
                m_DataTransfer.ReceivedConfigurationEvent += ConfigurationEventReceived;
                m_DataTransfer.ReceivedExploitationParametersEvent += ExploitationParameterEventReceived;
                m_DataTransfer.ReceivedFrontEndStatesEvent += FrontEndStatesEventReceived;
                m_DataTransfer.ReceivedFrameFromDataLoggerEvent += FrameFromDataLoggerReceived;
                m_DataTransfer.ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent += ReceivedConfigurationRequestAndSendFromDataLoggerReceived;
                m_DataTransfer.UpdateNoInterrogationDelay += UpdateInterrogationDelay;
                #endregion
                // success receives the out code of each data-transfer call in turn.
                int success;
                //init paramters :
                var infoTODDico =
                    new Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>>();

                // Same grouping as ConvertInformationListToTransmissionInformationTOD, here fed
                // from the InfoList of initComObject.
                if (initComObject.InfoList != null)
                {
                    infoTODDico = convertInformationListToDictionary(initComObject.InfoList);
                }
                m_DataTransfer.MappingInitialize(infoTODDico, out success);

                // Collects the PLStations that have a CommunicationModel, reading m_StationsList
                // under its lock so the enumeration does not overlap changes made under the same
                // lock, such as the clear in Stop.
                var plSTationList = new List<PLStation>();
                lock (m_LockStationsList)
                {
                    if (m_StationsList != null)
                    {
                        // Where keeps only PLStation entries, so the cast done by the typed
                        // foreach variable always succeeds.
                        foreach (PLStation station in m_StationsList.Where(x => x is PLStation))
                        {
                            if (station.CommunicationModel != null)
                            {
                                plSTationList.Add(station as PLStation);
                            }
                        }
                    }
                }
                // The no-connection queue is created once and only if missing. Stop clears it but
                // keeps the instance, so a later Start reuses the same queue.
                lock (m_LockNoCnxQueue)
                {
                    if (m_NoCnxNotificationQueue == null)
                        m_NoCnxNotificationQueue = new QueueThreadSafe<IMessage>();
                }

                success = 0;

                // The data-transfer layer is started before State becomes Running and before any
                // worker thread exists.
                m_DataTransfer.Start(out success);

                // State is set to Running before the threads start. This is the value Stop checks
                // before doing any shutdown work.
                State = AutomateState.Running;

                //lancement de thread de reception :
                m_ReceivedCurrentStatesThread = new Thread(ReceivedCurrentStatesThread);
                m_ReceivedCurrentStatesThread.Name = "SMMCommunication_ReceivedCurrentStatesThread";
                m_ReceivedCurrentStatesThread.Start();

                // Covers index 0 only. An archive thread still alive at that index is left
                // running, and no new terminated event is created for it. A new thread gets its
                // index as start argument and a fresh, unsignalled ManualResetEvent.
                for (int i = 0; i < 1; i++)
                {
                    bool startThread = true;
                    if ((m_ReceivedArchiveThread[i] != null) && m_ReceivedArchiveThread[i].IsAlive)
                    {
                        startThread = false;
                    }
                    if (startThread)
                    {
                        // The event is replaced together with the thread, so each archive thread
                        // pairs with its own terminated event that Stop sets later.
                        m_ReceivedArchiveThread[i] = new Thread(ReceivedArchivesThread);
                        m_ArchiveTerminatedEvents[i] = new ManualResetEvent(false);

                        m_ReceivedArchiveThread[i].Name = "SMMCommunication_ReceivedArchiveThread" + i.ToString();
                        m_ReceivedArchiveThread[i].Start((object)i);
                    }
                }

                // The archive notification thread is started after the archive receiver it
                // follows, and Stop joins it after that receiver.
                m_NotifyInformationFromArchiveThread = new Thread(NotifyInformationFromArchivesThread);
                m_NotifyInformationFromArchiveThread.Name = "SMMCommunication_NotifyInformationFromArchivesThread";
                m_NotifyInformationFromArchiveThread.Start();

                m_ReceivedConfigurationThread = new Thread(ReceivedConfigurationThread);
                m_ReceivedConfigurationThread.Name = "SMMCommunication_ReceivedConfigurationThread";
                m_ReceivedConfigurationThread.Start();

                m_ReceivedExploitationParameterThread = new Thread(ReceivedExploitationParameterThread);
                m_ReceivedExploitationParameterThread.Name = "SMMCommunication_ReceivedExploitationParameterThread";
                m_ReceivedExploitationParameterThread.Start();

                m_ReceivedFrontEndStatesThread = new Thread(ReceivedFrontEndStatesThread);
                m_ReceivedFrontEndStatesThread.Name = "SMMCommunication_ReceivedFrontEndStatesThread";
                m_ReceivedFrontEndStatesThread.Start();

                // The sending thread starts last among the workers; Stop shuts it down first,
                // before the data-transfer layer stops.
                m_SendingThread = new Thread(SendingThread);
                m_SendingThread.Name = "SMMCommunication_SendingThread";
                m_SendingThread.Start();

                // LacBus PC communication starts only after all workers run. Default-IP listening
                // then begins only when IPTestPeriod is above zero and at least one address is
                // configured; for example, a period of 0 or an empty address list skips it.
                m_DataTransfer.StartCommunicationLacBusPC(out success);
                // Lancement de l'écoute des adresses IP par défaut
                if (initComObject.CommunicationParameters.IPTestPeriod > 0 &&
                    initComObject.IPAddresses != null &&
                    initComObject.IPAddresses.IPAddress != null &&
                    initComObject.IPAddresses.IPAddress.Count() > 0)
                {
                    (m_DataTransfer as IIpDefaultListener).StartListeningToIpDefault(initComObject.IPAddresses.IPAddress,
                    initComObject.CommunicationParameters.IPTestPeriod);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.HandleException(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Passes the data-transfer UpdateNoInterrogationDelay event on through
        /// NoInterrogationDelay, with this class as sender and the same argument; with no
        /// subscribers nothing happens.
        /// </summary>
        void UpdateInterrogationDelay(object sender, ComIpTransfertObject e)
        {
            if (NoInterrogationDelay != null)
                NoInterrogationDelay(this, e);
        }

        /// <summary>
        /// Arrête l'acquisition.
        /// </summary>
        public void Stop(bool hasNTServiceDemand)
        {
            // Outer handler follows the same rethrow rule as Start; an inner handler below keeps
            // thread shutdown errors from skipping the cleanup.
            try
            {
                // successCode stays 0 until m_DataTransfer.Stop sets it, so the warnings logged
                // for the two sending threads always format 0.
                int successCode = 0;
                // Only a Running manager is stopped; a second Stop, or a Stop before Start, does
                // nothing. State then moves through Stopping to Idle.
                if (State == AutomateState.Running)
                {

                    State = AutomateState.Stopping;

                    try
                    {
                        //arret thread d'emission/reception
                        m_WaitEmission.Set();
                        // Every thread is shut down the same way: its wait handle is signalled so
                        // it wakes, Join waits up to MAX_TIMEOUT_THREAD, a warning is logged and
                        // Abort called if it is still alive, and the field is cleared so a later
                        // Start creates a new thread.
                        if (m_SendingThread != null)
                        {
                            if ((m_SendingThread.IsAlive) &&
                                (!m_SendingThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg = string.Format(CultureInfo.InvariantCulture, MSG_SENDINGTHREADSTOPERROR, successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_SendingThread.Abort();
                            }
                            m_SendingThread = null;
                        }
                        // Stop the thread that sends information for the ip polling
                        m_WaitIPP.Set();
                        // The IP polling sender is stopped with the same steps, after its wait
                        // handle is set.
                        if (m_SendingIPPThread != null)
                        {
                            if ((m_SendingIPPThread.IsAlive) &&
                                (!m_SendingIPPThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg = string.Format(CultureInfo.InvariantCulture, MSG_SENDINGIPPTHREADSTOPERROR, successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_SendingIPPThread.Abort();
                            }
                            m_SendingIPPThread = null;
                        }

                        // The data-transfer layer is stopped after the sending threads and before
                        // the receiving threads are woken. A false result logs the code it
                        // returned and shutdown continues.
                        if (!m_DataTransfer.Stop(hasNTServiceDemand, out successCode))
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, MSG_DTSTOPERROR, successCode);
                            LogHandler.Write(
                                            0,
                                            MODULEID,
                                            msg,
                                            "DebugFile",
                                            SeverityLevel.Warning);
                        }

                        //arret thread de reception
                        m_WaitFrontEndStates.Set();
                        // All receive wait handles are set before any join, so every receiving
                        // thread can wake and finish while each is joined in turn.
                        m_WaitExploitationParameter.Set();
                        m_WaitCurrentStates.Set();
                        ArchiveEventSet();
                        m_WaitConfiguration.Set();

                        if (m_ReceivedFrontEndStatesThread != null)
                        {
                            if ((m_ReceivedFrontEndStatesThread.IsAlive)
                                && (!m_ReceivedFrontEndStatesThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg =
                                    string.Format(CultureInfo.InvariantCulture, MSG_DIAGNOSTICTHREADSTOPERROR, successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_ReceivedFrontEndStatesThread.Abort();
                            }
                            m_ReceivedFrontEndStatesThread = null;
                        }
                        if (m_ReceivedExploitationParameterThread != null)
                        {
                            if ((m_ReceivedExploitationParameterThread.IsAlive) &&
                                (!m_ReceivedExploitationParameterThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg = string.Format(
                                                            CultureInfo.InvariantCulture,
                                                            MSG_EXPLOITATIONPARAMETERTHREADSTOPERROR,
                                                            successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_ReceivedExploitationParameterThread.Abort();
                            }
                            m_ReceivedExploitationParameterThread = null;
                        }
                        if (m_ReceivedCurrentStatesThread != null)
                        {
                            if ((m_ReceivedCurrentStatesThread.IsAlive) &&
                                (!m_ReceivedCurrentStatesThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg =
                                    string.Format(CultureInfo.InvariantCulture, MSG_CURRENTSTATETHREADSTOPERROR, successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_ReceivedCurrentStatesThread.Abort();
                            }
                            m_ReceivedCurrentStatesThread = null;
                        }

                        // Index 0 only, matching the single archive thread that Start creates.
                        for (int i = 0; i < 1; i++)
                        {
                            if (m_ReceivedArchiveThread[i] != null)
                            {
                                if ((m_ReceivedArchiveThread[i].IsAlive)
                                    && (!m_ReceivedArchiveThread[i].Join(MAX_TIMEOUT_THREAD)))
                                {
                                    string msg = string.Format(CultureInfo.InvariantCulture, MSG_ARCHIVETHREADSTOPERROR, successCode);
                                    LogHandler.Write(
                                                    0,
                                                    MODULEID,
                                                    msg,
                                                    "DebugFile",
                                                    SeverityLevel.Warning);
                                    m_ReceivedArchiveThread[i].Abort();
                                }
                                m_ReceivedArchiveThread[i] = null;
                            }
                        }

                        // The terminated events are set after the archive threads are joined, so
                        // anything waiting on them is released before the notification thread is
                        // joined.
                        foreach (var evt in m_ArchiveTerminatedEvents)
                        {
                            evt.Set();
                        }

                        if (m_NotifyInformationFromArchiveThread != null)
                        {
                            if ((m_NotifyInformationFromArchiveThread.IsAlive) &&
                                (!m_NotifyInformationFromArchiveThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg = string.Format(CultureInfo.InvariantCulture, MSG_CONFIGURATIONTHREADSTOPERROR, successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_NotifyInformationFromArchiveThread.Abort();
                            }
                            m_NotifyInformationFromArchiveThread = null;
                        }
                        if (m_ReceivedConfigurationThread != null)
                        {
                            if ((m_ReceivedConfigurationThread.IsAlive) &&
                                (!m_ReceivedConfigurationThread.Join(MAX_TIMEOUT_THREAD)))
                            {
                                string msg = string.Format(CultureInfo.InvariantCulture, MSG_CONFIGURATIONTHREADSTOPERROR, successCode);
                                LogHandler.Write(
                                                0,
                                                MODULEID,
                                                msg,
                                                "DebugFile",
                                                SeverityLevel.Warning);
                                m_ReceivedConfigurationThread.Abort();
                            }
                            m_ReceivedConfigurationThread = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while stopping threads is logged with EVENT_STOPERROR and
                        // swallowed, so the collection cleanup and handler removal below still
                        // run.
                        string msg =
                            string.Format(CultureInfo.InvariantCulture, "Unknown error when shutting down the module: {0}", ex.Message);

                        LogHandler.Write(EVENT_STOPERROR,
                                        MODULEID,
                                        msg,
                                        "DebugFile",
                                        SeverityLevel.Warning);
                    }
                    // The shared collections are emptied so that a later Start begins with no
                    // leftover stations, queued notifications or polling targets.
                    m_LastCommDateStationDico.Clear();
                    lock (m_LockNoCnxQueue)
                    {
                        m_NoCnxNotificationQueue.Clear();
                    }
                    m_PlStationLinkedToNetStationList.Clear();
                    lock (m_LockStationsList)
                    {
                        // The station list is cleared and then set to null under its lock. Start's
                        // null check then skips the station scan until another list is assigned.
                        m_StationsList.Clear();
                        m_StationsList = null;
                    }
                    m_PlToInterrogate.Clear();

                    // Detaches exactly the nine handlers Start attached. A later Start therefore
                    // attaches each once again rather than twice.
                    m_DataTransfer.ReceivedCurrentStatesEvent -= CurrentStatesEventReceived;
                    m_DataTransfer.ConnexionEstablishedEvent -= ConnexionEstablished;
                    m_DataTransfer.ReceivedArchivesEvent -= ArchivesEventReceived;
                    m_DataTransfer.ReceivedConfigurationEvent -= ConfigurationEventReceived;
                    m_DataTransfer.ReceivedExploitationParametersEvent -= ExploitationParameterEventReceived;
                    m_DataTransfer.ReceivedFrontEndStatesEvent -= FrontEndStatesEventReceived;
                    m_DataTransfer.UpdateNoInterrogationDelay -= UpdateInterrogationDelay;
                    m_DataTransfer.ReceivedFrameFromDataLoggerEvent -= FrameFromDataLoggerReceived;
                    m_DataTransfer.ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent -= ReceivedConfigurationRequestAndSendFromDataLoggerReceived;
                    // Idle is reached only after cleanup. If cleanup throws, State stays Stopping
                    // and the exception goes to the outer handler.
                    State = AutomateState.Idle;
                }
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.HandleException(ex))
                {
                    throw;
                }
            }
        }
        #endregion
    }
}
