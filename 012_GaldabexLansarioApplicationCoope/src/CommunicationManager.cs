using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Distributor;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business;
using Galdabex.Lansario.Framework.Common.Patterns;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    /// <summary>
    /// Description of Communication
    /// </summary>
    public partial class CommunicationManager : INotify<IMessage>, IDisposable
    {
        #region Constants

        /// <summary>
        /// Chemin vers le répertoire racine de la configuration des stations
        /// </summary>
        private const string CONFIGURATION_PATH = "Equipments";

        /// <summary>
        /// Nombre maximal de demande d'interrogation PL en attente
        /// </summary>
        private const int MAX_WAITING_REQUESTS = 5;

        internal const string MODULENAME = "SMMCommunication";

        /// <summary>
        /// Constante de la ressource de la fonction d'emission.
        /// </summary>
        private const string RESSOURCE_FUNCTION = "SMMCommunicationFunction";
        #region Evénements loggués

        /// <summary>
        /// Identifiant du module SMMCommunication.
        /// </summary>
        internal const int MODULEID = 32762;

        /// <summary>
        /// Identifiant de l'événement de deconnexion du bus de communication
        /// </summary>
        private const int EVENT_STOPDATATRANSFERERROR = 10;

        private const int EVENT_LOGMODEMDIAGAPPEARANCEMESSAGE = 20;

        private const int EVENT_LOGIPDIAGAPPEARANCEMESSAGE = 21;

        private const int EVENT_LOGIPDIAGNOTUPDATEMESSAGE = 22;

        private const int EVENT_LOGFRONTALDIAGAPPEARANCEMESSAGE = 30;

        private const int EVENT_LOGFRONTALDIAGDISAPPEARANCEMESSAGE = 31;

        private const int EVENT_LOGFRONTALDIAGNOTUPDATEMESSAGE = 32;

        private const int EVENT_LOGCONFIGURATIONMESSAGE = 40;

        private const int EVENT_LOGPLDIAGAPPEARANCEMESSAGE = 110;

        private const int EVENT_LOGPLDIAGDISAPPEARANCEMESSAGE = 111;

        private const int EVENT_LOGPLDIAGNOTUPDATEMESSAGE = 112;

        private const int EVENT_LOGIPDIAGDISAPPEARANCEMESSAGE = 120;

        private const int EVENT_LOGMODEMDIAGDISAPPEARANCEMESSAGE = 121;

        private const int EVENT_LOGMODEMDIAGNOTUPDATEMESSAGE = 122;

        private const int EVENT_LOGBATTERYDIAGDISAPPEARANCEMESSAGE = 130;
        private const int EVENT_LOGBATTERYDIAGAPPEARANCEMESSAGE = 131;
        private const int EVENT_LOGBATTERYDIAGNOTUPDATEMESSAGE = 132;

        private const int EVENT_LOGCONFIGURATIONSAVEERRORMESSAGE = 200;

        private const int EVENT_STOPERROR = 330;

        /// <summary>
        /// Message de défaut liaison PL
        /// </summary>
        private const int EVENT_LOGMAINPLSUPPORDIAG_APPEARANCEMESSAGE = 400;
        /// <summary>
        /// Message de fin de défaut liaison PL
        /// </summary>
        private const int EVENT_LOGMAINPLSUPPORDIAG_DISAPPEARANCEMESSAGE = 401;
        /// <summary>
        /// Identifiant de l'événement de d'apparition du défaut de la liaison secondaire du support
        /// </summary>
        private const int EVENT_LOGSECONDARYPLSUPPORDIAG_APPEARANCEMESSAGE = 402;

        /// <summary>
        /// Identifiant de l'événement de disparition du défaut de la liaison secondaire du support
        /// </summary>
        private const int EVENT_LOGSECONDARYPLSUPPORDIAG_DISAPPEARANCEMESSAGE = 403;

        private const int EVENT_LOGMAINPLSUPPORDIAG_NOUPDATEMESSAGE = 404;

        private const int EVENT_LOGSECONDARYPLSUPPORDIAG_NOUPDATEMESSAGE = 405;


        /// <summary>
        /// Clé de ressource des messages d'information des défauts modem.
        /// </summary>
        private const string RESOURCE_LOGMODEMDIAGAPPEARANCEMESSAGE = "SMMCommunication_ModemDefaultAppearance";
        private const string RESOURCE_LOGMODEMDIAGDISAPPEARANCEMESSAGE = "SMMCommunication_ModemDefaultDisappearance";
        /// <summary>
        /// Clé de ressource des messages d'information des défauts IP
        /// </summary>
        private const string RESOURCE_LOGIPDIAGAPPEARANCEMESSAGE = "SMMCommunication_IpDefaultAppearance";
        private const string RESOURCE_LOGIPDIAGDISAPPEARANCEMESSAGE = "SMMCommunication_IpDefaultDisappearance";

        /// <summary>
        /// Clé de ressource des messages d'information des défauts trame.
        /// </summary>
        private const string RESOURCE_LOGFRONTALDIAGAPPEARANCEMESSAGE = "SMMCommunication_FrontalDefaultAppearance";
        private const string RESOURCE_LOGFRONTALDIAGDISAPPEARANCEMESSAGE = "SMMCommunication_FrontalDefaultDisappearance";

        /// <summary>
        /// Clé de ressource des messages d'information des défauts liaison PL.
        /// </summary>
        private const string RESOURCE_LOGPLDIAGAPPEARANCEMESSAGE = "SMMCommunication_PLDefaultAppearance";
        private const string RESOURCE_LOGPLDIAGDISAPPEARANCEMESSAGE = "SMMCommunication_PLDefaultDisappearance";

        /// <summary>
        /// Clé de ressource des messages d'information des défauts batterie.
        /// </summary>
        private const string RESOURCE_LOGBATDIAGAPPEARANCEMESSAGE = "SMMCommunication_BatDefaultAppearance";
        private const string RESOURCE_LOGBATDIAGDISAPPEARANCEMESSAGE = "SMMCommunication_BatDefaultDisappearance";

        /// <summary>
        /// Clé de ressource des messages d'information des défauts de liaison primaire.
        /// </summary>
        private const string RESOURCE_LOGMAINPLSUPPORTDIAG_APPEARANCEMESSAGE = "SMMCommunication_MainPLSupportDefaultAppearance";
        private const string RESOURCE_LOGMAINPLSUPPORTDIAG_DISAPPEARANCEMESSAGE = "SMMCommunication_MainPLSupportDefaultDisappearance";

        ///<summary>
        /// Clé de ressource des messages d'information des défauts de liaison secondaire.
        /// </summary>
        private const string RESOURCE_LOGSECONDARYPLSUPPORTDIAG_APPEARANCEMESSAGE = "SMMCommunication_SecondaryPLSupportDefaultAppearance";
        private const string RESOURCE_LOGSECONDARYPLSUPPORTDIAG_DISAPPEARANCEMESSAGE = "SMMCommunication_SecondaryPLSupportDefaultDisappearance";

        /// <summary>
        /// Clé de ressource pour la communication de la configuration d'un équipement.
        /// </summary>
        private const string RESOURCE_LOGCONFIGURATIONMESSAGE = "SMMCommunication_ConfigurationReceived";

        /// <summary>
        /// Message d'erreur sur l'enregistrement des fichiers de configuration.
        /// </summary>
        private const string MSG_LOGCONFIGURATIONSAVEERRORMESSAGE = "Error, a configuration file with this name already exists: {0}.";
 
        /// <summary>
        /// Demande d'interrogation PL suite à une demande utilisateur
        /// Message de la ressource "DTPLIRequestUserWithMaintain"
        /// </summary>
        private const string MSG_DTPLIREQUESTUSERWITHMAINTAINMESSAGE = "Calling equipment <N°{0}> on user request with maintained communication for {1} seconds";
        /// <summary>
        /// Demande d'interrogation PL suite à une demande utilisateur
        /// Message de la ressource "DTPLIRequestUser"
        /// </summary>
        private const string MSG_DTPLIREQUESTUSERMESSAGE = "Calling or hanging up equipment <N°{0}> on user request";

        /// <summary>
        /// Demande d'interrogation PL à horaire variable
        /// Message de la ressource "DTPLIRequestTrigger"
        /// </summary>
        private const string MSG_DTPLIREQUESTTRIGGER = "Hourly call for equipment <N°{0}> ({1})"; 
        /// <summary>
        /// Demande d'interrogation PL à période définie
        /// Message de la ressource "DTPeriodicalPLIRequest"
        /// </summary>
        private const string MSG_DTPERIODICALPLIREQUEST = "Periodic call for equipment <N°{0}> (Period:{1} seconds)";
 
        /// <summary>
        /// Demande d'interrogation PL sur changement d'état d'une information logique déclencheur
        /// Message de la ressource "DTPLIRequestTriggeredInfo"
        /// </summary>
        private const string MSG_DTPLIREQUESTTRIGGEDINFO_NETWORKSTATION = "Calling equipment <N°{0}> on change of logical triggering information <Network N°{1}, Information <Ident{2}, N°{3}>>";
        private const string MSG_DTPLIREQUESTTRIGGEDINFO = "Calling equipment <N°{0}> on change of logical triggering information <Equipment <N°{1}>, Information <Ident{2}, N°{3}>>";
        /// <summary>
        /// Type de détection - front montant
        /// Message de la ressource "DTPLIRequestTriggeredInfo-Up"
        /// </summary>
        private const string MSG_DTPLIREQUESTTRIGGEDINFO_UP = "Rising edge detection";
        /// <summary>
        /// Type de détection - front descendant
        /// Message de la ressource "DTPLIRequestTriggeredInfo-Down"
        /// </summary>
        private const string MSG_DTPLIREQUESTTRIGGEDINFO_DOWN = "Falling edge dectection";

        /// <summary>
        /// Identique à la demande d'interrogation PL sur changement d'état d'une information logique mais avec acquittement NOK (pas de trame RAF envoyée)
        /// Message de la ressource "NoDTPLIRequestTriggeredInfoPullUp"
        /// </summary>
        private const string MSG_NODTPLIREQUESTTRIGGEDINFOPULLUP_NETWORKSTATION = "No call to equipment <N°{0}>, no rising edge of triggering information <Network N°{1}, Information <Ident{2}, N°{3}>> Previous value={4} Current value={5}";
        private const string MSG_NODTPLIREQUESTTRIGGEDINFOPULLDOWN_NETWORKSTATION = "No call to equipment <N°{0}>, no falling edge of triggering information <Network N°{1}, Information <Ident{2}, N°{3}>> Previous value={4} Current value={5}";
        private const string MSG_NODTPLIREQUESTTRIGGEDINFOPULLUP = "No call to equipment <N°{0}>, no rising edge of triggering information <Equipment <N°{1}>, Information <Ident{2}, N°{3}>> Previous value={4} Current value={5}";
        private const string MSG_NODTPLIREQUESTTRIGGEDINFOPULLDOWN = "No call to equipment <N°{0}>, no falling edge of triggering information <Equipment <N°{1}>, Information <Ident{2}, N°{3}>> Previous value={4} Current value={5}";

        /// <summary>
        /// Demande explicite de paramètres d'exploit (PL écrit dans la station)
        /// Message de la ressource "DTPLIRequestParamExploit-NewPL"
        /// Le "natif" de la base a demandé l'interrogation du paramétrage de la station après sa création.
        /// </summary>
        private const string MSG_DTPLIREQUESTPARAMEXPLOIT_NEWPL = "New equipment <N°{0}>: explicit request for operating parameters";
        /// <summary>
        ///  Demande explicite de paramètres d'exploit
        ///  "Demande explicite de paramètres d'exploit d'éq. N°[1]".
        ///  Le "natif" de la base a explicitement demandé qu'une station soit interrogée.
        /// </summary>
        private const string MSG_DTPLIREQUESTPARAMEXPLOIT = "Equipment <N°{0}>: explicit request for operating parameters";        

        /// <summary>
        /// Erreur de demande d'interrogation
        /// Message de la ressource "DTPLIRequestError"
        /// Erreur [1] "PLIRequest" - N° de site du PL concerné: [2].
        /// </summary>
        private const string MSG_DTPLIREQUESTERROR = "Error {0} PLIRequest - Equipment site number: {1}.";

        /// <summary>
        /// Perte d'une demande d'interrogation
        /// Message de la ressource "DTPLIRequestWaitingMax"
        /// </summary>
        private const string MSG_DTPLIREQUESTWAITINGMAX = "Lost call request (Too many call requests waiting)";

        /// <summary>
        /// Mise en attente d'une demande d'interrogation
        /// Message de la ressource "DTPLIRequestWaiting"
        /// Mise en attente de la demande d'appel&#160;: [1] en attente(s).
        /// </summary>
        private const string MSG_DTPLIREQUESTWAITING = "Putting the call request on hold: {0} pending wait(s).";

        /// <summary>
        /// Fin d'attente d'une demande d'interrogation
        /// Message de la ressource "DTPLIRequestWaitingEnd"
        /// </summary>
        private const string MSG_DTPLIREQUESTWAITINGEND = "Wait completed for the call request: {0} pending wait(s).";        

        /// <summary>
        /// Message d'erreur de demande d'émission vers l'équipment
        /// </summary>
        private const string DTSETTRANSMISSIONTODERRORMESSAGE = "SMMCommunication --> SMCDataTransfer: Request to send to the equipment Site={0} Setpoint Protocol={1} Address={2}: Failure (Error={3})";

        /// <summary>
        /// Clé de ressource du message d'erreur du statut start du service SMCDataTransfer.
        /// </summary>
        private const string RESOURCE_DTSTARTERRORMESSAGE = "SMCDataTransferBusiness_StartError";

        /// <summary>
        /// Erreur d'appel de la fonction Stop du service DataTransferBusiness
        /// Message de la ressource "DTStopError"
        /// Erreur [1] "Stop"
        /// </summary>
        private const string MSG_DTSTOPERROR = "Error {0} Stop";

        /// <summary>
        /// Arrêt du thread d'émission
        /// </summary>
        private const string MSG_SENDINGTHREADSTOPERROR = "Error stopping the outgoing communication thread.";

        /// <summary>
        /// Arrêt du thread d'interrogation relative aux interrogations automatiques.
        /// </summary>
        private const string MSG_SENDINGIPPTHREADSTOPERROR = "Error stopping auto polling thread";

        /// <summary>
        /// Arrêt du thread de réception des informations diagnostique
        /// </summary>
        private const string MSG_DIAGNOSTICTHREADSTOPERROR = "Error stopping the diagnostic information receiving thread {0}.";

        /// <summary>
        /// Arrêt du thread de récéption des paramètres d'exploitation
        /// </summary>
        private const string MSG_EXPLOITATIONPARAMETERTHREADSTOPERROR = "Error stopping the receiving thread of operating parameters {0}.";

        /// <summary>
        /// Arrêt du thread de récéption des états courant
        /// </summary>
        private const string MSG_CURRENTSTATETHREADSTOPERROR = "Error stopping the current state receiving thread {0}.";

        /// <summary>
        /// Arrêt du thread de récéption des valeurs horodatées
        /// </summary>
        private const string MSG_ARCHIVETHREADSTOPERROR = "Error stopping the time-stamped value receiving thread {0}.";

        /// <summary>
        /// Arrêt du thread de récéption des configurations
        /// </summary>
        private const string MSG_CONFIGURATIONTHREADSTOPERROR = "Error stopping the configuration receiving thread {0}.";

        /// <summary>
        /// Erreur d'appel de la fonction Initialize du service DataTransferBusiness
        /// Message de la ressource "DTInitializeError"
        /// Erreur [1] "Initialize" 
        /// </summary>
        private const string MSG_DTINITIALIZEERROR = "Error {0} Initialize.";

        /// <summary>
        /// Message d'erreur pour une requête de paramètres d'exploitation sur une station qui ne reponds pas.
        /// </summary>
        private const string MSG_DTEXPLOITATIONPARAMETERREQUESTERROR = "Error {0} operating parameter request - equipment site number: {1}";

        /// <summary>
        /// Message d'erreur pour une requête de paramètres de configuration sur une station qui ne reponds pas.
        /// </summary>
        private const string MSG_DTCONFIGURATIONPARAMETERREQUESTERROR = "Error {0} configuration parameter request - equipment site number: {1}";
        /// <summary>
        /// Message pour une requête de paramètres de configuration sur une station qui reponds.
        /// </summary>
        private const string MSG_DTCONFIGURATIONPARAMETERREQUEST = "Success configuration parameter request - equipment site number: {0}";

        /// <summary>
        /// Station non trouvée
        /// Message de la ressource "StationError"
        /// Erreur [1] "MAJ des paramètres d'exploitation" - Station non trouvée: [2].
        /// </summary>
        private const string MSG_STATIONERROR = "Error {0} update operating parameters - equipment not found: {1}"; 
 
 
        /// <summary>
        /// Envoi d'information émission
        /// Message de la ressource "SendTransmissionInformation"
        /// Demande d'appel PL sur changement de l'information d'émission "Information N°{1}"&#160;: PL <N°[0] - Ident[3]> - FT locale=[4] - IHM verrouillée=[5].
        /// </summary>
        private const string MSG_SENDTRANSMISSIONINFORMATION = "Calling equipment <N°{0}> on change of output transmission information <Ident{1}, N°{2}, {3}{4}> (Routing={5}, Locked HMI={6})";
 
        /// <summary>
        /// Envoi d'information émission balise zoom loc
        /// Message de la ressource "SendTransmissionInformationBZL"
        /// Demande d'appel PL sur changement des informations de cde BZL&#160;: PL <N°[0] - Ident[2]>.
        /// </summary>
        private const string MSG_SENDTRANSMISSIONINFORMATIONBZL = "Calling equipment <N°{0}> on change of output transmission information <Ident{1}, N°{2}> (Routing={3})";
 
        /// <summary>
        /// Envoi de paramètre d'exploitation
        /// Message de la ressource "SendExploitationParameter"
        /// </summary>
        private const string MSG_SENDEXPLOITATIONPARAMETER = "Calling equipment <N°{0}> on change {1} <Ident{2}, N°{3}> (Address={4}, Routing={5})";
 
        /// <summary>
        /// Message de la resource "ResetSetPoint".
        /// </summary>
        private const string MSG_RESETSETPOINT = "Start without context recovery - Loss of pending setpoints";
        /// <summary>
        /// Message de la ressource "ResetRoutingState"
        /// Redémarrage sans reprise de contexte - Perte des routages en attente
        /// </summary>
        private const string MSG_RESETROUTINGSTATE = "Reset routing:";

        /// <summary>
        /// Message de la resource "ResetInterro".
        /// </summary>
        private const string MSG_RESETINTERRO = "Start without context recovery - Loss of waiting call requests (hourly, on change of logical information status)";

        /// <summary>
        /// Message de la resource "ValueUpdated_Battery".
        /// </summary>
        private const string MSG_VALUEUPDATED_BATTERY = "Update consumed energy in battery <Type={0}, Level={1}, Threshold={2}>";
        /// <summary>
        /// Mise à jour d'une information horodatée (information d'émission)
        /// Message de la ressource "ValueUpdated-InfoTrans"
        /// </summary>
        private const string MSG_VALUEUPDATEDINFOTRANS = "SMMCommunication --> Mediator: Update information <Ident{0}, N°{1}> (Address={2}) Date={3} Value={4} Routing={5}";

        /// <summary>
        /// Mise à jour d'une information historique (états courant)
        /// Message de la ressource "ValueUpdated"
        /// Message "Mise à jour de données historiques>Mediateur: Mise à jour Iinformation [2] N°[3] Date=[4] Valeur=[5]".
        /// </summary>
        private const string MSG_VALUEUPDATED = "SMMCommunication --> Mediator: Update information <Ident{0}, N°{1}> Date={2} Value={3}"; 
        /// <summary>
        /// Mise à jour d'état courant non réalisé
        /// </summary>
        private const string MSG_VALUENOTUPDATED = "SMMCommunication Current state time-stamped value not updated: Update Information <Ident{0}, N°{1}> Date={2} Value={3}"; 

        /// <summary>
        /// Mise à jour du routage (fiabilité) d'une consigne SofbusPL
        /// Message de la ressource "RoutingStatesOfBus"
        /// </summary>
        private const string MSG_ROUTINGSTATESOFBUS = "SMMCommunication --> Mediator: Update SofbusPL setpoint <Ident{0}, N°{1}, {2}{3}> Routing={4}";
        /// <summary>
        /// Mise à jour d'un paramètre d'exploit
        /// Message de la ressource "ExploitationParameterUpdated":
        /// </summary>
        private const string MSG_EXPLOITATIONPARAMETERUPDATED = "SMMCommunication --> Mediator: Update operating parameter <Ident{0}, N°{1}> (Address={2}) Date={3} Routing={4}"; 

        /// <summary>
        /// Réception d'une notification côté SMMCommunication
        /// Message de la ressource "RecepNotifInfo"
        /// </summary>
        private const string MSG_RECEPTIONNOTIFINFO = "Mediator --> SMMCommunication: {0} <Ident{1}> Date={2} Value={3} RoutingState={4}";

        /// <summary>
        /// Message de la ressource "RecepNotifParamExploit"
        /// Mediateur>SMMCommunication: Mise à jour {0} <Ident[1]> Date=[2].
        /// </summary>
        private const string MSG_RECEPTIONNOTIFPARAMEXPLOIT = "Mediator --> SMMCommunication: {0} <Ident{1}> Date={2}"; 
 

        /// <summary>
        /// Entête de la liste des informations consommées
        /// Message de la ressource "ConsumedInfosList"
        /// </summary>
        private const string MSG_CONSUMEDINFOSLIST = "Consumed informations {0}: ";  
        /// <summary>
        /// Nombre d'informations consommées
        /// Message de la ressource "ConsumedInfosCount"
        /// "Informations consommées [0]: [1]"
        /// </summary>
        private const string MSG_CONSUMEDINFOSCOUNT = "Consumed informations {0}: {1}";
 
        /// <summary>
        /// Entête de la liste des informations à émettre
        /// Message de la ressource "ProducedInfosList"
        /// </summary>
        private const string MSG_PRODUCEDINFOSLIST = "Informations to be produced {0}: ";
        /// <summary>
        /// Nombre d'informations à émettre
        /// Message de la ressource "ProducedInfosCount"
        /// </summary>
        private const string MSG_PRODUCEDINFOSCOUNT = "Informations to be produced {0}: {1}";
 
        /// <summary>
        ///  Informations de la liste
        ///  Message de la ressource "InfosList"
        /// </summary>
        private const string MSG_INFOSLIST = " <Network N°{1}, Information <Ident{0}, N°{2}>>";
 
        /// <summary>
        ///  Périodes hebdomadaires de la liste
        ///  Message de la ressource "WeeklyPeriodList"
        /// </summary>
        private const string MSG_WEEKLYPERIODLIST = " <Network N°{1}, Time period <Ident{0}, N°{2}>>";
 
        /// <summary>
        ///  Types de batterie de la liste
        ///  Message de la ressource "BatteryKindList"
        /// </summary>
        private const string MSG_BATTERYKINDLIST = " <Network N°{1}, Battery type <Ident{0}, N°{2}>>";

        /// <summary>
        /// Message de la ressource "ConsomedParamExploitList"
        /// Liste des paramètres d'exploitation consommés : 
        /// </summary>
        private const string MSG_CONSUMEDPARAMEXPLOITLIST = "Consumed operating parameters: ";

        /// <summary>
        /// Nombre de paramètre d'exploitation consommés
        /// Message de la ressource "ConsomedParamExploitCount"
        /// </summary>
        private const string MSG_CONSUMEDPARAMEXPLOITCOUNT = "Consumed operating parameters: {0}";
        /// <summary>
        /// Entête de la liste des paramètres d'exploitation à émettre
        /// Message de la ressource "ProducedParamExploitList"
        /// </summary>
        private const string MSG_PRODUCEDPARAMEXPLOITLIST = "Operating parameters to be produced: ";
        /// <summary>
        /// Nombre de paramètres d'exploitation à émettre
        /// Message de la ressource "ProducedParamExploitCount"
        /// </summary>
        private const string MSG_PRODUCEDPARAMEXPLOITCOUNT = "Operating parameters to be produced: {0}";
        /// <summary>
        /// Prise en compte d'une notification pour l'entité SMMCommunication
        /// Message de la ressource "RecepNotifAction"
        /// Mediateur>SMMCommunication: Action [0].
        /// </summary>
        private const string MSG_RECEPTIONNOTIFACTION = "Mediator --> SMMCommunication : Action {0}";

        /// <summary>
        /// Message de la ressource "TransmissionInformation" (récupération de la station associée).
        /// </summary>
        private const string MSG_TRANSMISSION_INFORMATION = "Problem of retrieval of data from a transmission information with id {0}";
        /// <summary>
        /// Message de la ressource "InformationNoStation" (récupération de la station associée).
        /// </summary>
        private const string MSG_INFORMATION_NOSTATION = "Problem of retrieval of equipment from a transmission information with id {0} - site {1}";
        /// <summary>
        /// Message de la ressource "ExploitParamaterNoStation" (récupération de la station associée).
        /// </summary>
        private const string MSG_EXPLOITPARAMETER_NOSTATION = "Problem of retrieval of equipment from an operating parameter with id {0} - site {1}";
        #endregion
        #region Constantes de configuration

        private const string SECTION_NAME = "Kernel";

        private const string CONFIG_PATH_SQLITE = "SqliteFilePath";

        private const string CONFIG_SQLITE_TRANSFERT = "SqliteFileTransfer";

        private const string CONFIG_PATH_PLCONFIGURATION = "PlConfigurationPath";

        /// <summary>
        /// Paramètre de configuration contenant le nb de connexions max en IpDirect
        /// </summary>
        private const string CONFIG_MAX_IPDIRECT_CNX = "IpDirectMaxCnx";
        #endregion

        #region Constantes internes

        /// <summary>
        /// Max number of connection in ipdirect
        /// </summary>
        private const int MAX_IPDIRECT_CNX = 40;
        /// <summary>
        /// Nombre d'essais d'interrogation maximal pour un équipement en échec.
        /// </summary>
        private const int MAX_FAILUREATTEMPTCOUNT = 3;

        private const string MSG_LOGBATDIAGNOTUPDATEMESSAGE = "Battery fault not updated";

        private const string MSG_LOGPLDIAGNOTUPDATEMESSAGE = "Equipment fault not updated";

        private const string MSG_LOGFRONTALDIAGNOTUPDATEMESSAGE = "Communication module fault not updated";

        private const string MSG_LOGMODEMDIAGNOTUPDATEMESSAGE = "{0}: Modem fault not updated";
 
        private const string MSG_LOGIPDIAGNOTUPDATEMESSAGE = "IP fault not updated";

        /// <summary>
        /// Template for a notification that is buffered because no PCCOM connection exists; {0} is
        /// the notification identifier.
        /// </summary>
        private const string MSG_NOCNX_BUFFERING_NOTIFICATION = "No PCCOM connection > Buffering the notification (identifier {0})"
;       private const string MSG_CNX_BUFFERING_NOTIFICATION = "PCCOM connection > Buffer processing: notification (identifier {0})";


        private const string MSG_LOGMAINPLSUPPORTDIAG_NOTUPDATEMESSAGE = "Primary link fault for equipment not updated";
        private const string MSG_LOGSECONDARYPLSUPPORTDIAG_NOTUPDATEMESSAGE = "Secondary link fault for equipment not updated";
        #endregion
        #endregion

        #region Variables Globales
        /// <summary>
        /// Période de vérification de la crontinuité de l'emission (en ms).
        /// </summary>
        private const int EMISSION_SCRUTATION_PERIOD = 60000;

        /// <summary>
        /// Identifiant des informations "Capacité restante Batterie" stockées dans le fichier de configuration KERNEL.
        /// </summary>
        private const int BATTERYCAPACITY_INFORMATIONNUMBER = 41;

        /// <summary>
        /// Délai d'attente avant la levée d'une temporisation sur le thread de traitement des notifications.
        /// </summary>
        private const int MAX_TIMEOUT_THREAD = 3600000;

        /// <summary>
        /// Nombre de threads max de gestion des archives ouverts en //.
        /// </summary>
        private const int MAX_ARCHIVE_THREAD = 1;

        /// <summary>
        /// Nom de la section KERNEL.
        /// </summary>
        private const string SECTION_NAME_KERNEL = "Kernel";

        /// <summary>
        /// Clé d'activation des interrogations automatique
        /// </summary>
        private const string POLLINGACTIVATED = "IsPollingActivated";

        /// <summary>
        /// Clé du temps entre deux interrogations automatiques (en ms)
        /// </summary>
        private const string POLLINGINTERVAL = "PollingInterval";

        /// <summary>
        /// Nombre de requête d'interrogation sur buffer en attente de retour.
        /// </summary>
        private int m_WaitingRequestCount;
        /// <summary>
        /// m_PLIRequestLock guards m_WaitingRequestCount. m_PLIRequestPCComLock serializes station
        /// calls when IpDirect is not used.
        /// </summary>
        private object m_PLIRequestLock = new object();
        private object m_DiagLock = new object();
        private object m_PLIRequestPCComLock = new object();
        private object m_IPPLock = new object();
        private object m_NoHistoryLock = new object();
        private object m_UpdateStationListLock = new object();
        private object m_AvailableConfigurationsLock = new  object();

        /// <summary>
        /// Liste des équipements où l'interrogation a été déclenchée par le calendrier
        /// </summary>
        private List<PLStation> PLStationList = new List<PLStation>();

        /// <summary>
        /// Liste des identifiants des entrées fournies pour le service.
        /// </summary>
        private Collection<int> m_Inputs;
        /// <summary>
        /// Liste des identifiants des sorties fournies pour le service.
        /// </summary>
        private Collection<int> m_Outputs;
        /// <summary>
        /// L'objet réprésentant le service DataTransfer
        /// </summary>
        private IDataTransferService m_DataTransfer;

        #region Queue
        /// <summary>
        /// Pile thread safe de notification des mises à jour temps réèl des paramètres d'exploitation.
        /// </summary>
        private QueueThreadSafe<IEnumerable<TransmissionExploitationParameterTOD>> m_ReceivedExploitationParameter;

        /// <summary>
        /// Pile thread safe des mise à jour de l'état courant.
        /// </summary>
        private QueueThreadSafe<List<ReceivedInformationTOD>> m_ReceivedCurrentStates;

        /// <summary>
        /// Pile thread safe des mise à jour des archives.
        /// </summary>
        private QueueThreadSafe<ReceivedInformationTOD> m_ReceivedArchive;

        /// <summary>
        /// Pile thread safe des mise à jour de configuration.
        /// </summary>
        private QueueThreadSafe<ReceivedConfigurationTOD> m_ReceivedConfiguration;

        /// <summary>
        /// Pile thread safe de notification des états des défauts de la trame.
        /// </summary>
        private QueueThreadSafe<ReceivedFrontEndStatesTOD> m_ReceivedFrontEndStates;
        #endregion
        #region Threads
        /// <summary>
        /// Thread de réception des paramètres d'exploitation.
        /// </summary>
        private Thread m_ReceivedExploitationParameterThread;

        /// <summary>
        /// Thread de réception des états courant.
        /// </summary>
        private Thread m_ReceivedCurrentStatesThread;

        //thread de réception des archives.
        Thread[] m_ReceivedArchiveThread = new Thread[MAX_ARCHIVE_THREAD];

        /// <summary>
        /// Thread de réception du premier état d'une liste d'archive.
        /// </summary>
        private Thread m_NotifyInformationFromArchiveThread;

        /// <summary>
        /// Thread de réception des configurations
        /// </summary>
        private Thread m_ReceivedConfigurationThread;

        /// <summary>
        /// Thread de réception des états des défauts de la trame.
        /// </summary>
        private Thread m_ReceivedFrontEndStatesThread;

        /// <summary>
        /// Thread de dépilement des notifications des IPP appelé par un timer.
        /// </summary>
        private Thread m_SendingIPPThread;

        /// <summary>
        /// Thread de dépilement des notifications des requêtes d'émission appelé par un timer.
        /// </summary>
        private Thread m_SendingThread;
        #endregion

        #region Envoi
        /// <summary>
        /// Pile thread safe des notifications pour l'envoi des trames
        /// </summary>
        private QueueThreadSafe<TransmissionTOD> m_SendingData;

        /// <summary>
        /// System.Threading.Timer; the field is declared here and is not assigned in the
        /// constructor.
        /// </summary>
        private Timer m_SendingTimer;
        #endregion

        #region Gestion des événement de réception de messages
        /// <summary>
        /// Gère la remontée des trames d'émission.
        /// </summary>
        private AutoResetEvent m_WaitEmission;

        /// <summary>
        /// Gère la réception des états courants.
        /// </summary>
        private AutoResetEvent m_WaitCurrentStates;

        /// <summary>
        /// Gère la réception des archives.
        /// </summary>
        private AutoResetEvent[] m_WaitArchive;

        /// <summary>
        /// Gère la réception des configurations
        /// </summary>
        private AutoResetEvent m_WaitConfiguration;

        /// <summary>
        /// Gère la réception des états des défauts de la trame.
        /// </summary>
        private AutoResetEvent m_WaitFrontEndStates;

        /// <summary>
        /// Gère la réception des paramètres d'exploitation
        /// </summary>
        private AutoResetEvent m_WaitExploitationParameter;

        /// <summary>
        /// Gère l'interrogation automatique
        /// </summary>
        private AutoResetEvent m_WaitIPP;

        /// <summary>
        /// Tableau de timer périodique
        /// </summary>
        private List<Timer> m_PeriodicalInterrogationTimerList;
        #endregion
        /// <summary>
        /// Boolean : connexion on ou off entre le PC PL et le PC COM
        /// </summary>
        private bool m_IsConnectionEstablished;

        /// <summary>
        /// Evenement permettant d'attendre que la connexion soit etablie avant d'envoyer les trmes buffer aux équipements
        /// </summary>
        private AutoResetEvent m_WaitConnection;

        /// <summary>
        /// Station list shared with CommunicationObjects
        /// </summary>
        private List<Station> m_StationsList;

        /// <summary>
        /// Station list of station dispatch by their own PLIList
        /// </summary>
        private List<InitComIp> m_PLIList;

        /// <summary>
        /// Dictionnary linking PL station to a network station, to decide for PCCOM zoom the number of primary or secondary associated PL stations, in order to increase the waiting time before interrogation time out
        /// </summary>
        private List<PlStationLinkedToNetworkStation> m_PlStationLinkedToNetStationList;
        #region Central Informations


        /// <summary>
        /// Handle events on archives thread.
        /// </summary>
        private static ManualResetEvent[] m_ArchiveTerminatedEvents;

        /// <summary>
        /// Identifiant des informations de communication des stations.
        /// </summary>
        private Dictionary<string, DateTime> m_LastCommDateStationDico;
        #endregion

        #region Pcmod

        /// <summary>
        /// Queue thread safe NoCnx
        /// </summary>
        private QueueThreadSafe<IMessage> m_NoCnxNotificationQueue;

        /// <summary>
        /// Dictionnaire des défauts liaison supports actifs
        /// Format : id station network
        /// </summary>
        private Dictionary<string, bool> m_DefautPLStationDico;

        /// <summary>
        /// Dictonnaire des stations à interroger après événement front trame
        /// Key : site number
        /// Value : station was in default or not
        /// </summary>
        private Dictionary<int, int> m_PlToInterrogate;
        private readonly object m_LockStationsList = new object();
        private readonly object m_LockNoCnxQueue = new object();
        private readonly object m_LockDefautPL = new object();

        #endregion 

        /// <summary>
        /// Objet d'initialisation du gestionnaire de communication.
        /// </summary>
        private ComManagerInitObject initComObject;

        /// <summary>
        /// Indique si l'objet a été libéré.
        /// </summary>
        private bool m_Disposed;
        #endregion

        #region évènements
        /// <summary>
        /// End of archives
        /// </summary>
        public event EventHandler<bool> ArchivesTreatmentFinished;

        /// <summary>
        /// Event when the Interrogation plan is irregular
        /// </summary>
        public event EventHandler<ComIpTransfertObject> NoInterrogationDelay;

        /// <summary>
        /// Event when the connection has reactivate the plans
        /// </summary>
        public event EventHandler<Station> ResetConfigurationRead;

        /// <summary>
        /// Event raised when a new message arrives
        /// </summary>
        public event EventHandler<GenericEventArgs<IMessage>> NewElementArrived;

        #endregion
        #region Automate

        /// <summary>
        /// Gets the reference of the state automaton.
        /// </summary>
        private AutomateState State;
        #endregion

        #region "Méthodes externes"

        #region Initialisation

        /// <summary>
        /// Gets the inputs.
        /// </summary>
        public Collection<int> Inputs { get { return m_Inputs; } }

        /// <summary>
        /// Gets the outputs.
        /// </summary>
        public Collection<int> Outputs { get { return m_Outputs; } }

        /// <summary>
        /// Construit une instance de CommunicationManager.
        /// </summary>
        public CommunicationManager()
        {
            // The constructor creates all wait handles unsignalled and sizes the archive arrays to
            // MAX_ARCHIVE_THREAD. m_StationsList is not assigned here, so any request made before
            // it is set will fail in internalPLIRequest.
            m_LastCommDateStationDico = new Dictionary<string, DateTime>();
            lock (m_LockDefautPL)
            {
                m_DefautPLStationDico = new Dictionary<string, bool>();
            }
            m_PlToInterrogate = new Dictionary<int, int>();

            m_WaitEmission = new AutoResetEvent(false);
            m_WaitCurrentStates = new AutoResetEvent(false);
            m_WaitArchive = new AutoResetEvent[MAX_ARCHIVE_THREAD];
            for (int i = 0; i < MAX_ARCHIVE_THREAD; i++)
            {
                m_WaitArchive[i] = new AutoResetEvent(false);
            }
            m_WaitConfiguration = new AutoResetEvent(false);
            m_WaitFrontEndStates = new AutoResetEvent(false);
            m_WaitExploitationParameter = new AutoResetEvent(false);
            m_WaitConnection = new AutoResetEvent(false);
            m_WaitIPP = new AutoResetEvent(false);
            // m_ArchiveTerminatedEvents is static, so each new instance replaces the array shared
            // by every CommunicationManager. Its elements are left null here.
            m_ArchiveTerminatedEvents = new ManualResetEvent[MAX_ARCHIVE_THREAD];
            m_Outputs = new Collection<int>();
            m_Inputs = new Collection<int>();

            try
            {
                // If the data transfer service cannot be created, m_DataTransfer stays null. Later
                // calls that go through it, such as m_DataTransfer.PLIRequest, then throw, while
                // the `is IIpDirectDataTransferService` tests simply evaluate to false.
                m_DataTransfer = new ComIpDataTransferService();
            }
            catch (ServiceDistributorException)
            {
                m_DataTransfer = null;
            }

            m_PlStationLinkedToNetStationList = new List<PlStationLinkedToNetworkStation>();
            m_PLIList = new List<InitComIp>();
        }

        #endregion

        #region Demande d'interrogations

        /// <summary>
        /// Asynchronous call to the method "PLIRequest".
        /// </summary>
        /// <param name="label">Etiquette de la station.</param>
        /// <param name="maintaintime">Le nb de secondes de maintien de la commuynication. 0 = permanent / -1 = aucun</param>
        /// <param name="requestType">Type de l'appel.</param>
        /// <param name="link">Support de l'appel (link dans l'api)</param>
        private void EnsureConnectedAndPLIRequestAsync(string label, int maintaintime, RequestType requestType, int link)
        {
            // The count is raised before the connection check so that both the direct call and the
            // queued worker are counted; each path lowers it again in its own finally block, so
            // the count returns to its prior value even when PLIRequest throws.
            lock (m_PLIRequestLock)
            {
                m_WaitingRequestCount++;
            }

            // m_IsConnectionEstablished is read here without a lock. A request arriving just as
            // the link goes down may still be sent directly, and one arriving just as it comes up
            // may still be queued to a worker.
            if (m_IsConnectionEstablished)
            {
                try
                {
                    PLIRequest(label, maintaintime, requestType, link);
                }
                finally
                {
                    lock (m_PLIRequestLock)
                    {
                        m_WaitingRequestCount--;
                    }
                }
            }
            else
            {
                // On attend que la connexion soit établie
                ThreadPool.QueueUserWorkItem(delegate(object x)
                {
                    lock (m_PLIRequestLock)
                    {
                    }
                    try
                    {
                        // The worker polls every 500 ms as well as waiting on m_WaitConnection.
                        // Because m_WaitConnection is an AutoResetEvent, one Set wakes only one
                        // waiting worker, and the others detect the connection on their next
                        // timeout. Once the flag is true the loop exits and the call runs,
                        // so each queued request is sent at most once.
                        while (!m_IsConnectionEstablished)
                        {
                            m_WaitConnection.WaitOne(500);
                        }
                        PLIRequest(label, maintaintime, requestType, link);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are routed to ExceptionHandler. Rethrowing from a thread-pool
                        // work item would end the process, so the finally block below is what
                        // keeps m_WaitingRequestCount balanced on every path.
                        if (ExceptionHandler.HandleException(ex))
                            throw;
                    }
                    finally
                    {
                        lock (m_PLIRequestLock)
                        {
                            m_WaitingRequestCount--;
                        }
                    }
                }
                    );
            }
        }

        /// <summary>
        /// Unlike EnsureConnectedAndPLIRequestAsync, this method does not queue anything. When the
        /// link is down the parameter update is dropped and m_WaitingRequestCount is left
        /// untouched.
        /// </summary>
        private void EnsurePLIRequestAsync(string label, int link)
        {
            if (m_IsConnectionEstablished)
            {
                UpdateExploitationParameters(label, link);
            }
        }

        /// <summary>
        /// Demande d'interrogation d'une station (sérialisée hors IpDirect).
        /// </summary>
        /// <param name="label">Etiquette de la station.</param>
        /// <param name="maintaintime">Le nb de secondes de maintien de la communication.</param>
        /// <param name="requestType">Type de l'appel.</param>
        /// <param name="link">Support de l'appel.</param>
        private void PLIRequest(string label, int maintaintime, RequestType requestType, int link)
        {
            // Without IpDirect, calls are serialized through m_PLIRequestPCComLock so that only
            // one station request is sent at a time. With an IIpDirectDataTransferService,
            // requests run concurrently on the calling threads.
            if (!(m_DataTransfer is IIpDirectDataTransferService))
            {
                lock (m_PLIRequestPCComLock)
                {
                    internalPLIRequest(label, maintaintime, requestType, link);
                }
            }
            else
            {
                internalPLIRequest(label, maintaintime, requestType, link);
            }
        }

        /// <summary>
        /// Traitement de la demande d'interrogation d'une station.
        /// </summary>
        /// <param name="label">Etiquette de la station.</param>
        /// <param name="maintaintime">Le nb de secondes de maintien de la communication.</param>
        /// <param name="requestType">Type de l'appel.</param>
        /// <param name="link">Support de l'appel.</param>
        private void internalPLIRequest(string label, int maintaintime, RequestType requestType, int link)
        {
            string message = string.Empty;
            int error = 0;
            PLStation station = null;
            // The station list is shared, so it is read under m_LockStationsList. The lookup
            // returns the first PLStation whose Label matches, or null if none does; a null
            // station still reaches the exploitation parameter step below on the non-IpDirect
            // path.
            lock (m_LockStationsList)
            {
                station = m_StationsList.OfType<PLStation>().FirstOrDefault(s => s.Label == label);
            }

            EventLogComplements complements = new EventLogComplements();
            // Without IpDirect, operating parameters are requested on every call, before the call
            // itself. With IpDirect they are requested only when information 6002 of the station
            // still carries the default DateTime (0001-01-01 00:00:00), meaning it has not yet
            // been timestamped. If the station is not found, or has no information 6002, nothing
            // is requested.
            if (!(m_DataTransfer is IIpDirectDataTransferService))
            {
                RequestExploitationParameters(label, link);
            }
            else if (station != null)
            {
                LogicalInformation information = station.LogicalInformations.FirstOrDefault(x => x.NumberInStation == 6002);
                if (information != null && information.TimeStamp == new DateTime(1, 1, 1, 0, 0, 0))
                {
                    RequestExploitationParameters(label, link);
                }
            }

            // Request types other than Manual and Periodical fall through the switch. They send no
            // call, but the exploitation parameter request above may already have been made.
            switch (requestType)
            {
                case RequestType.Manual:
                    // A manual request for an unknown label returns quietly, without logging and
                    // without a call, after any parameter request has already gone out.
                    if (station == null)
                    {
                        return;
                    }
                    complements.StationLabel = station.Label;
                    complements.StationNumber = station.SiteNumber.ToString();
                    // A maintaintime of zero or more uses the maintained-communication call; the
                    // parameter documentation gives 0 as permanent. A negative value such as -1
                    // sends a plain call instead, and that case is logged to "DebugFile" rather
                    // than "Equipement".
                    if (maintaintime >= 0)
                    {
                        message = string.Format(CultureInfo.InvariantCulture, MSG_DTPLIREQUESTUSERWITHMAINTAINMESSAGE, station.SiteNumber, maintaintime);
                        LogHandler.Write(0, MODULEID, message, "Equipement", SeverityLevel.Information, complements);
                        // The error code returned by the data transfer call is stored in error but
                        // is not examined in this method.
                        m_DataTransfer.PLIRequestWithMaintain(station.Label, maintaintime, link, out error);
                    }
                    else
                    {
                        message = string.Format(CultureInfo.InvariantCulture, MSG_DTPLIREQUESTUSERMESSAGE, station.SiteNumber);
                        LogHandler.Write(0, MODULEID, message, "DebugFile", SeverityLevel.Information, complements);
                        m_DataTransfer.PLIRequest(station.Label, link, false, out error);
                    }
                    break;

                case RequestType.Periodical:
                    // The log entry needs the CommunicationModel for the period, but the call
                    // itself is sent whenever the station exists, even when it has no model. For
                    // example, a station with period 300 logs "Periodic call for equipment <N°n>
                    // (Period:300 seconds)" and is then called.
                    if (station != null && station.CommunicationModel != null)
                    {
                        int period = station.CommunicationModel.InterrogationPeriod;
                        message = string.Format(CultureInfo.InvariantCulture, MSG_DTPERIODICALPLIREQUEST, station.SiteNumber, period);
                        // A fresh EventLogComplements is created here, replacing the empty
                        // instance built before the switch.
                        complements = new EventLogComplements();
                        complements.StationLabel = station.Label;
                        complements.StationNumber = station.SiteNumber.ToString();
                        LogHandler.Write(0, MODULEID, message, "Equipement", SeverityLevel.Information, complements);
                    }
                    if (station != null)
                    {
                        m_DataTransfer.PLIRequest(station.Label, link, false, out error);
                    }
                    break;
            }
        }
        #endregion
        #endregion
    }


}
