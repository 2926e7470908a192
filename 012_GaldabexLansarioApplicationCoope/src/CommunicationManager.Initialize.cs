/*
 * Initialize rebuilds the manager's session state from an init object. It clears the station
 * caches and keeps the supplied station list. It then builds one InitComIp entry per usable PL
 * station and, when the global station's front end has an Ethernet card in slot 0, passes those
 * entries and the communication parameters to the data-transfer layer. It then records PL stations
 * linked to network stations and creates fresh thread-safe receive and send queues. On the
 * notification path, NotifyByInformation logs each information and forwards acquired ones received
 * for the PLI to NotifyByTransmissionInformation, which resolves the matching local information,
 * checks numeric bounds, converts it, enqueues it on m_SendingData and signals emission; that
 * queue exists only once Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Patterns;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    public partial class CommunicationManager : IDisposable, INotify<IMessage>
    {
        /// <summary>
        /// Clears the earlier lists before refilling them, so a second call replaces the previous
        /// state instead of appending to it. Any exception is passed to
        /// ExceptionHandler.HandleException and rethrown only when that returns true; otherwise the
        /// method returns quietly, and any steps after the failure, such as recreating the queues,
        /// are not done.
        /// </summary>
        public void Initialize(ComManagerInitObject init)
        {
            try
            {
                m_PlStationLinkedToNetStationList.Clear();
                m_LastCommDateStationDico.Clear();
                // This dictionary is cleared under m_LockDefautPL, the lock tied to it, while the
                // other caches above are cleared without a lock.
                lock (m_LockDefautPL)
                {
                    m_DefautPLStationDico.Clear();
                }
                m_PLIList.Clear();
                PLStationList.Clear();

                // Only HostAddress is set on this object, and it serves to carry the Ethernet card
                // address into the data-transfer init object.
                ConnexionParameters connexionParameter = new ConnexionParameters();

                initComObject = init;
                GlobalStation globalStation = null;

                lock (m_LockStationsList)
                {
                    // The list reference from the init object is kept as is and may be null; every
                    // later use checks for null. If the list holds no GlobalStation, globalStation
                    // stays null, which skips both PLI registration and data-transfer
                    // initialization below.
                    m_StationsList = initComObject.StationList;
                    if (m_StationsList != null)
                    {
                        globalStation = m_StationsList.OfType<GlobalStation>().FirstOrDefault();
                    }
                }

                #region Loading of the list of the PiOB

                EventLogComplements eventLogComplement = new EventLogComplements();

                lock (m_LockStationsList)
                {
                    if (m_StationsList != null)
                    {
                        // Keeps only PLStation entries, in the order of the station list, so
                        // PLStationList is empty when the list is null or holds no PL station.
                        foreach (Station station in m_StationsList)
                        {
                            PLStation plStation = station as PLStation;
                            if (plStation != null)
                            {
                                PLStationList.Add(plStation);
                            }
                        }
                    }
                }

                #endregion


                #region Loading parameters to Data Transfer
                // Each PL station that passes the check below adds exactly one InitComIp to
                // m_PLIList; the others are silently left out of the data-transfer registration.
                foreach (PLStation PlStation in PLStationList)
                {
                    // A station is skipped when it lacks a communication model or a support list,
                    // or when that list is empty, and every station is skipped when the global
                    // station or its front end is missing. Together these checks ensure index 0 of
                    // PLSupport exists.
                    if (PlStation.CommunicationModel != null && PlStation.PLSupport != null && globalStation != null && globalStation.FrontEnd != null && PlStation.PLSupport.Count > 0)
                    {
                        InitComIp iocom;
                        // Si il y a un METEO
                        if (PlStation.CommunicationModel.MediaSupportTypes.Count > 0)
                        {
                            // The first support gives the primary IP, retry count and minimum
                            // interval; the second support is optional, so with a single support
                            // the secondary IP is null and its retry count and interval become 0.
                            // Example: one support with NbRetry 5 and interval 60 gives 5 and 60
                            // for the primary and 0 and 0 for the secondary.
                            iocom = new InitComIp(PlStation.PLSupport.ToArray()[0].IPAdress, PlStation.PLSupport.ElementAtOrDefault(1)?.IPAdress, PlStation.SiteNumber, PlStation.Label, PlStation.CommunicationModel.AuthenticationPwd, PlStation.CommunicationModel.PLIAlarmAcknowledgement, PlStation.CommunicationModel.Pwd, PlStation.PLSupport.ToArray()[0].NbRetry, (PlStation.PLSupport.ElementAtOrDefault(1)?.NbRetry ?? 0), PlStation.CommunicationModel.NumberPC, PlStation.CommunicationModel.PLISettingDate, PlStation.CommunicationModel.AuthenticationChallenge, PlStation.SerialNumber, PlStation.ReadConfiguration, PlStation.NoHistory, initComObject.CommunicationParameters.PortNumber, initComObject.CommunicationParameters.PortNumberSecure, PlStation.CommunicationModel.SecuredAuthentication, PlStation.EquipmentType, PlStation.Adress, PlStation.NbHistoryToRead, PlStation.PLSupport.ToArray()[0].MinimumCommunicationInterval, (PlStation.PLSupport.ElementAtOrDefault(1)?.MinimumCommunicationInterval ?? 0));
                        }
                        // Si on a un FTA
                        else
                        {
                            // Same arguments as the branch above, except both retry counts are
                            // fixed at 3 whatever the supports hold; the minimum intervals still
                            // come from the supports.
                            iocom = new InitComIp(PlStation.PLSupport.ToArray()[0].IPAdress, PlStation.PLSupport.ElementAtOrDefault(1)?.IPAdress, PlStation.SiteNumber, PlStation.Label, PlStation.CommunicationModel.AuthenticationPwd, PlStation.CommunicationModel.PLIAlarmAcknowledgement, PlStation.CommunicationModel.Pwd, 3, 3, PlStation.CommunicationModel.NumberPC, PlStation.CommunicationModel.PLISettingDate, PlStation.CommunicationModel.AuthenticationChallenge, PlStation.SerialNumber, PlStation.ReadConfiguration, PlStation.NoHistory, initComObject.CommunicationParameters.PortNumber, initComObject.CommunicationParameters.PortNumberSecure, PlStation.CommunicationModel.SecuredAuthentication, PlStation.EquipmentType, PlStation.Adress, PlStation.NbHistoryToRead, PlStation.PLSupport.ToArray()[0].MinimumCommunicationInterval, (PlStation.PLSupport.ElementAtOrDefault(1)?.MinimumCommunicationInterval ?? 0));
                        }

                        // Ajout du PLStation aux PLStation successfully registered
                        m_PLIList.Add(iocom);
                    }
                }

                // Data transfer is initialized only when a global station with a front end exists;
                // otherwise m_PLIList is built but never handed over.
                if (globalStation != null && globalStation.FrontEnd != null)
                {
                    // Takes the first communication card that is an EthernetCard placed in Slot0;
                    // cards in other slots are ignored, and without one the data transfer is not
                    // initialized at all.
                    EthernetCard MyEthernetCard =
                        globalStation.FrontEnd.CommunicationCards.FirstOrDefault(
                            x => x is EthernetCard && x.Position == RackSlots.Slot0) as EthernetCard;

                    // L'Ent a une carte ethernet Slot 0
                    if (MyEthernetCard != null)
                    {
                        // The slot 0 card's IP address becomes the host address the data-transfer
                        // layer uses.
                        connexionParameter.HostAddress = MyEthernetCard.IPAddress;

                        int retCode = 0;
                        // RegistredPL receives the m_PLIList reference itself, so it holds the
                        // entries built above. InitializationMaxNumber is fixed at 7, and
                        // SecuredAuthentification is true only when AuthenticationMethod equals
                        // Secured. Every other value comes straight from the communication
                        // parameters.
                        DtInitObject dtInitObject = new DtInitObject
                        {
                            AsyncSending = false,
                            Checksum = string.Empty,
                            SqliteFilePath = string.Empty,
                            TransfertSqliteFile = false,
                            PasswordPCCom = string.Empty,
                            HostAdress = connexionParameter.HostAddress,
                            HostPort = initComObject.CommunicationParameters.PortNumber,
                            HostPortSecured = initComObject.CommunicationParameters.PortNumberSecure,
                            InitializationMaxNumber = 7,
                            MaxIpDirectCnx = initComObject.CommunicationParameters.MaxIncomingIPConnection,
                            MaxIpDirectTelegestionCnx = initComObject.CommunicationParameters.MaxOutgoingIPConnection,
                            PcNumber = initComObject.CommunicationParameters.PCNumber,
                            RegistredPL = m_PLIList,
                            TimeOutReceiveData = initComObject.CommunicationParameters.TimeOutReceiveData,
                            SecuredAuthentification = (initComObject.CommunicationParameters.AuthenticationMethod != Galdabex.Lansario.Application.Cooperate.ConfigurationManager.EnumAuthenticationMethod.Secured ? false : true),
                            TimeBetweenInterrogation = initComObject.CommunicationParameters.TimeBetweenInterrogation,
                            NbFrameTry = initComObject.CommunicationParameters.NbFrameTry,
                            SetDateTime = initComObject.CommunicationParameters.SetDateTime,
                            AuthentifyBySerialNumber = initComObject.CommunicationParameters.IdentifyBySerialNumber,
                            AckAlarm = initComObject.CommunicationParameters.AckAlarm, // présence normale TELE A
                            TimeOutToConnect = initComObject.CommunicationParameters.TimeOutToConnect,
                            MaxHistoFrame = initComObject.CommunicationParameters.MaxHistoFrames,
                            CertificatePath = initComObject.CommunicationParameters.Certificate,
                            CertificatPassword = initComObject.CommunicationParameters.Password
                        };

                        // A failed initialization is only logged with the returned code; the
                        // method goes on to build the linked-station list and the queues.
                        if (!m_DataTransfer.Initialize(dtInitObject, out retCode))
                        {
                            string msgErr = string.Format(CultureInfo.InvariantCulture, MSG_DTINITIALIZEERROR, retCode);
                            LogHandler.Write(0, MODULEID, msgErr, "DebugFile", SeverityLevel.ERROR);
                        }
                    }
                }

                #endregion

                // Walks every PLStation in the list, including those skipped by the registration
                // check above.
                lock (m_LockStationsList)
                {
                    if (m_StationsList != null)
                    {
                        // We will try to connect even at PLI that does not belong to the same network 
                        foreach (PLStation station in m_StationsList.OfType<PLStation>())
                        {
                            // A station is kept only when the wrapper finds at least one network
                            // station for it, so stations with none never enter
                            // m_PlStationLinkedToNetStationList.
                            PlStationLinkedToNetworkStation elementPLLinked = new PlStationLinkedToNetworkStation(station);
                            if (elementPLLinked.NeworkStationList.Count > 0)
                            {
                                m_PlStationLinkedToNetStationList.Add(elementPLLinked);
                            }
                        }
                    }
                }

                // New queue instances replace any previous ones on each call, so items still
                // waiting in the old queues are no longer reachable through these fields.
                m_ReceivedExploitationParameter = new QueueThreadSafe<IEnumerable<TransmissionExploitationParameterTOD>>();
                m_ReceivedCurrentStates = new QueueThreadSafe<List<ReceivedInformationTOD>>();
                m_ReceivedArchive = new QueueThreadSafe<ReceivedInformationTOD>();
                m_ReceivedConfiguration = new QueueThreadSafe<ReceivedConfigurationTOD>();
                m_ReceivedFrontEndStates = new QueueThreadSafe<ReceivedFrontEndStatesTOD>();
                m_SendingData = new QueueThreadSafe<TransmissionTOD>();
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.HandleException(ex))
                    throw;
            }
        }

        /// <summary>
        /// Writes the history-refusal flag on the data-transfer object under m_NoHistoryLock.
        /// </summary>
        public void NotifyNoHistory(bool historicRefusal)
        {
            lock (m_NoHistoryLock)
                m_DataTransfer.HistoricRefusal = historicRefusal;
        }

        /// <summary>
        /// Assigns the caller's list reference under m_AvailableConfigurationsLock, so later
        /// changes the caller makes to that same list are seen through m_AvailableConfigurations.
        /// </summary>
        public void NotifyConfigurationAvailable(List<Equipment> equipements)
        {
            lock (m_AvailableConfigurationsLock)
                m_DataTransfer.m_AvailableConfigurations = equipements; // Copie de la liste qu'on prend en référence
        }

        #region Methods to be implemented according to pattern INotify <IMessage>

        #region INotify <Information> Methods
        /// <summary>
        /// Does nothing unless ExtendedInformation is a TransmissionInformation. It looks up the
        /// local counterpart of the incoming information in the matching PL station and fills the
        /// event-log labels. A numeric value outside its Min and Max is dropped. Otherwise the
        /// incoming information is converted and queued for sending, and the emission thread is
        /// woken.
        /// </summary>
        private void NotifyByTransmissionInformation(Information info)
        {
            TransmissionInformation infroTransmission = info.ExtendedInformation as TransmissionInformation;

            // These defaults appear in the reception log when no local numeric or logical
            // information is found: value text "?", number -1 and the default DateTime.
            string TstampString = "?";
            DateTime TimeStamp = new DateTime();
            int NumberInStation = -1;

            var eventLogComplement = new EventLogComplements();

            if (infroTransmission != null)
            {
                NumericInformation numericInfo = null;
                LogicalInformation logicalInfo = null;
                Station station = null;

                // PLI's informtion is sent by PCI
                // We have to get PLI linked to this iniformetion

                NumericInformation info1 = info as NumericInformation;
                // Numeric case: the PL station is found first, then the information inside it with
                // the same NumberInStation.
                if (info1 != null)
                {
                    PLStation pliStation;
                    lock (m_LockStationsList)
                    {
                        // The PL station is matched either on serial number or on address, as
                        // chosen by IdentifyBySerialNumber; the first match wins.
                        if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                        {
                            pliStation =
                                m_StationsList.OfType<PLStation>()
                                    .FirstOrDefault(x => x.SerialNumber == info1.ParentStation.SerialNumber);
                        }
                        else
                        {
                            pliStation =
                                m_StationsList.OfType<PLStation>()
                                    .FirstOrDefault(x => x.Adress == info1.ParentStation.Adress);
                        }
                    }
                    if (pliStation != null)
                    {
                        // Only the first numeric information with the same NumberInStation is
                        // used; a missing station or number leaves numericInfo null.
                        numericInfo =
                            pliStation.NumericInformations.FirstOrDefault(
                                x => x.NumberInStation == info1.NumberInStation);
                    }

                    // When no local information is found, only an error is logged; the message is
                    // still converted and queued further down.
                    if (numericInfo != null)
                    {
                        // The main station supplies the label and site number for the event log,
                        // and further down its protocol decides the Smart handling.
                        station = numericInfo.GetMainStation();
                        if (station != null)
                        {
                            eventLogComplement.StationLabel = station.Label;
                            eventLogComplement.StationNumber = station.SiteNumber.ToString();
                        }
                        else
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, MSG_INFORMATION_NOSTATION,
                                info1.NumberInStation, info1.ParentStation.SiteNumber);

                            LogHandler.Write(0, MODULEID, msg, "DebugFile", SeverityLevel.ERROR);
                        }
                    }
                    else
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, MSG_TRANSMISSION_INFORMATION,
                            info1.NumberInStation, info1.ParentStation.SiteNumber);

                        LogHandler.Write(0, MODULEID, msg, "DebugFile", SeverityLevel.ERROR);
                    }

                }


                // Logical case, resolved exactly like the numeric one above but searching
                // LogicalInformations.
                LogicalInformation info2 = info as LogicalInformation;
                if (info2 != null)
                {
                    PLStation pliStation;
                    lock (m_LockStationsList)
                    {
                        if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                        {
                            pliStation =
                                m_StationsList.OfType<PLStation>()
                                    .FirstOrDefault(x => x.SerialNumber == info2.ParentStation.SerialNumber);
                        }
                        else
                        {
                            pliStation =
                                m_StationsList.OfType<PLStation>()
                                    .FirstOrDefault(x => x.Adress == info2.ParentStation.Adress);
                        }
                    }
                    if (pliStation != null)
                    {
                        logicalInfo =
                            pliStation.LogicalInformations.FirstOrDefault(
                                x => x.NumberInStation == info2.NumberInStation);
                    }

                    if (logicalInfo != null)
                    {
                        station = logicalInfo.GetMainStation();
                        if (station != null)
                        {
                            eventLogComplement.StationLabel = station.Label;
                            eventLogComplement.StationNumber = station.SiteNumber.ToString();
                        }
                        else
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, MSG_INFORMATION_NOSTATION,
                                info2.NumberInStation, info2.ParentStation.SiteNumber);

                            LogHandler.Write(0, MODULEID, msg, "DebugFile", SeverityLevel.ERROR);
                        }
                    }
                    else
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, MSG_TRANSMISSION_INFORMATION,
                            info2.NumberInStation, info2.ParentStation.SiteNumber);

                        LogHandler.Write(0, MODULEID, msg, "DebugFile", SeverityLevel.ERROR);
                    }

                        
                }

                // Value, timestamp and labels are read from the resolved local information, not
                // from the incoming one.
                if (numericInfo != null)
                {
                    double Value = numericInfo.Value;
                    NumberInStation = numericInfo.NumberInStation;
                    // TstampString carries the value's text here, not a time.
                    TstampString = Value.ToString();
                    TimeStamp = numericInfo.TimeStamp;

                    eventLogComplement.InformationLabel = numericInfo.Label;
                    eventLogComplement.InformationNumber = numericInfo.NumberInStation.ToString();

                    // The range is inclusive, and an out-of-range value returns before the routing
                    // state changes and before anything is queued, so it is never sent. Example:
                    // Min 0, Max 100, value 120 is logged and dropped; 100 goes on.
                    if (Value < numericInfo.Min || Value > numericInfo.Max)
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, "Information <Ident{0} Site {1}>: Value {2} out of bounds", NumberInStation, numericInfo.ParentStation.SiteNumber, Value);
                        LogHandler.Write(0, MODULEID, msg, "DebugFile", SeverityLevel.ERROR, eventLogComplement);
                        return;
                    }
                }
                if (logicalInfo != null)
                {
                    // Logical values have no range check.
                    bool Value = logicalInfo.Value;
                    TstampString = Value.ToString();
                    TimeStamp = logicalInfo.TimeStamp;

                    eventLogComplement.InformationLabel = logicalInfo.Label;
                    eventLogComplement.InformationNumber = logicalInfo.NumberInStation.ToString();
                }

                // This log shows the routing state as it was received, before it is changed to
                // ToSend.
                string msgRec = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFINFO, "Output transmission information", NumberInStation, TimeStamp, TstampString, infroTransmission.RoutingState);
                LogHandler.Write(0, MODULEID, msgRec, "DebugFile", SeverityLevel.ERROR, eventLogComplement);

                // SCADA Information to be sent to PLI
                infroTransmission.RoutingState = RoutingState.ToSend;

                #region 

                // station is the main station from whichever branch resolved last; it is null when
                // no local information was found, which rules out the Smart case.
                PLStation tmpPLStation = station as PLStation;
                // The conversion uses the incoming information, not the local copy found above.
                TransmissionTOD transmissionTOD = ConvertBOToTOD(info);


                // For a Smart-protocol station sending TSH or TSHB information, the routing state
                // moves straight to Sent and NewElementArrived is raised with the incoming
                // information; the message is still queued below.
                if (tmpPLStation != null && tmpPLStation.Protocol == Protocol.Smart && transmissionTOD is TransmissionInformationTOD)
                {
                    if ((transmissionTOD as TransmissionInformationTOD).InformationType == TransmissionTypeTOD.TSH
                        || (transmissionTOD as TransmissionInformationTOD).InformationType == TransmissionTypeTOD.TSHB)
                    {
                        infroTransmission.RoutingState = RoutingState.Sent;
                        // The null check lets this run with no subscriber attached.
                        if (NewElementArrived != null)
                        {
                            NewElementArrived(this, new GenericEventArgs<IMessage>(info));
                        }

                    }

                }



                #endregion

                // Message To be sent
                m_SendingData.Enqueue(transmissionTOD);

                
                // Signalled after the enqueue, so a thread waiting on m_WaitEmission finds the
                // message already in the queue when it wakes.
                m_WaitEmission.Set();

            }
        }

      
        /// <summary>
        /// Logs every call at ERROR severity with its routing state, then passes on only acquired
        /// information whose transmission is directed to the PLI and is in the Received state.
        /// </summary>
        private void NotifyByInformation(Information info)
        {
            string RoutingInfo = string.Empty;

                        // RoutingInfo stays empty when the information has no
                        // TransmissionInformation.
                        if (info.ExtendedInformation is TransmissionInformation)
                        {
                            RoutingInfo =
                                (info.ExtendedInformation as TransmissionInformation).RoutingState.ToString();
                        }

            string msg = string.Format("SMMCommunication NotifyByInformation : Number = {0} Site = {1} Label = {2} RoutingState = {3} Locked HMI = {4}", info.NumberInStation.ToString(), info.ParentStation.SiteNumber, info.Label, RoutingInfo, info.IsPLLockedIHM.ToString());
            LogHandler.Write(0, MODULEID, msg, "DebugFile", SeverityLevel.ERROR);

            // Any other category, direction or routing state stops here after the log line.
            if (info.Category == Category.Acquired)
            {
                TransmissionInformation transmissionInformation = info.ExtendedInformation as TransmissionInformation;
                if (transmissionInformation != null && transmissionInformation.TransferDirection == TransferDirection.ToPLI
                    && transmissionInformation.RoutingState == RoutingState.Received)
                {
                    NotifyByTransmissionInformation(info);
                }
            }
        }
        #endregion

        #endregion

    }
}
