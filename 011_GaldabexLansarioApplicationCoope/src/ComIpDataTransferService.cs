/*
 * Holds the state of a client service over IP links: log message templates, limits, worker
 * threads, message queues, locks, wait handles and events, and the code that turns decoded
 * LACBus/PC messages into TOD objects. The constructor creates only the data conversion component
 * and the wait handles, and leaves the protocol, the manager, the queues and the maintenance
 * dictionaries null, so those must be assigned before the members that read them are used.
 * ConvertLacbusPcMsgBlocToTOD picks a converter from the runtime type of a data block and reports
 * through out flags which kind of block it was. ConvertConfigurationToTOD copies the station and
 * information configuration entries of one message into a ReceivedConfigurationTOD and writes a
 * debug log line for each entry. Shared collections are swapped under dedicated lock objects, and
 * the interface exposes those lock objects to callers.
 */
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.DataConversion;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.ExceptionHandling;
using System;
using System.Globalization;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Configuration;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using System.ComponentModel;
using System.Text;
using System.Timers;
using Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business;
using Galdabex.Lansario.Framework.Common.Events;

using Galdabex.Lansario.Framework.Common.Utils;
using System.Threading;
using System.Globalization;
using Galdabex.Lansario.Framework.Logger;
using System.Configuration;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common.Events;

using System.Collections.Generic;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.DataConversion;
using System.Threading;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using System.Globalization;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using System.Configuration;
using System.Net.Sockets;
using System.Net.Security;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.ExceptionHandling;


namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    /// <summary>
    /// ComIpManager client service
    /// </summary>
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        #region constant
        public string FTP_PWD { get; set; }
        public bool IsUnitTest { get; set; }

        /// <summary>
        /// Passed as the second argument of LogHandler.Write by the configuration logging in
        /// ConvertConfigurationToTOD.
        /// </summary>
        private const int IDCOOPERATEDATATRANSFER = 16385;
        private const int IDFRAMEWORKCOMIPMANAGER = 20481;
        private const int SUPERVISEUR1 = 1;
        private const int SUPERVISEUR2 = 2;
        /// <summary>
        /// Timeout of 20000 ms, that is 20 seconds, kept next to the two loop sleep periods of 500
        /// ms and 1000 ms below.
        /// </summary>
        private const int STOPWAITINGTIME = 20000;//Timeout [ms]
        private const int LOOPSLEEP_DURATION = 500;//[ms]
        private const int LOOPSLEEP_DURATION_1S = 1000;//[ms]
        private const int YEARLOWERLIMIT = 2010;

        // Event log messages
        private const string MESSAGERECEIVED = "Receiving ComIp {0}";
        /// <summary>
        /// In these templates {0} is the message or its number and the error code comes last.
        /// Callers must pass the arguments in the order the placeholders expect.
        /// </summary>
        private const string ENCODINGERRORMESSAGE = "Encoding message {0} (Protocol={1}): Failure (Error {2})";
        private const string DECODINGERRORMESSAGE = "Decoding message {0} (Protocol={1}): Failure (Error {2})";
        /// <summary>
        /// Unlike the encoding and decoding templates, {0} here is the error code and {1} the
        /// message, so the error value must be the first format argument.
        /// </summary>
        private const string RECEIVINGMAPPINGERRORMESSAGE = "Message {1}: Failure mapping LacbusPcMsg to TOD (Error {0})";
        private const string DATACONVERSIONERRORMESSAGE = "Equipment Site={1}, Info {2}: TOD conversion failure (Error {0})";
        private const string OPENNINGCONNECTIONERRORMESSAGE = "Opening the SCADA connection {1}, host address {2}, port {3}: Failure (Error{0})";
        private const string COMMPROTOCOLINITIALIZATIONERRORMESSAGE = "Init ComProtocol: Failure (Error {0})";
        private const string COMIPMANAGERINITIALIZATIONERRORMESSAGE = "Init ComIpManager: Failure (Error {0})";
        private const string STOPCOMIPMANAGERERRORMESSAGE = "Stop request ComIpManager: Failure (Error {0})";
        private const string CLOSECONNECTIONERRORMESSAGE = "Closing connection: Failure (Error {0})";
        /// <summary>
        /// As in the mapping template, the error code is {0} and the message is {1}.
        /// </summary>
        private const string SENDMSGERRORMESSAGE = "Sending message {1}: Failure (Error {0})";
        private const string ADDDATAERRORMESSAGE = "Adding data to message: Failure (Error {0})";

        private const string NOTODNOTIFICATIONMESSAGE = "No notification for the TOD: ";
        private const string CURRENTSTATENOTIFICATIONMESSAGE = "STCComIpDataTranfer --> module SMMCommunication: Current values";
        private const string ARCHIVENOTIFICATIONMESSAGE = "STCComIpDataTranfer --> module SMMCommunication: Time-stamped values";
        private const string ARCHIVENOTIFICATIONIGNOREDMESSAGE = "STCComIpDataTranfer --> module SMMCommunication: Ignored time-stamped values {0}";
        private const string EXPLOITATIONPARAMETERSNOTIFICATIONMESSAGE = "STCComIpDataTranfer --> module SMMCommunication: Operating parameters";
        private const string CONFIGURATIONNOTIFICATIONMESSAGE = "STCComIpDataTranfer --> module SMMCommunication: Configuration";
        private const string FRONTENDSTATESNOTIFICATIONMESSAGE = "STCComIpDataTranfer --> module SMMCommunication: Front internal states";
        private const string SETTRANSMISSIONTODMESSAGE = "Request to send to the front";

        private const string STATIONCONFIGURATIONRECEIVEDMESSAGE = "Decoding configuration: Equipment parameters";
        private const string INFORMATIONCONFIGURATIONRECEIVEDMESSAGE = "Decoding configuration: Information parameters";
        private const string DECODECONFIGURATIONMESSAGE = "Decoding configuration: OK ";
        /// <summary>
        /// {0} appears twice, as a leading column before the tab and again after "Site=", so twelve
        /// arguments (indices 0 to 11) fill it. ConvertConfigurationToTOD supplies the site number,
        /// the UI values and the ten station fields in that order.
        /// </summary>
        private const string STATIONCONFIGURATIONMESSAGE = "{0}\tEquipment Site={0}, UI {1} / {2}, BatteryKind {3}, StationLabelSize {4}, InformationLabelSize {5}, NumericInformationUnitSize {6}, LogicalInformationSuffixSize {7}, ExemptionPeriodMaxCount {8}, Label {9}, SerialNumber {10}, Text {11}";
        /// <summary>
        /// Nineteen placeholders, 0 to 18, with {0} used both as the tab-separated prefix and as
        /// the site number. The call in ConvertConfigurationToTOD passes exactly nineteen values.
        /// </summary>
        private const string INFORMATIONCONFIGURATIONMESSAGE = "{0}\tEquipment Site={0}, UI {1} / {2}, Label {3}, Number {4}, SMSConversionMax {5}, SMSConversionRealCoeff {6}, RtuOperatingParameter {7}, IsRtuArchivingByPL {8}, IsSMSArchivingByPC {9}, IsInput {10}, IsOutput {11}, IsLogical {12}, IsNumerical {13}, IsPCModify {14}, LogicalSuffixStateZero {15}, LogicalSuffixStateOne {16}, RtuMinOutputNumericalValue {17}, RtuMaxOutputNumericalValue {18}";
        private const string DECODECONFIGURATIONERRORMESSAGE = "Decoding configuration: Failure (Error {0})";

        /// <summary>
        /// These receive templates also repeat {0} as the prefix column and as the site number.
        /// </summary>
        private const string ARCHIVERECEIVEDMESSAGE = "{0}\tEquipment Site={0}: Receiving time-stamped value for information Address={1} Type={2} Date={3} Value={4}";
        /// <summary>
        /// {2} sits directly before "current value" with no space after it, so the argument given
        /// there must carry its own trailing space, or be empty for plain text.
        /// </summary>
        private const string PLINFORMATIONRECEIVEDMESSAGE = "{0}\tReceiving a {2}current value: Address: {1}, Value: {3}, Date: {4}, Locked: {5}";
        private const string WPEXPLOITATIONPARAMETERRECEIVEDMESSAGE = "{0}\tEquipment Site={0}: Receiving Operating parameter Weekly Period Address={1}";
        private const string APEXPLOITATIONPARAMETERRECEIVEDMESSAGE = "{0}\tEquipment Site={0}: Receiving Operating parameter Universal Period Address={1}";
        private const string BATTERYEXPLOITATIONPARAMETERRECEIVEDMESSAGE = "{0}\tEquipment Site={0}: Receiving Operating parameter BatteryType={1}";


        private const string IPDEFAULTRECEIVEDMESSAGE = "IP fault (information n°{0} Date={1} Value={2})";
        private const string PLDEFAULTRECEIVEDMESSAGE = "{0}\tReceiving equipment fault Site={0}: Date={1} Value={2}";
        private const string COMSTATEPLRECEIVEDMESSAGE = "{0}\tReceiving equipment communication state Site={0}: Date={1} Value {2}";
        private const string CONNECTIONEVENTMESSAGE = "Receiving connection event {0}, Already connected={1}, Number of attempts={2}, Service state={3}";
        private const string ESTABLISHEDCONNECTIONMESSAGE = "Connection: Success";
        private const string CONNECTIONFAILUREMESSAGE = "Connection: Failure";
        private const string STARTCONNECTIONINITIALIZATIONMESSAGE = "Launching the connection opening procedure.";
        private const string STARTINITIALIZECONNECTIONMESSAGE = "Starting the connection initialization procedure.";
        private const string CMDOPENCONNECTIONMESSAGE = "Attempt to open a connection";
        private const string INITIALIZECONNECTIONMESSAGE = "Attempt to initialize the connection {0}";
        private const string SENDCONSIGNEMESSAGE = "{0}\tEquipment: Sending setpoint to information Address={1} Value={2} Locked={3}";
        private const string SENDWPMESSAGE = "{0}\tEquipment: Sending Weekly Period Address={1} |";

        private const string SENDMSGSUCCESS = "Sending LacbusPC: {0}";
        private const string PLIREQUESTMESSAGE = "{0}\tEquipment interrogation request Site={0} sent to front.";
        private const int BATTERYCAPACITY_INFORMATIONNUMBER = 41;

        private const int NOT_IMPLEMENTED = 1234;
        /// <summary>
        /// Thrown as the NotSupportedException message by PccomChecksum and InitialChecksum.
        /// </summary>
        private const string NOT_SUPPORTED_WITH_COMIP_ERRORMESSAGE = "Method not supported in the ComIp context";
        private const string DEFAULT_STATION_NUMBER_STRING = "0";

        private const byte ERROR_UNKNOWN_FUNCTIONCODE = 1;
        private const byte ERROR_UNKNOWN_ADRESS = 2;
        private const byte ERROR_INCORRECT_LENGHT = 4;

        /// <summary>
        /// A connection count of 40 and a receive timeout of 2000 ms held as constants, next to the
        /// configuration key names that carry matching names.
        /// </summary>
        private const int MAX_IPDIRECT_CNX = 40;
        private const int TIMEOUT_RECEIVE_DATA = 2000; // en ms

        private const string SECTION_NAME = "Kernel";
        /// <summary>
        /// Key names read from the section named by SECTION_NAME.
        /// </summary>
        private const string CONFIG_MAX_IPDIRECT_CNX = "IpDirectMaxCnx";
        private const string CONFIG_TIMEOUT_RECEIVE_DATA = "IpDirectTimeoutReceiveData";

        /// <summary>
        /// Holds the same text as SECTION_NAME ("Kernel"), so the telegestion key and the direct
        /// connection keys share one section name.
        /// </summary>
        private const string SECTION_NAME_TELEGESTION = "Kernel";
        private const string CONFIG_MAX_IPDIRECT_TELEGESTION_CNX = "IpDirectTelegestionMaxCnx";

        #endregion

        #region member

        /// <summary>
        /// waiting time between each port interrogation
        /// </summary>
        private int m_WaitingTimeBetweenInterrogation = 5000;//5000ms

        /// <summary>
        /// PRID3900
        /// </summary>
        private int m_IpDefaultFrequency = 60000;


        #region Various components

        /// <summary>
        /// LACBus/PC protocol implementation
        /// detection of incomplete frame
        /// Receiving Message building and decoding of received stream
        /// </summary>
        private CommProtocol m_CommProtocol;

        /// <summary>
        /// ComIpManager provides the opening, closing and I/O functions for IP communication
        /// </summary>
        private ComIpMng m_ComIpManager;

        /// <summary>
        /// The only component the constructor creates; m_CommProtocol and m_ComIpManager start as
        /// null.
        /// </summary>
        private DataConversion m_DataConversion;

        #endregion


        /// <summary>
        /// Set to false by the constructor.
        /// </summary>
        private bool m_AsyncSending;
        private int m_PcNumber;
        private string m_HostAdress;
        private int m_HostPort;
        private int m_HostPortSecured;


        /// <summary>
        /// Separate sending and receiving threads exist for the standard channel and for the Tele
        /// channel, plus one for the IP fault frame and one for scheduling. The constructor creates
        /// none of them.
        /// </summary>
        private Thread m_SendingThread;
        private Thread m_SendingThreadTele;
        private Thread m_ReceivingThread;
        private Thread m_ReceivingThreadTele;
        private Thread m_DefaultIpThread;
        private Thread m_ScheduleThread;
        /// <summary>
        /// Queue of Messages to be sent
        /// </summary>
        private QueueThreadSafe<List<TransmissionTOD>> m_SendingMessages;

        /// <summary>
        /// Collection of received LACBus/PC
        /// </summary>
        private QueueThreadSafe<LacbusRtuMsg> m_ReceivingMessages;
        /// <summary>
        /// Public and null after construction; ReceivingMessagesTeleCount dereferences it, so it
        /// must be assigned before that property is read.
        /// </summary>
        public QueueThreadSafe<LacbusRtuMsg> m_ReceivingMessagesTele;

        /// <summary>
        /// Created at declaration, so it is never null at start. The interface setter replaces the
        /// whole bag under m_RegisteredPLLock.
        /// </summary>
        public ConcurrentBag<InitComIp> m_RegisteredPL = new ConcurrentBag<InitComIp>();
        /// <summary>
        /// Guards only the replacement of the m_RegisteredPL reference. The interface returns it so
        /// that callers can hold the same lock while they swap or scan the bag.
        /// </summary>
        private readonly object m_RegisteredPLLock = new object();

        private readonly object m_PlConnectedDicLock = new object();

        /// <summary>
        /// Starts true and is not touched by the constructor.
        /// </summary>
        private bool m_ValueDefautIp = true;
        private object m_PLConnexionLock = new object();
        private object m_lock = new object();
        private object m_lockDefaultPls = new object();

        /// <summary>
        /// A plain List&lt;T&gt; has no internal locking. The interface setter swaps the reference
        /// under m_AvailableConfigurationsLock, but this field and its getter are reached without
        /// that lock.
        /// </summary>
        public List<Equipment> m_AvailableConfigurations = new List<Equipment>();
        private readonly object m_AvailableConfigurationsLock = new object();

        #region Data Transfer Component
        /// <summary>
        /// Nb tentatives de connexion consecutives
        /// </summary>
        private int m_NbTentativesDeConnexion;

        /// <summary>
        /// Indicateur d'ouverture de connexion
        /// </summary>
        private bool m_IsConnected;

        /// <summary>
        /// Sémaphore pour les sessions de lecture
        /// </summary>
        private AutoResetEvent m_WaitReception;
        /// <summary>
        /// Public and created unsignaled by the constructor, like the other AutoResetEvents, so a
        /// WaitOne blocks until some code calls Set.
        /// </summary>
        public AutoResetEvent m_WaitReceptionTele;

        /// <summary>
        /// Semaphore pour les sessions d'ecriture
        /// </summary>
        private AutoResetEvent m_WaitSending;

        /// <summary>
        /// Semaphore pour l'envoi de la trame DefautIP (activation de la com)
        /// </summary>
        private ManualResetEvent m_WaitDefautIp;
        /// <summary>
        /// Created unsignaled by the constructor; each Set releases a single waiter and then resets
        /// itself.
        /// </summary>
        private AutoResetEvent m_WaitSendingTele;
        /// <summary>
        /// Sémaphore pour les threads de ComIpManager
        /// </summary>
        private AutoResetEvent[] m_WaitStopDataTransfer;

        /// <summary>
        /// Collection d'IP dans lesquelles on va chercher le PL connecté
        /// </summary>
        private String[] m_IpAddresses;

        /// <summary>
        /// Sémaphore pour attendre l'initialisation d'un Pl
        /// </summary>
        private AutoResetEvent m_WaitCnxEstablish;
        /// <summary>
        /// Flag pour savoir si l'init du CommProtocol a déja été faite
        /// </summary>
        private int m_InitializationNumber;
        /// <summary>
        /// Flag pour savoir si le datatransfer est déja initialisé
        /// </summary>
        private bool m_DataTransferInitialized;

        /// <summary>
        /// Flag pour savoir si l'on est en demande d'arrêt
        /// </summary>
        private bool m_isStopDmd;
        /// <summary>
        /// Attribut permettant l'implémentation du pattern AutomateState
        /// Ce pattern est utilisé ici pour indiquer et vérifier l'état du composant
        /// L'implémentation ici est statique (plus d'info dans a classe IAutomateState)
        /// </summary>
        private AutomateState m_State;
        #endregion

        private String[] m_PLConnexion;
        private bool m_curIpState;

        #region RegisteredEvents

        private const string APPEL_ENTRANT = "STFComIpManager_Appel_Entrant";
        private const string APPEL_SORTANT = "STFComIpManager_Appel_Sortant";

        /// <summary>
        /// Dictionnaire des delais
        /// Clef: Nom du point d'accès
        /// </summary>
        Dictionary<string, List<DelayLink>> delayDictionnary;
        private object delayLock;

        /// <summary>
        /// Informations sur les points d'accès du com manager
        /// </summary>
        private bool minuteMaintain_Running;
        /// <summary>
        /// Left null by the constructor, as m_Default_PL is, and must be created before use.
        /// </summary>
        public Dictionary<string, bool> m_minuteMaintain_Running;
        /// <summary>
        /// Informations sur les points d'accès du com manager
        /// </summary>
        public Dictionary<string, bool[]> m_Default_PL; // Key PointAccesId Bool[]=[Defaultip , change d'état]

        private Dictionary<string, string> m_TeleGestionList;

        private AutoResetEvent[] m_ConnexionPLThEvents;

        /// <summary>
        /// Nombre maximal de cnx simutanées en p2p
        /// </summary>
        private int m_MaxIpDirectCnx;

        private int m_TimeOutReceiveData;

        private int m_MaxIpDirectTelegestionCnx;

        /// <summary>
        /// Set to null by the constructor.
        /// </summary>
        private Task[] m_AvailableThreads;
        #endregion

        private bool m_AuthBySerialNumber;

        private bool m_SetDateTime;

        private string m_CertificatPath;
        private string m_CertificatPassword;
        private bool? m_SecuredAuth;
        private bool m_AckAlarm;

        private int m_NbFrameTry;
        private int m_TimeOutToConnect;

        /// <summary>
        /// Starts true. The HistoricRefusal property below keeps it and the manager's copy in step.
        /// </summary>
        private bool m_HistoricRefusal = true;
        /// <summary>
        /// The setter always stores the value locally. It is forwarded to m_ComIpManager only when
        /// a manager exists at that moment; with a null manager nothing else happens.
        /// </summary>
        public bool HistoricRefusal
        {
            get => m_HistoricRefusal;
            set
            {
                m_HistoricRefusal = value;
                if (m_ComIpManager != null)
                {
                    // Writes straight to the manager's public field, so the manager sees the new
                    // value on its next read without any call.
                    m_ComIpManager.m_HistoricRefusal = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public ComIpDataTransferService()
        {
            // Puts every flag, counter and reference into a known starting state. Only the data
            // conversion object and the wait handles are created; queues, the protocol, the
            // manager and the maintenance dictionaries stay null until later code assigns them.
            m_AsyncSending = false;

            m_IsConnected = false;
            m_NbTentativesDeConnexion = 0;

            // Initialization of object references
            m_CommProtocol = null;
            // Because these stay null, members such as ReceivingMessagesCount and the
            // HistoricRefusal forwarding do nothing useful, or throw, until the objects are
            // assigned.
            m_ComIpManager = null;
            m_SendingMessages = null;
            m_ReceivingMessages = null;
            m_ReceivingMessagesTele = null;
            m_DataConversion = new DataConversion();
            ConnexionEstablishedEvent = null;

            // Initialization of semaphores
            m_WaitReception = new AutoResetEvent(false);
            m_WaitReceptionTele = new AutoResetEvent(false);
            m_WaitSending = new AutoResetEvent(false);
            m_WaitSendingTele= new AutoResetEvent(false);
            // A ManualResetEvent, unlike the AutoResetEvents around it, stays signaled after Set
            // and releases every waiter until Reset is called.
            m_WaitDefautIp = new ManualResetEvent(false);
            m_WaitCnxEstablish = new AutoResetEvent(false);
            // Zero means the protocol initialization has not been counted yet; false means data
            // transfer has not been initialized.
            m_InitializationNumber = 0;
            m_DataTransferInitialized = false;

            ReceivedCurrentStatesEvent = null;
            ReceivedArchivesEvent = null;
            ReceivedExploitationParametersEvent = null;
            ReceivedFrontEndStatesEvent = null;
            ReceivedConfigurationEvent = null;
            ReceivedFrameFromDataLoggerEvent = null;
            ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent = null;

            // These dictionaries and the task array stay null here and have to be created before
            // they are indexed.
            m_minuteMaintain_Running = null;

            m_Default_PL = null;

            m_AvailableThreads = null;
        }

        /// <summary>
        /// Provide the counting of LACBUs/PC messages in the receiving queue
        /// </summary>
        public int ReceivingMessagesCount
        {
            get
            {
                // Reads the queue directly. Before m_ReceivingMessages is assigned (it is null
                // after construction) this getter throws NullReferenceException.
                return m_ReceivingMessages.Count;
            }
        }

        /// <summary>
        /// Provide the counting of LACBUs/PC messages in the receiving queue
        /// </summary>
        public int ReceivingMessagesTeleCount
        {
            get
            {
                // Same rule for the Tele queue: it throws while m_ReceivingMessagesTele is still
                // null.
                return m_ReceivingMessagesTele.Count;
            }
        }

        /// <summary>
        /// PRID3900
        /// </summary>
        public AutomateState State
        {
            get
            {
                // Returns the field as it stands; the constructor does not assign m_State.
                return m_State;
            }
        }
        /// <summary>
        /// IDataTransferSevice
        /// </summary>
        public string PccomChecksum
        {
            // Both accessors throw NotSupportedException, so any interface caller that uses this
            // service must not read or write the checksum.
            get
            {
                // Not implemented in the ComIp context
                throw new NotSupportedException(NOT_SUPPORTED_WITH_COMIP_ERRORMESSAGE);
            }
            set
            {
                // Not implemented in the ComIp context
                throw new NotSupportedException(NOT_SUPPORTED_WITH_COMIP_ERRORMESSAGE);
            }
        }

        /// <summary>
        /// IDataTransferSevice
        /// </summary>
        public string InitialChecksum
        {
            // Always throws NotSupportedException with the same message as PccomChecksum.
            get
            {
                // Not implemented in the ComIp context
                throw new NotSupportedException(NOT_SUPPORTED_WITH_COMIP_ERRORMESSAGE);
            }
        }

        /// <summary>
        /// Read-only views over the two SynchronizedCollection fields created at declaration, so
        /// they are never null. SynchronizedCollection locks each single operation internally.
        /// </summary>
        private SynchronizedCollection<PlConnectedObject> PlConnectedList => _mPlConnectedList;
        private SynchronizedCollection<PlConnectedObject> PlConnectedListTele => _mPlConnectedListTele;

        /// <summary>
        /// These private properties are plain pass-throughs to their backing fields, with no checks
        /// or side effects.
        /// </summary>
        private int MaxIpDirectCnx
        {
            get { return m_MaxIpDirectCnx; }
            set { m_MaxIpDirectCnx = value; }
        }

        private int TimeOutReceiveData
        {
            get { return m_TimeOutReceiveData; }
            set { m_TimeOutReceiveData = value; }
        }

        private int MaxIpDirectTelegestionCnx
        {
            get { return m_MaxIpDirectTelegestionCnx; }
            set { m_MaxIpDirectTelegestionCnx = value; }
        }

        private bool AuthBySerialNumber
        {
            get { return m_AuthBySerialNumber; }
            set { m_AuthBySerialNumber = value; }
        }

        private bool SetDateTime
        {
            get { return m_SetDateTime; }
            set { m_SetDateTime = value; }
        }

        private string CertificatPath
        {
            get { return m_CertificatPath; }
            set { m_CertificatPath = value; }
        }

        private string CertificatPassword
        {
            get { return m_CertificatPassword; }
            set { m_CertificatPassword = value; }
        }

        private bool? SecuredAuth
        {
            get { return m_SecuredAuth; }
            set { m_SecuredAuth = value; }
        }

        private bool AckAlarm
        {
            get { return m_AckAlarm; }
            set { m_AckAlarm = value; }
        }

        private int NbFrameTry
        {
            get { return m_NbFrameTry; }
            set { m_NbFrameTry = value; }
        }

        private int TimeOutToConnect
        {
            get { return m_TimeOutToConnect; }
            set { m_TimeOutToConnect = value; }
        }

        /// <summary>
        /// Explicit interface implementation. The getter returns the current bag without locking.
        /// The setter replaces the reference under m_RegisteredPLLock, and ConcurrentBag makes
        /// adding and taking items thread-safe on its own.
        /// </summary>
        ConcurrentBag<InitComIp> IDataTransferService.m_RegisteredPL
        {
            get
            {
                return m_RegisteredPL;
            }
            set
            {
                lock (m_RegisteredPLLock)
                {
                    m_RegisteredPL = value;
                }
            }
        }

        /// <summary>
        /// Gives interface callers the same lock object the setter uses, so their own replace or
        /// scan sequences can be serialized with it.
        /// </summary>
        object IDataTransferService.m_RegisteredPLLock
        {
            get
            {
                return m_RegisteredPLLock;
            }
        }

        /// <summary>
        /// Same pattern as m_RegisteredPL. Here the list itself is not thread-safe, and
        /// m_AvailableConfigurationsLock is not exposed through the interface.
        /// </summary>
        List<Equipment> IDataTransferService.m_AvailableConfigurations
        {
            get
            {
                return m_AvailableConfigurations;
            }
            set
            {
                lock (m_AvailableConfigurationsLock)
                {
                    m_AvailableConfigurations = value;
                }
            }
        }

        #region Public event handler

        /// <summary>
        /// Raised with payloads wrapped in GenericEventArgs; the constructor nulls the handler
        /// fields, so no subscriber exists at start.
        /// </summary>
        public event EventHandler<GenericEventArgs<ReceivedCurrentStatesEventArgs>> ReceivedCurrentStatesEvent;

        public event EventHandler<GenericEventArgs<ReceivedArchivesEventArgs>> ReceivedArchivesEvent;

        public event EventHandler<GenericEventArgs<ReceivedExploitationParametersEventArgs>> ReceivedExploitationParametersEvent;

        public event EventHandler<GenericEventArgs<ReceivedFrontEndStatesEventArgs>> ReceivedFrontEndStatesEvent;

        public event EventHandler<GenericEventArgs<ReceivedConfigurationsEventArgs>> ReceivedConfigurationEvent;

        public event EventHandler<GenericEventArgs<ConnexionEventArgs>> ConnexionEstablishedEvent;

        /// <summary>
        /// Unlike its neighbours, this event passes a ComIpTransfertObject directly rather than a
        /// GenericEventArgs wrapper.
        /// </summary>
        public event EventHandler<ComIpTransfertObject> UpdateNoInterrogationDelay;

        public event EventHandler<GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs>> ReceivedFrameFromDataLoggerEvent;

        public event EventHandler<GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs>> ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent;

        /// <summary>
        /// Created at declaration and reached through the PlConnectedList and PlConnectedListTele
        /// properties.
        /// </summary>
        private SynchronizedCollection<PlConnectedObject> _mPlConnectedList = new SynchronizedCollection<PlConnectedObject>();
        private SynchronizedCollection<PlConnectedObject> _mPlConnectedListTele = new SynchronizedCollection<PlConnectedObject>();

        #endregion

        #region conversion

        /// <summary>
        /// Allocate objects in TOD structure with information retrieved
        /// in the LacbusPcMsg structure
        /// </summary>
        /// <param name="ui"></param>
        /// <param name="bloc"></param>
        /// <param name="isCurrentState"></param>
        /// <param name="isArchive"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        private List<ITOD> ConvertLacbusPcMsgBlocToTOD(UiMsg ui, BlocDataMsg bloc, string PlAddress, out bool isCurrentState, out bool isArchive, out int errCode)
        {
            // The out values are set first so that every exit, including the null return, leaves
            // them defined. No branch in this body changes errCode from 0.
            isCurrentState = false;
            isArchive = false;
            errCode = 0;

            // Conversion of the Lacbus/Pc frame into TOD corresponding to the content
            if (bloc is BlocCurrentStateMsg)
            {
                // The first matching type test wins. A current-state block sets isCurrentState and
                // is the only converter that receives PlAddress. A null bloc fails every `is` test
                // and falls through to the null return.
                isCurrentState = true;
                return ConvertCurrentStateMsgToTOD(ui, (bloc as BlocCurrentStateMsg), PlAddress);
            }
            else if (bloc is BlocInfosHistoryMsg)
            {
                // History blocks set isArchive, so a caller can tell archived values from current
                // values without checking the TOD types.
                isArchive = true;
                return ConvertArchiveMsgToTOD(ui, (bloc as BlocInfosHistoryMsg));
            }
            else if (bloc is BlocWPMsg)
            {
                // The WP and AP converters take the block first and ui second, which is the
                // reverse of the current-state and archive converters. Both flags stay false for
                // them.
                return ConvertWPToTOD(bloc as BlocWPMsg, ui);
            }
            else if (bloc is BlocAPMsg)
            {
                return ConvertAPToTOD(bloc as BlocAPMsg, ui);
            }
            else if (bloc is BlocHardwareParamsMsg)
            {
                // Hardware parameter blocks go to the battery converter with ui first; both flags
                // stay false.
                return ConvertBatteryToTOD(ui, bloc as BlocHardwareParamsMsg);
            }
            // Reached for any other block type or a null block, so callers must check for null
            // before using the list.
            return null;
        }
        /// <summary>
        /// Builds the configuration TOD in three steps: header fields from ui and the first station
        /// entry, then one TOD per station entry, then one TOD per information entry, with a debug
        /// log line written for each entry.
        /// </summary>
        private ReceivedConfigurationTOD ConvertConfigurationToTOD(LacbusPcMsg msg)
        {
            // Header: site number, serial number and address come from ui, and the raw stream is
            // kept as Binarystream.
            UiMsg ui = msg.UiMsg;
            ReceivedConfigurationTOD orig = new ReceivedConfigurationTOD();
            orig.StationSiteNumber = ui.StationSiteNumber;
            orig.StationSerialNumber = ui.SerialNumber;
            orig.StationAdress = ui.PLAddress;
            orig.Binarystream = msg.Stream;
            // These three reads index StationMsgs[0], so the message must hold at least one
            // station entry, or the method throws here.
            orig.Date = ui.UiConfMsg.StationMsgs[0].Date;
            orig.UiCount = ui.UiConfMsg.StationMsgs[0].UiCount;
            orig.CurrentConfigurationUi = ui.UiConfMsg.StationMsgs[0].CurrentConfigurationUi;

            // A new station list is created on each call, so the TOD holds only this message's
            // entries.
            if (ui.UiConfMsg.StationMsgs != null)
            {
                orig.UiConfigurationStationMsgList = new List<UiConfigurationStationMsgTOD>();
                foreach (UiConfigurationStationMsg unitConfig in ui.UiConfMsg.StationMsgs)
                {
                    orig.Binarystream = msg.Stream;
                    // Copies each station entry field by field. Protocol and DeviceType are
                    // converted from the message enum types to their TOD counterparts by
                    // Enums<Enum>.Parse.
                    UiConfigurationStationMsgTOD surfaceconfiguration = new UiConfigurationStationMsgTOD
                    {
                        Date = unitConfig.Date,
                        BatteryParameter = unitConfig.BatteryParameter,
                        StationLabelSize = unitConfig.StationLabelSize,
                        InformationLabelSize = unitConfig.InformationLabelSize,
                        NumericInformationUnitSize = unitConfig.NumericInformationUnitSize,
                        LogicalInformationSuffixeSize = unitConfig.LogicalInformationSuffixeSize,
                        DerogationPeriodMaxCount = unitConfig.DerogationPeriodeMaxCount,
                        Label = unitConfig.Label,
                        SerialNumber = unitConfig.SerialNumber,
                        Protocol = Enums<Enum>.Parse<ProtocolTOD, StationProtocol>(unitConfig.Protocol),
                        DeviceTypeTOD = Enums<Enum>.Parse<DeviceTypeTOD, DeviceType>(unitConfig.DeviceType),
                        Text = unitConfig.Text,
                        CurrentConfigurationUi = unitConfig.CurrentConfigurationUi,
                        UiCount = unitConfig.UiCount,
                    };
                    orig.UiConfigurationStationMsgList.Add(surfaceconfiguration);
                    // The prefix text is joined to the formatted line with no separator. For site
                    // 12 the text reads "...Equipment parameters12\tEquipment Site=12, UI ...",
                    // because the template begins with {0} and a tab.
                    string msgEvent2 = STATIONCONFIGURATIONRECEIVEDMESSAGE;
                    msgEvent2 += string.Format(CultureInfo.InvariantCulture,
                        STATIONCONFIGURATIONMESSAGE,
                        orig.StationSiteNumber,
                        surfaceconfiguration.CurrentConfigurationUi,
                        orig.UiCount,
                        surfaceconfiguration.BatteryParameter,
                        surfaceconfiguration.StationLabelSize,
                        surfaceconfiguration.InformationLabelSize,
                        surfaceconfiguration.NumericInformationUnitSize,
                        surfaceconfiguration.LogicalInformationSuffixeSize,
                        surfaceconfiguration.DerogationPeriodMaxCount,
                        surfaceconfiguration.Label,
                        surfaceconfiguration.SerialNumber,
                        surfaceconfiguration.Text);
                    // The site number is attached as a string through EventLogComplements,
                    // alongside the message text.
                    EventLogComplements eventLogComplements = new EventLogComplements
                    {
                        StationNumber = orig.StationSiteNumber.ToString()
                    };
                    // Written to the "DebugFile" target at SeverityLevel.Message, with 0 as the
                    // first argument and IDCOOPERATEDATATRANSFER as the second.
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, msgEvent2, "DebugFile", SeverityLevel.Message, eventLogComplements);
                }
            }
            // Information entries are processed only when the list is non-null. A message with
            // station entries but no information list yields a TOD that carries station data only.
            if (ui.UiConfMsg.InformationMsgs != null)
            {
                // Each information entry is copied into a UiConfigurationInformationMsgTOD.
                // TransmissionType is converted between enum types in the same way as Protocol.
                foreach (UiConfigurationInformationMsg unitConfig in ui.UiConfMsg.InformationMsgs)
                {
                    UiConfigurationInformationMsgTOD informationconfiguration = new UiConfigurationInformationMsgTOD
                    {
                        Date = unitConfig.Date,
                        Label = unitConfig.Label,
                        Number = unitConfig.Number,
                        NumericUnit = unitConfig.NumericUnit,
                        SMSConversionMax = unitConfig.SMSConversionMax,
                        SMSConversionReelMax = unitConfig.SMSConversionReelMax,
                        SMSConversionRealCoef = unitConfig.SMSConversionRealCoef,
                        SMSInformationRef = unitConfig.SMSInformationRef,
                        SMSTypeConversion = unitConfig.SMSTypeConversion,
                        RtuExploitationParameter = unitConfig.RtuExploitationParameter,
                        IsRtuArchivingByPL = unitConfig.IsRtuArchivingByPL,
                        IsSMSArchivingByPC = unitConfig.IsSMSArchivingByPC,
                        IsInput = unitConfig.IsInput,
                        IsOutput = unitConfig.IsOutput,
                        IsLogical = unitConfig.IsLogical,
                        IsNumerical = unitConfig.IsNumerical,
                        IsPCModify = unitConfig.IsPCModify,
                        LogicalSuffixStateZero = unitConfig.LogicalSuffixeStateZero,
                        LogicalSuffixStateOne = unitConfig.LogicalSuffixeStateOne,
                        RtuMinOutputNumericalValue = unitConfig.RtuMinOutputNumericalValue,
                        RtuMaxOutputNumericalValue = unitConfig.RtuMaxOutputNumericalValue,

                        CurrentConfigurationUi = unitConfig.CurrentConfigurationUi,
                        TransmissionType = Enums<Enum>.Parse<TransmissionTypeTOD, TransmissionTypeMsg>(unitConfig.TransmissionType),
                    };
                    // Adds to orig.UiConfigurationInformationMsgList, which this method does not
                    // create, so a new ReceivedConfigurationTOD must already provide that list.
                    orig.UiConfigurationInformationMsgList.Add(informationconfiguration);
                    string msgEvent3 = INFORMATIONCONFIGURATIONRECEIVEDMESSAGE;
                    // {1} and {2} are filled from orig.CurrentConfigurationUi and orig.UiCount,
                    // the header values of the first station entry, not from this information
                    // entry's own CurrentConfigurationUi.
                    msgEvent3 += string.Format(CultureInfo.InvariantCulture,
                        INFORMATIONCONFIGURATIONMESSAGE,
                        orig.StationSiteNumber,
                        orig.CurrentConfigurationUi,
                        orig.UiCount,
                        informationconfiguration.Label,
                        informationconfiguration.Number,
                        informationconfiguration.SMSConversionMax,
                        informationconfiguration.SMSConversionRealCoef,
                        informationconfiguration.RtuExploitationParameter,
                        informationconfiguration.IsRtuArchivingByPL,
                        informationconfiguration.IsSMSArchivingByPC,
                        informationconfiguration.IsInput,
                        informationconfiguration.IsOutput,
                        informationconfiguration.IsLogical,
                        informationconfiguration.IsNumerical,
                        informationconfiguration.IsPCModify,
                        informationconfiguration.LogicalSuffixStateZero,
                        informationconfiguration.LogicalSuffixStateOne,
                        informationconfiguration.RtuMinOutputNumericalValue,
                        informationconfiguration.RtuMaxOutputNumericalValue);
                    EventLogComplements eventLogComplements = new EventLogComplements
                    {
                        StationNumber = orig.StationSiteNumber.ToString()
                    };
                    LogHandler.Write(0, IDCOOPERATEDATATRANSFER, msgEvent3, "DebugFile", SeverityLevel.Message, eventLogComplements);
                }
            }
            // Returns the filled TOD; the method itself never returns null.
            return orig;
        }
        #endregion
    }
}
