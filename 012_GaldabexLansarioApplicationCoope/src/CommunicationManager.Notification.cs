/*
 * Routes incoming messages through the communication manager: actions, station informations and
 * exploitation parameters. Notify is the entry point; it does nothing unless State is
 * AuthorizedTreatment. While the connection is down it buffers payloads in
 * m_NoCnxNotificationQueue. Once connected it drains that queue in arrival order before handling
 * the new payload, and ConnexionEstablished drains it too on the first Connected event.
 * NotificationProcess sends each message by runtime type. Actions start asynchronous station
 * requests, informations are merged into the matching station's stored information, and
 * exploitation parameters are queued for the emission thread through m_SendingData and
 * m_WaitEmission.
 */
#region Reference
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;
using System.Linq;

using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Common.Patterns;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;

#endregion

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    /// <summary>
    /// Classe implémentant la méthode de gestion des communications.
    /// </summary>
    public partial class CommunicationManager : INotify<IMessage>
    {
        #region Internal Methods

        /// <summary>
        /// Mise en file d'émission d'un paramètre d'exploitation et réveil du thread d'émission si celui ci est en attente de données.
        /// </summary>
        /// <param name="param">Paramètre d'exploitation à envoyer.</param> 
        private void NotifyByExploitationParameter(ExploitationParameter param)
        {
            // Stays -1 only on the null branch, so the reception log shows -1 when no parameter
            // was supplied.
            int numberById = -1;
            

            // Shared by both log writes below, so the station and information fields set here also
            // appear on the send log line.
            EventLogComplements eventLog = new EventLogComplements();

            if (param != null)
            {

                numberById = param.NumberInStation;
                var timestamp = param.TimeStamp;
                string namePath;
                // The text is picked by runtime type and used only for logging; for example, a
                // WeeklyPeriod instance logs as "Periode Hebdo", and any other subtype falls to
                // the unknown text.
                if (param is WeeklyPeriod)
                    namePath = "Periode Hebdo";
                else if (param is AnnualPeriod)
                    namePath = "Periode Annuelle";
                else if (param is BatteryKindEP)
                    namePath = "Type Pile";
                else
                    namePath = "Parametre d'exploit inconnu";



                Station station = param.Station;

                // Both stay -1 when the parameter has no station; despite its name, stationLabel
                // receives the station's SiteNumber, not its Label.
                int stationLabel = -1;
                int informationNumber = -1;

                if (station != null)
                {
                    eventLog.StationLabel = station.Label;
                    stationLabel = station.SiteNumber;
                    eventLog.StationNumber = stationLabel.ToString();
                }

                eventLog.InformationLabel = param.Label;
                informationNumber = param.NumberInStation;


                eventLog.InformationNumber = informationNumber.ToString();




                string message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFPARAMEXPLOIT, namePath, numberById, timestamp);
                LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);


                // Only an Idle parameter is queued. Its state is switched to
                // WaitingForTransmission before it is enqueued, so a second notification for the
                // same object while it is still pending is logged but not queued again.
                if (param.RoutingState == RoutingState.Idle)
                {
                    //Mis en file d'emission
                    TransmissionTOD tod = ConvertBOToTOD(param);
                    // Changed before the log line is built, so RoutingStateFormater reports the
                    // new waiting state rather than Idle.
                    param.RoutingState = RoutingState.WaitingForTransmission;

                    string msg = string.Format(CultureInfo.InvariantCulture, MSG_SENDEXPLOITATIONPARAMETER,
                                                                            stationLabel,
                                                                            namePath,
                                                                            numberById,
                                                                            informationNumber,
                                                                            param.TransfertNumber,
                                                                            param.RoutingStateFormater());

                    LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, msg, "DebugFile", SeverityLevel.Debug, eventLog);


                    // The item is enqueued before the event is set, so the woken emission thread
                    // finds data in m_SendingData when it resumes.
                    m_SendingData.Enqueue(tod);
                    m_WaitEmission.Set();
                }
            }
            else
            {
                // No parameter to describe, so the reception log gets a placeholder type, -1 and a
                // default DateTime.
                numberById = -1;
                var timestamp = new DateTime();
                string type = "No ExploitationParameter";

                string message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFPARAMEXPLOIT, type, numberById, timestamp);
                LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);
            }

        }

        /// <summary>
        /// Dispatches one message by its runtime type. It is called by Notify and by
        /// ConnexionEstablished while they hold m_LockNoCnxQueue, so backlog items and live
        /// payloads are processed one at a time in queue order.
        /// </summary>
        private void NotificationProcess(IMessage message)
        {
            // This test is a separate if, not part of the chain below, so an Action is also
            // checked against the Information and ExploitationParameter branches.
            if (message as BusinessObjects.Action != null)
            {
                NotifyAction(message as BusinessObjects.Action);
            }
            if (message as Information != null)
            {
                PLStation station = null;
                Information information = null;
                //Recherche de la station
                lock (m_LockStationsList)
                {
                    // The configuration flag decides whether the incoming information's parent
                    // station is matched by serial number or by address. The lookup runs under
                    // m_LockStationsList because the list is shared with the other station
                    // lookups.
                    if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                        station = m_StationsList.
                                OfType<PLStation>().
                                FirstOrDefault(x => x.SerialNumber == (message as Information).ParentStation.SerialNumber);
                    else
                        station = m_StationsList.
                                OfType<PLStation>().
                                FirstOrDefault(x => x.Adress == (message as Information).ParentStation.Adress);
                    
                }
                // An unknown station leaves information null, and the message is then silently
                // dropped.
                if (station != null)
                {
                    // Recherche de l'information par son numéro dans la station
                    LogicalInformation logicalInformation = message as LogicalInformation;
                    NumericInformation numericInformation = message as NumericInformation;
                    // The station's logical or numeric list is chosen from the message's runtime
                    // type; an Information of any other kind finds nothing and is ignored.
                    if (logicalInformation != null)
                    {
                        information = station.LogicalInformations.FirstOrDefault(x => x.NumberInStation == (message as Information).NumberInStation);
                    }
                    else if (numericInformation != null)
                    {
                        information = station.NumericInformations.FirstOrDefault(x => x.NumberInStation == (message as Information).NumberInStation);
                    }

                }
                if (information != null)
                {
                    // The stored station object, not the incoming message, is the one kept and
                    // updated.
                    information.UpdateWithDiff(message, information);
                    // Plain reference assignment, so every change made through copyOfInformation,
                    // including SetValue, alters the stored information itself.
                    Information copyOfInformation = information;
                    copyOfInformation.ParentStation = information.ParentStation;

                    // The value is applied after the diff update, so the incoming value is what
                    // NotifyByInformation sees.
                    if (message is NumericInformation)
                        copyOfInformation.SetValue((message as NumericInformation).Value);
                    if (message is LogicalInformation)
                        copyOfInformation.SetValue((message as LogicalInformation).Value);

                    NotifyByInformation(copyOfInformation);

                    // Only a logical information of category LU whose extended information is a
                    // PLDiag feeds the fault dictionary.
                    if (copyOfInformation is LogicalInformation && copyOfInformation.Category == Category.LU && ((copyOfInformation.ExtendedInformation != null) && copyOfInformation.ExtendedInformation is PLDiag))
                    {
                        BusinessObjects.Station stationDecodeur = copyOfInformation.GetMainStation();
                        lock (m_LockDefautPL)
                        {
                            // Only an entry that already exists for the main station's label is
                            // changed, and only when its value differs; stations missing from
                            // m_DefautPLStationDico are not added here.
                            if (stationDecodeur != null && stationDecodeur is PLStation && m_DefautPLStationDico.ContainsKey((stationDecodeur as PLStation).Label) &&
                                        m_DefautPLStationDico[(stationDecodeur as PLStation).Label] != (copyOfInformation as LogicalInformation).Value)
                            {
                                //Mise a jour du dictionnaire
                                m_DefautPLStationDico[(stationDecodeur as PLStation).Label] = (copyOfInformation as LogicalInformation).Value;
                            }
                        }
                    }
                }
            }
            else if (message as ExploitationParameter != null)
            {
                // Exploitation parameters go to the emission path above.
                NotifyByExploitationParameter(message as ExploitationParameter);
            }
        }

        #endregion

        #region INotify<IMessage> Members

        /// <summary>
        /// An exception raised while handling, including the null argument, is passed to
        /// ExceptionHandler.HandleException. It is rethrown only when that call returns true;
        /// otherwise it is swallowed.
        /// </summary>
        public void Notify(IMessage payload)
        {
            try
            {
                if (payload == null)
                {
                    throw new ArgumentNullException("payload");
                }
                // In any other automaton state the payload is discarded, neither processed nor
                // buffered.
                if (State == AutomateState.AuthorizedTreatment)
                {
                    // While disconnected, payloads are only stored; they are handled later, either
                    // by the next Notify call after reconnection or by ConnexionEstablished.
                    if (!m_IsConnectionEstablished)
                    {
                        lock (m_LockNoCnxQueue)
                        {
                            m_NoCnxNotificationQueue.Enqueue(payload);
                        }
                    }
                    else
                    {
                        // The backlog is emptied before the current payload is processed, which
                        // keeps notifications in arrival order.
                        lock (m_LockNoCnxQueue)
                        {
                            while (m_NoCnxNotificationQueue.Count > 0)
                            {
                                //Traite toutes les notifications arrivées durant la déconnection
                                IMessage notif = m_NoCnxNotificationQueue.Dequeue();
                                NotificationProcess(notif);
                            }
                        }
                        NotificationProcess(payload);
                    }
                }
            }
            catch (Exception e)
            {
                if (ExceptionHandler.HandleException(e))
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Chooses the request from MethodName and reads Parameters by position, checking each
        /// label before casting its value. A non-empty list must hold as many entries as the branch
        /// indexes (three for StartKeepsCalling, two for the others except one for
        /// RequestConfigurationParameters); a shorter list throws on indexing, and the exception
        /// reaches the catch in Notify.
        /// </summary>
        private void NotifyAction(BusinessObjects.Action payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }
           
            string message = "";
            EventLogComplements eventLog = new EventLogComplements();

            // Checked again here because this method does not rely on its caller having tested the
            // state.
            if (State == AutomateState.AuthorizedTreatment)
            {

                if (payload.MethodName == "StartKeepsCalling")
                {
                    int duration = 0;
                    int link = 0;
                    int label = 0;

                    string labelStation = string.Empty;

                    // An empty parameter list skips both logging and the request, so the action
                    // has no effect.
                    if (payload.Parameters.Count > 0)
                    {
                        if (payload.Parameters[0].Label == "Label")
                        {
                            // A value whose type does not match the cast throws
                            // InvalidCastException.
                            labelStation = (string)payload.Parameters[0].Value;
                        }
                        if (payload.Parameters[1].Label == "Duration")
                        {
                            duration = (int)payload.Parameters[1].Value;
                        }
                        if (payload.Parameters[2].Label == "Link")
                        {
                            link = (int)payload.Parameters[2].Value;
                        }
                        // The description is built first and then wrapped in the reception-message
                        // format.
                        message = string.Format(CultureInfo.InvariantCulture, "Calling equipment (Site = {0}) with maintained communication for {1} seconds", labelStation, duration);
                        message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFACTION, message);

                        eventLog.Complement5 = label.ToString();

                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);
                        // For example, the parameters ("Label","S1"), ("Duration",30), ("Link",2)
                        // lead to EnsureConnectedAndPLIRequestAsync("S1", 30, Manual, 2).
                        // StartCall passes -1 as the duration and StopInterrogation passes 0.
                        EnsureConnectedAndPLIRequestAsync(labelStation, duration, RequestType.Manual, link);
                    }
                }

                if (payload.MethodName == "StartCall")
                {
                    int label = 0;
                    int link = 0;

                    string labelStation = string.Empty;

                    if (payload.Parameters.Count > 0)
                    {
                        if (payload.Parameters[0].Label == "Label")
                        {
                            labelStation = (string)payload.Parameters[0].Value;
                        }

                        // Link is the second entry here, whereas StartKeepsCalling expects
                        // Duration in that position.
                        if (payload.Parameters[1].Label == "Link")
                        {
                            link = (int)payload.Parameters[1].Value;
                        }

                        message = string.Format(CultureInfo.InvariantCulture, "Calling equipment (Site = {0})", labelStation);
                        message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFACTION, message);

                        eventLog.StationNumber = label.ToString();

                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);
                        EnsureConnectedAndPLIRequestAsync(labelStation, -1, RequestType.Manual, link);
                    }
                }

                if (payload.MethodName == "StopInterrogation")
                {
                    int label = 0;
                    int link = 0;

                    string labelStation = string.Empty;

                    if (payload.Parameters.Count > 0)
                    {
                        if (payload.Parameters[0].Label == "Label")
                        {
                            labelStation = (string)payload.Parameters[0].Value;
                        }

                        if (payload.Parameters[1].Label == "Link")
                        {
                            link = (int)payload.Parameters[1].Value;
                        }

                        message = string.Format(CultureInfo.InvariantCulture, "Hanging up the equipment (Site = {0})", labelStation);
                        message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFACTION, message);

                        eventLog.StationNumber = label.ToString();

                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);
                        EnsureConnectedAndPLIRequestAsync(labelStation, 0, RequestType.Manual, link);
                    }
                }

                // This action reverses the order: Link is expected first and Label second.
                if (payload.MethodName == "RequestExploitationParameters")
                {
                    int link = 0;

                    string label = string.Empty;

                    if (payload.Parameters.Count > 0)
                    {
                        if (payload.Parameters[0].Label == "Link")
                        {
                            link = (int)payload.Parameters[0].Value;
                        }

                        if (payload.Parameters[1].Label == "Label")
                        {
                            label = (string)payload.Parameters[1].Value;
                        }

                        message = string.Format(CultureInfo.InvariantCulture, "Request operating parameters from equipment (Site = {0})", label);
                        message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFACTION, message);

                        // The station label string is stored in the StationNumber field of the log
                        // complement.
                        eventLog.StationNumber = label;

                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);

                        // This branch calls EnsurePLIRequestAsync, which takes no duration,
                        // instead of the connect-and-request call used by the three branches
                        // above.
                        EnsurePLIRequestAsync(label, link);
                    }
                }

                if (payload.MethodName == "RequestConfigurationParameters")
                {
                    string label = string.Empty;

                    if (payload.Parameters.Count > 0)
                    {
                        if (payload.Parameters[0].Label == "Label")
                        {
                            label = (string)payload.Parameters[0].Value;
                        }

                        message = string.Format(CultureInfo.InvariantCulture, "Request configuration parameters from equipment (Site = {0})", label);
                        message = string.Format(CultureInfo.InvariantCulture, MSG_RECEPTIONNOTIFACTION, message);

                        eventLog.StationNumber = label;

                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug, eventLog);
                        
                        // Runs synchronously on the notifying thread, unlike the asynchronous
                        // requests above, so the notifying thread waits for the data-transfer call
                        // to return.
                        RequestConfigurationParameters(label);
                    }
                }
            }
        }


        #endregion


        #region Connexion

        /// <summary>
        /// Traitement de l'événement de changement d'état de la connexion.
        /// </summary>
        /// <param name="sender">Non utilisé.</param>
        /// <param name="e">Evénement contenant l'état de la connexion.</param>
        private void ConnexionEstablished(object sender, GenericEventArgs<ConnexionEventArgs> e)
        {
            //Traitement de la liste des notif en attente de connexion
            if (e.Data.ConnexionState == ConnexionState.Connected)
            {

                // Only the change from disconnected to connected drains the backlog; repeated
                // Connected events skip it.
                if (!m_IsConnectionEstablished)
                {
                    // The flag is set before draining, so a concurrent Notify goes the connected
                    // way and waits on the same lock rather than adding to the queue being
                    // emptied.
                    m_IsConnectionEstablished = true;

                    //Vidage de la file des notifications en attente de connexion
                    if (State == AutomateState.AuthorizedTreatment)
                    {
                        lock (m_LockNoCnxQueue)
                        {
                            while (m_NoCnxNotificationQueue.Count > 0)
                            {
                                IMessage notif = m_NoCnxNotificationQueue.Dequeue();
                                NotificationProcess(notif);
                            }
                        }
                    }

                }
                // Set on every Connected event, including repeats, so any thread waiting on
                // m_WaitConnection is released.
                m_WaitConnection.Set();
            }
            else
            {
                // Any other state clears the flag, so later notifications are buffered until the
                // next Connected event.
                m_IsConnectionEstablished = false;
            }
        }

        #endregion

        #region Requests

        /// <summary>
        /// Envoi d'une demande de lecture des paramètres d'exploitation.
        /// </summary>
        /// <param name="label">Libellé de la station.</param>
        /// <param name="link">Liaison utilisée.</param>
        private void RequestExploitationParameters(string label, int link)
        {
            int errorCode = 0;

            //log
            EventLogComplements messageTab = new EventLogComplements();

            if (m_StationsList != null)
            {
                PLStation station = null;

                lock (m_LockStationsList)
                {
                    // Only a station with this label that has a CommunicationModel and IsNewPL set
                    // qualifies; if there is none, the method returns without logging anything.
                    station = m_StationsList.
                                  OfType<PLStation>().
                                  FirstOrDefault(x => x.Label == label && x.CommunicationModel != null && x.IsNewPL);
                }
                if (station != null)
                {
                    // On failure the error code and site number are logged at debug level and the
                    // method returns before the success log.
                    if (!m_DataTransfer.ExploitationParameterRequest(station.Label, link, out errorCode))
                    {
                        string message = string.Format(CultureInfo.InvariantCulture, MSG_DTEXPLOITATIONPARAMETERREQUESTERROR, errorCode, station.SiteNumber);
                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug);
                        return;
                    }
                    var messageFormated = string.Format(CultureInfo.InvariantCulture, MSG_DTPLIREQUESTPARAMEXPLOIT_NEWPL, station.SiteNumber);
                    messageTab.StationLabel = station.Label;
                    messageTab.StationNumber = station.SiteNumber.ToString();
                    LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, messageFormated, "DebugFile", SeverityLevel.Debug, messageTab);
                }
            }
        }

        private void RequestConfigurationParameters(string label)
        {
            int errorCode = 0;
            EventLogComplements messageTab = new EventLogComplements();

            if (m_StationsList != null)
            {
                PLStation station = null;

                lock (m_LockStationsList)
                {
                    // Matches on label alone, with no CommunicationModel or IsNewPL filter, unlike
                    // the exploitation-parameter requests.
                    station = m_StationsList.
                                  OfType<PLStation>().
                                  FirstOrDefault(x => x.Label == label);
                }
                if (station != null)
                {
                    if (!m_DataTransfer.PLIConfigurationRequest(station.Label, out errorCode))
                    {
                        string message = string.Format(CultureInfo.InvariantCulture, MSG_DTCONFIGURATIONPARAMETERREQUESTERROR, errorCode, station.SiteNumber);
                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug);

                        // On failure, the station's first logical information with a PLDiag
                        // extension is set to true and raised through NewElementArrived, if
                        // anything is subscribed.
                        LogicalInformation LIConfigFromFrontier = station.LogicalInformations.FirstOrDefault(x => x.ExtendedInformation != null && x.ExtendedInformation is PLDiag);
                        if (LIConfigFromFrontier != null)
                        {
                            LIConfigFromFrontier.Value = true;
                            if (NewElementArrived != null)
                                NewElementArrived(this, new GenericEventArgs<IMessage>(LIConfigFromFrontier));
                        }


                        // Every failure path, whether the request fails, the station is unknown or
                        // the list is null, writes the same auto-configuration failure line to the
                        // Equipement log.
                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, CommunicationManager.MODULEID, "Communication\t'" + label + "'\t"
                                                                                                  + "Auto-configuration failed.", "Equipement", SeverityLevel.Exception);

                        return;
                    }

                    var messageFormated = string.Format(CultureInfo.InvariantCulture, MSG_DTCONFIGURATIONPARAMETERREQUEST, station.SiteNumber);
                    LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, messageFormated, "DebugFile", SeverityLevel.Informational);
                    return;
                }


                // Reached when the label matches no station; a warning goes to the debug log
                // before the failure line.
                var messageNotConfig = string.Format(CultureInfo.InvariantCulture, "RequestConfigurationParameters: equipment does not exist");
                LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, messageNotConfig, "DebugFile", SeverityLevel.Warning);
                LogHandler.Write((int)ModuleCode.GuiFileteFournie, CommunicationManager.MODULEID, "Communication\t'" + label + "'\t"
                                                                                                  + "Auto-configuration failed.", "Equipement", SeverityLevel.Exception);


                return;
            }
            // Reached only when m_StationsList is null.
            LogHandler.Write((int)ModuleCode.GuiFileteFournie, CommunicationManager.MODULEID, "Communication\t'" + label + "'\t"
                                                                                                  + "Auto-configuration failed.", "Equipement", SeverityLevel.Exception);

        }



        private void UpdateExploitationParameters(string label, int link)
        {
            int errorCode = 0;
            EventLogComplements messageTab = new EventLogComplements();

            //Recherche de la station
            if (m_StationsList != null)
            {
                PLStation station = null;

                lock (m_LockStationsList)
                {
                    // Same request as RequestExploitationParameters but without the IsNewPL
                    // filter. It also logs at informational level and records an unknown station
                    // instead of returning silently.
                    station = m_StationsList.
                                  OfType<PLStation>().
                                  FirstOrDefault(x => x.Label == label && x.CommunicationModel != null);
                }
                //Envoi demande si station trouvée
                if (station != null)
                {

                    // The data-transfer call fills errorCode; on failure it is logged with the
                    // site number and the method stops.
                    if (!m_DataTransfer.ExploitationParameterRequest(station.Label, link, out errorCode))
                    {
                        string message = string.Format(CultureInfo.InvariantCulture, MSG_DTEXPLOITATIONPARAMETERREQUESTERROR, errorCode, station.SiteNumber);
                        LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, message, "DebugFile", SeverityLevel.Debug);
                        return;
                    }
                    var messageFormated = string.Format(CultureInfo.InvariantCulture, MSG_DTPLIREQUESTPARAMEXPLOIT, station.SiteNumber);
                    messageTab.StationLabel = station.Label;
                    messageTab.StationNumber = station.SiteNumber.ToString();
                    LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, messageFormated, "DebugFile", SeverityLevel.Informational, messageTab);
                }
                else
                {
                    // errorCode is still 0 here because no request was made; the label that
                    // matched nothing is logged with it.
                    var messageNOk = string.Format(CultureInfo.InvariantCulture, MSG_STATIONERROR, errorCode, label);
                    LogHandler.Write((int)ModuleCode.GuiFileteFournie, MODULEID, messageNOk, "DebugFile", SeverityLevel.Informational, messageTab);


                }
            }
        }

        #endregion

    }
}
