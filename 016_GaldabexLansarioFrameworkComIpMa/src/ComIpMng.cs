using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.Distributor;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.ResourcesLoading;

namespace Galdabex.Lansario.Framework.ComIpManager
{  
    /// <summary>
    /// Implémentation unique, le management de la COM IP est en singleton dans la COM et en Dll dans le SOF
    /// </summary>
    public partial class ComIpMng
    {
        #region Constantes
        /// <summary>
        /// FullComRacine 1ère absolue du composant identification exceptions
        /// </summary>
        private const int IDFRAMEWORKCOMIPMANAGER = 20481;
        /// <summary>
        /// Protocol Com init error message
        /// </summary>
        private const string COMMPROTOCOLINITIALIZATIONERRORMESSAGE = "Init ComProtocol: Failure (Error {0})";
        /// <summary>
        /// Decoding error message
        /// </summary>
        private const string DECODINGERRORMESSAGE = "Message decoding {0} (Protocol={1}): Failure (Error {2})";
        /// <summary>
        /// Not connected err
        /// </summary>
        private const int ERR_CNX_ERR = 3854;
        /// <summary>
        /// Connexion error message
        /// </summary>
        private const string CONNECTIONERRORMESSAGE = "Connection: Failure (Error {0})";
        /// <summary>
        /// nom de connexion entrante
        /// </summary>
        private const string APPEL_ENTRANT = "ZalviVo_Incoming_Call";
        /// <summary>
        /// nom de connexion sortante
        /// </summary>
        private const string APPEL_SORTANT = "ZalviVo_Outgoing_Call";
        /// <summary>
        /// Value of IsSimulationModeActivated by default
        /// </summary>
        private const bool IS_SIMULATION_ACTIVATED = false;

        /// <summary>
        /// Config kernel section name
        /// </summary>
        private const string SECTION_NAME_KERNEL = "Kernel";

        /// <summary>
        /// Simulation mode state key
        /// </summary>
        private const string CONFIG_SIMULATION_ACTIVATED = "IsSimulationActivated";

        /// <summary>
        /// Nombre maximum de connexion simultanées
        /// </summary>
        private const string NB_MAX_SIMULTANEOUS_CONNECTIONS = "IpDirectTelegestionMaxCnx";

        /// <summary>
        /// Maximum de PL gérés
        /// </summary>
        private const int MAX_PL_NUMBER = 255;

        /// <summary>
        /// Modulo to find number corresponding to the 255 PL limit
        /// </summary>
        private const int MODULO_PL_NUMBER = 256;

        /// <summary>
        /// PRODUCT - product etc (used in config files)
        /// </summary>
        internal const string PRODUCT_COMMON_NAME_ROOT = "product";

        /// <summary>
        /// NB Max simultanées connections
        /// </summary>
        private int MAX_SIMULTANEOUS_CONNECTIONS = 4;



        #endregion Constantes

        #region Variables Membres

        /// <summary>
        /// queue contenant les segments ou messages à envoyer 
        /// (stock les messages à envoyer sur la liaison)
        /// </summary>
        private QueueThreadSafe<LacbusRtuMsg> m_SendingData;

        /// <summary>
        /// indicates if the sending mode is asynchrone 
        /// (this mode allows to send any messages before all received messages have been treated)
        /// </summary>
        private bool m_AsyncSendingMode;

        /// <summary>
        /// demande arret thread
        /// </summary>
        public bool m_StopDmd;

        /// <summary>
        /// etat thread message manager
        /// </summary>
        private volatile bool m_IsRunning;

        /// <summary>
        /// etat thread d'envoi
        /// </summary>
        private volatile bool m_IsSendingRunning;

        /// <summary>
        /// etat de la connexion
        /// </summary>
        private bool m_CnxEstablished;

        /// <summary>
        /// thread message manager
        /// </summary>
        private Thread m_ComIpManagerTh;

        /// <summary>
        /// thread d'envoi 
        /// interdiction de lancer les thread de même nom => risque de fuite mémoire
        /// ce thread ne sera jamais arrêté
        /// </summary>
        private Thread m_ComIpManagerSendingTh;

        private string m_ServerAddress;

        /// <summary>
        /// Port number setting.
        /// </summary>
       private int m_Port;

        /// <summary>
        /// Port number setting.
        /// </summary>
        private int m_Port_Secured;

        /// <summary>
        /// TCP listener
        /// </summary>
        private TcpListener m_slaveTcpListener;

        /// <summary>
        /// TCP listener
        /// </summary>
        private TcpListener m_slaveTcpListenerSecured;

        /// <summary>
        /// slave modbus thread
        /// </summary>
        private Thread m_SlaveThread;

        /// <summary>
        /// Slave thread secured
        /// </summary>
        private Thread m_SlaveThreadSecured;

        /// <summary>
        /// L'ComIp écoute-t-elle pour de nouvelles connexions ?
        /// </summary>
        private bool m_IsListening;

        /// <summary>
        /// The ComIp écoute-t-elle pour de nouvelles connexions ?
        /// </summary>
        private bool m_IsListeningSecured;

        /// <summary>
        /// Slave modbus instance
        /// </summary>
        private ModbusTcpSlave m_ModbusTcpSlave;

        /// <summary>
        /// Slave modbus instance
        /// </summary>
        private ModbusTcpSlave m_ModbusTcpSlaveSecured;

        /// <summary>
        /// Request stop listening
        /// </summary>
        private bool m_IsOpenCnxDmd;

        /// <summary>
        /// Demande de fermeture connexion PL SAV ou extinction
        /// </summary>
        private bool m_IsCloseCnxDmd;

        /// <summary>
        /// Maximum de PL pour connexion simultannées (référence à la config)
        /// </summary>
        private int m_MaxPlConnections;

        /// <summary>
        /// WCF port variable
        /// </summary>
        private int m_port;

        /// <summary>
        /// WCF port variable secured
        /// </summary>
        private int m_port_secured;

        /// <summary>
        /// Timeout when receiving data
        /// </summary>
        private int m_TimeoutReceiveData;

        /// <summary>
        /// Timeout to connect signal
        /// </summary>
        private int m_TimeOutToConnect;

        /// <summary>
        /// Actions dictionary
        /// </summary>
        private ConcurrentDictionary<string, ActionPL> m_ActionsDictionary;

        /// <summary>
        /// TCP dictionary
        /// </summary>
        public Dictionary<string, TcpClient> m_TCPDictionary;

        /// <summary>
        /// Transaction ID dictionary
        /// </summary>
        [CLSCompliant(false)]
        public Dictionary<string, UInt16> m_TransactionIdDictionary;

        /// <summary>
        /// Historic refusal data
        /// </summary>
        public bool m_HistoricRefusal = true;

        /// <summary>
        /// Time between interrogations
        /// </summary>
        public int m_WaitingTimeBetweenInterrogation = 5;

        private readonly object m_PlConnectedDicLock = new object();
        private readonly object m_PlReadDicLock = new object();
        private readonly object m_PlWriteDicLock = new object();
        public readonly object m_ActionDictionnaryDicLock = new object();
        public readonly object m_TCPDictionnaryDicLock = new object();
        public readonly object m_TransactionIdDictionnaryDicLock = new object();
        /// <summary>
        /// Resources loader
        /// </summary>
        private IResourcesLoader m_ResourcesLoader;
        /// <summary>
        /// Certificat Path
        /// </summary>
        private string m_CertificatPath;
        /// <summary>
        /// Certificat Password
        /// </summary>
        private string m_CertificatPassword;
        #endregion Variables Membres

        /// <summary>
        /// Gestionnaire de protocole
        /// </summary>
        private CommProtocol m_CommProtocol;

        /// <summary>
        /// Signal de connection established
        /// </summary>
        public event EventHandler<GenericEventArgs<ConnexionEventArgs>> CnxEstablishEventHandler;
        /// <summary>
        /// Connexion to listen established signal
        /// </summary>
        public event EventHandler<GenericEventArgs<ConnexionEventArgs>> CnxEstablishEventHandlerTele;

        /// <summary>
        /// Pour une réception message
        /// </summary>
        [CLSCompliant(false)]
        public event EventHandler<GenericEventArgs<LacbusRtuMsg>> RaiseRvcMsgEvent;

        public event EventHandler<GenericEventArgs<PlConnectedObject>> PlConnectionEvent;

        public event EventHandler<GenericEventArgs<PlConnectedObject>> S500ConnectionEvent;

        public event EventHandler<GenericEventArgs<PlConnectedObject>> S500DisconnectionEvent;

        public event EventHandler<GenericEventArgs<PlConnectedObject>> PlDisconnectionEvent;

        /// <summary>
        /// Signal de message recu
        /// </summary>
        [CLSCompliant(false)]
        public event EventHandler<GenericEventArgs<LacbusRtuMsg>> RaiseRvcMsgTeleEvent;

        /// <summary>
        /// L'ComIp écoute-t-elle pour de nouvelles connexions ?
        /// </summary>
        public bool IsListening
        {
            get { return m_IsListening; }
            set { m_IsListening = value; }
        }

        /// <summary>
        /// The ComIp écoute-t-elle pour de nouvelles connexions ?
        /// </summary>
        public bool IsListeningSecured
        {
            get { return m_IsListeningSecured; }
            set { m_IsListeningSecured = value; }
        }

        /// <summary>
        /// Port
        /// </summary>
        private int PORT
        {
            get { return m_Port; }
            set
            {
                m_Port = value;
            }
        }

        /// <summary>
        /// Port
        /// </summary>
        private int PORT_SECURED
        {
            get { return m_Port_Secured; }
            set
            {
                m_Port_Secured = value;
            }
        }

        private string CertificatPath
        {
            get { return m_CertificatPath; }
            set
            {
                m_CertificatPath = value;
            }
        }
        private string CertificatPassword
        {
            get { return m_CertificatPassword; }
            set
            {
                m_CertificatPassword = value;
            }
        }


        /// <summary>
        /// AsyncSendingMode
        /// </summary>
        public bool AsyncSendingMode
        {
            get { return m_AsyncSendingMode; }
            set { m_AsyncSendingMode = value; }
        }

        /// <summary>
        /// Arret du thread si demandé
        /// </summary>
        private bool IsStopDmd
        {
            get { return m_StopDmd; }
        }

        /// <summary>
        /// Equivalent basé sur l'état des threads
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // AsyncSendingMode is read on every call, so changing it after Initialize changes
                // which threads this property checks.
                if (!AsyncSendingMode)
                {
                    return m_IsRunning;
                }
                else
                {
                    // In async mode the manager only counts as running when both the receive
                    // thread and the sending thread report running. In sync mode only the receive
                    // thread matters, because sends are done on the caller's thread.
                    return m_IsRunning && m_IsSendingRunning;
                }
            }
        }

        /// <summary>
        /// Compteur de messages
        /// </summary>
        public int SendingDataCount
        {
            // This can only go down through the async sending thread. In sync mode nothing is ever
            // queued.
            get { return m_SendingData.Count; }
        }

        /// <summary>
        /// Etat de l'ouverture de la connexion
        /// </summary>
        public bool IsCnxEstablished
        {
            get { return m_CnxEstablished; }
        }

        /// <summary>
        /// demande ouverture connexion
        /// </summary>
        private bool IsOpenCnxDmd
        {
            get { return m_IsOpenCnxDmd; }
        }

        /// <summary>
        /// demande fermeture connexion
        /// </summary>
        private bool IsCloseCnxDmd
        {
            get { return m_IsCloseCnxDmd; }
        }

        /// <summary>
        /// Compteur de PL
        /// </summary>
        public int ConnectedPlCurrentNumber
        {
            // This counts only masters on the plain slave. Secured connections are not included,
            // and it throws if the slave has not been created yet.
            get { return m_ModbusTcpSlave.Masters.Count; }
        }

        /// <summary>
        /// Indicates if the simulation mode is activated or not
        /// </summary>
        private static bool IsSimulationModeActivated
        {
            get
            {
                // This always returns the constant false. No configuration value is read here.
                return IS_SIMULATION_ACTIVATED;
            }
        }

        /// <summary>
        /// DTC - Nombre maximum de connexion simultanées
        /// </summary>
        private int NbMaxConnections
        {
            get
            {
                // This is the value passed to the latest Initialize call, or 4 if Initialize has
                // not run.
                return MAX_SIMULTANEOUS_CONNECTIONS;
            }
        }

        /// <summary>
        /// Indicates if it is a unit test
        /// </summary>
        public bool IsUnitTest { get; set; }

        /// <summary>
        /// Liste des PL connectés
        /// </summary>
        private SynchronizedCollection<PlConnectedObject> PlConnectedList
        {
            get { return _mPlConnectedList; }
        }

        #region privates members

        /// <summary>
        /// Connected PL list access locker
        /// </summary>
        private SynchronizedCollection<PlConnectedObject> _mPlConnectedList =
            new SynchronizedCollection<PlConnectedObject>();

        #endregion privates members

        #region Constructeurs

        /// <summary>
        /// Le constructeur
        /// </summary>
        public ComIpMng (bool? isUnitTest)
        {
            IsUnitTest = false;

            // A null argument keeps the non-test default of false.
            if (isUnitTest != null)
            {
                IsUnitTest = (bool) isUnitTest;
            }

            m_SendingData = new QueueThreadSafe<LacbusRtuMsg>();

            // Async is the default until Initialize sets the mode on its first call.
            m_AsyncSendingMode = true;
           lock (m_ActionDictionnaryDicLock)
            {
                // The dictionaries stay null until Initialize, so the action and dictionary
                // methods throw if they are called before it.
                m_ActionsDictionary = null;
            }
            lock (m_TCPDictionnaryDicLock)
            {
                m_TCPDictionary = null;
            }
            lock (m_TransactionIdDictionnaryDicLock)
            {
                m_TransactionIdDictionary = null;
            }
            // The manager starts in the stopped state. Initialize clears this flag before starting
            // the receive thread.
            m_StopDmd = true;

            m_CommProtocol = null;

            // In unit-test mode the resources loader is not fetched from the service distributor
            // and stays null.
            if (!IsUnitTest)
            {
                // Resource loader
                m_ResourcesLoader =
                    Singleton<ServiceDistributor<IResourcesLoader>>.Instance.GetService();
            }
        }

        #endregion Constructeurs

        #region Methodes publiques

        /// <summary>
        /// Définit le nombre maximum de PL en connexion simultanées
        /// </summary>
        public void SetMaximumPlConnected (int maximum)
        {
            m_MaxPlConnections = maximum;
        }

        /// <summary>
        /// Sets the timeout when receiving data
        /// </summary>
        public void SetTimeOutReceiveData(int timeout)
        {
            m_TimeoutReceiveData = timeout;
        }

        /// <summary>
        /// Sets the timeout to connect data send from PL when initializing connect
        /// </summary>
        public void SetTimeOutToConnect(int timeout)
        {
            m_TimeOutToConnect = timeout;
        }

        #region Surcharges

        /// <summary>
        /// Init de ComIpManager
        /// </summary>
        /// <returns>True / False</returns>
        public bool Initialize(bool asyncsending, int port, int securedPort, int maxIpDirectTelegestionCnx, string certificatPath, string certificatPassword)
        {
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "ComIpManager initialization", "DebugFile",
                SeverityLevel.FunctionalTrace);

            PORT = port;
            PORT_SECURED = securedPort;
            // This overwrites the default of 4 that NbMaxConnections returns.
            MAX_SIMULTANEOUS_CONNECTIONS = maxIpDirectTelegestionCnx;
            CertificatPath = certificatPath;
            CertificatPassword = certificatPassword;

            // Thread de reception des messages
            if (m_ComIpManagerTh == null)
            {
                AsyncSendingMode = asyncsending;
                m_StopDmd = false;
                m_IsOpenCnxDmd = false;
                m_IsCloseCnxDmd = false;
                m_IsRunning = false;
                m_IsListening = false;
                m_IsListeningSecured = false;
                // The address is resolved once, when the receive thread is first created.
                m_ServerAddress = GetIP();
                m_ComIpManagerTh = new Thread(DoWork);
                m_ComIpManagerTh.Start();
            }

            // initialise les dictionnaires
            
            lock (m_ActionDictionnaryDicLock)
            {
                m_ActionsDictionary = new ConcurrentDictionary<string, ActionPL>();
            }
            lock (m_TCPDictionnaryDicLock)
            {
                m_TCPDictionary = new Dictionary<string, TcpClient>();
            }
            lock (m_TransactionIdDictionnaryDicLock)
            {
                m_TransactionIdDictionary = new Dictionary<string, ushort>();
            }

            // si mode async thread d'envoi à part
            if (AsyncSendingMode && m_ComIpManagerSendingTh == null)
            {
                m_ComIpManagerSendingTh = new Thread(SendingDoWork);
                m_ComIpManagerSendingTh.Start();
            }

            // Connection TCP/IP et trame modbus : message d'erreur à générer
            int Err = 0;

            // Init Com Protocol
            if (m_CommProtocol == null)
            {
                if (!InitializeCommProtocol(out Err))
                {
                    // This assignment overwrites the error from InitializeCommProtocol, but Err is
                    // a local and is lost on return. The caller only sees false.
                    Err = 4; // ERR_PROTOCOLIP_ERR
                    return false;
                }
            }
            return true;
        }

        #endregion Surcharges

        /// <summary>
        /// Arret du thread
        /// </summary>
        /// <returns>True / False</returns>
        public bool StopDmd()
        {
            // This only sets a flag, which the threads check. The method always returns true
            // without waiting for them to stop.
            m_StopDmd = true;

            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "ComIpManager\tStop request", "DebugFile",
                SeverityLevel.FunctionalTrace);

            return true;
        }

        /// <summary>
        /// Demande de connexion
        /// </summary>
        /// <returns></returns>
        public bool OpenConnexion()
        {
            // These are only request flags, picked up by the worker thread. Opening also cancels
            // any pending close request.
            m_IsOpenCnxDmd = true;
            m_IsCloseCnxDmd = false;
            return true;
        }

        /// <summary>
        /// Demande de deconnexion
        /// </summary>
        /// <returns></returns>
        public bool CloseConnexion()
        {
            m_IsCloseCnxDmd = true;
            m_IsOpenCnxDmd = false;

             LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Request for connection closure", "DebugFile",
                SeverityLevel.FunctionalTrace);

             int err = 0;
             // The ConnectionClosed event is only raised when the listener actually stops.
             // CloseConnexion still returns true in every case.
             if (StopModbusTcpListener(out err))
             {
                 if (CnxEstablishEventHandler != null)
                 {
                     ConnexionEventArgs connexionEventArgs = new ConnexionEventArgs(ConnexionState.ConnectionClosed);
                     this.CnxEstablishEventHandler(this,
                          new GenericEventArgs<ConnexionEventArgs>(connexionEventArgs));
                 }
             }


            return true;
        }

        /// <summary>
        /// overload send message for LacbusRtuMsg
        /// </summary>
        [CLSCompliant(false)]
        public bool SendMsg(LacbusRtuMsg msg, out int err)
        {
            // The message is logged before the null check, so the conditional keeps a null msg
            // from being dereferenced here. A null Stream gives an empty string through
            // ConvertToHex.
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Send Msg: " + (msg != null ? ConvertToHex(((LacbusPcMsg)msg).Stream) : string.Empty), "DebugFile",
                SeverityLevel.TechnicalTrace);

            err = 0;
            bool res = false;

            // A null message, or one without a PlConnectedObject, is ignored and returns false
            // with err 0. Nothing is queued or sent.
            if (msg != null && msg.PlConnectedObject != null)
            {
                // In async mode SendMsg returns true as soon as the message is queued. The actual
                // send result is never reported back to the caller, and err stays 0.
                if (AsyncSendingMode)
                {
                    // just enqueue to async thread
                    m_SendingData.Enqueue(msg);
                    res = true;
                }
                else
                {
                    res = SendingThreatment(msg, out err);
                }
            }
            return res;
        }

        public string ConvertToHex(byte[] buffer)
        {
            // A null buffer is logged as an empty string rather than throwing.
            if (buffer == null)
            {
                return string.Empty;
            }
            // BitConverter gives "0A-FF"; removing the dashes gives "0AFF", two uppercase hex
            // digits per byte.
            return BitConverter.ToString(buffer).Replace("-", string.Empty);
        }

        /// <summary>
        /// Recherche la connexion à partir du num site
        /// </summary>
        /// <param name="siteAddress"></param>
        /// <returns></returns>
        public PlConnectedObject FindPlConnectedBySiteNumber(string siteAddress)
        {
            // The list is also synchronized on its own, but this lock keeps the query consistent
            // with other code that takes m_PlConnectedDicLock.
            lock (m_PlConnectedDicLock)
            {
                // SingleOrDefault throws an InvalidOperationException if two connected entries
                // share the same site address, and returns null when none matches.
                return
                    PlConnectedList.Where(
                        lxConnectedObject => lxConnectedObject.PlAddress == siteAddress)
                        .SingleOrDefault();
            }
        }

        /// <summary>
        /// Demande de fermeture au composant DTS
        /// </summary>
        /// <param name="lacbusRtuMsg"></param>
        public void CloseModbusTcpConnection(LacbusRtuMsg lacbusRtuMsg)
        {
            // The secured flag set in TrtComIp selects which slave owns the endpoint. Removing it
            // from the wrong slave would leave the connection open.
            if (!lacbusRtuMsg.PlConnectedObject.SecuredConnection)
            {
                m_ModbusTcpSlave.RemoveMaster(lacbusRtuMsg.PlConnectedObject.EndPoint);
            }
            else
            {
                m_ModbusTcpSlaveSecured.RemoveMaster(lacbusRtuMsg.PlConnectedObject.EndPoint);
            }
        }

        /// <summary>
        /// Gets the action depend of a site label
        /// </summary>
        /// <param name="siteLabel"></param>
        /// <returns></returns>
        public ActionPL GetActionFromSiteLabel(string siteLabel)
        {
            lock (m_ActionDictionnaryDicLock)
            {
                ActionPL action = null;
                // A missing site label gives null rather than throwing. A null label makes
                // TryGetValue throw an ArgumentNullException.
                m_ActionsDictionary.TryGetValue(siteLabel, out action);

                return action;
            }
        }

        /// <summary>
        /// Gets the action depend of a site label
        /// </summary>
        public bool AddActionForSiteLabel(string siteLabel, ActionPL newAction)
        {
            // The dictionary is already concurrent, but this shared lock keeps adds, removes and
            // GetPriorityAction from interleaving.
            lock (m_ActionDictionnaryDicLock)
            {
                // TryAdd returns false and keeps the existing action if the site label is already
                // present.
                bool Result = m_ActionsDictionary.TryAdd(siteLabel, newAction);
                return Result;
            }
        }

        /// <summary>
        /// Gets the action depend of a site label
        /// </summary>
        public bool RemoveActionForSiteLabel(string siteLabel)
        {
            lock (m_ActionDictionnaryDicLock)
            {
                ActionPL removedElement = null;
                // This returns false when the label was not present.
                bool Result = m_ActionsDictionary.TryRemove(siteLabel, out removedElement);
                return Result;
            }
        }

        /// <summary>
        /// Returns the action (the key and the value in the dictionary) that has to be treatment
        /// first
        /// </summary>
        /// <returns></returns>
        public KeyValuePair<string, ActionPL> GetPriorityAction()
        {
            lock (m_ActionDictionnaryDicLock)
            {
                KeyValuePair<string, ActionPL> action = new KeyValuePair<string, ActionPL>();

                // The Count check only skips the query on an empty dictionary. The returned pair
                // is still default when nothing matches.
                if (m_ActionsDictionary.Count > 0)
                {
                    // Only actions whose PriorityCurrentAction is 0 are candidates. Among them the
                    // highest PlMaxPriority wins, and ties go to the earliest Date. If there are
                    // no actions, or none has PriorityCurrentAction 0, the result is
                    // default(KeyValuePair): a null key and a null value. Callers must check for
                    // this before using the action.
                    action =
    (from x in m_ActionsDictionary
     where x.Value.PriorityCurrentAction == 0
     orderby x.Value.PlMaxPriority descending, x.Value.Date
     select x).FirstOrDefault();
                }
                return action;
            }
        }
        #endregion

        #region methodes privées
        /// <summary>
        /// Method on receive data from pl
        /// </summary>
        /// <param name="dataFromPl">Data from pl</param>
        private void OnReceivedDataFromPl(ReceiveDataEventArgs dataFromPl)
        {
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Receiving data from EndPoint {0}", dataFromPl.EndPoint),
                "DebugFile", SeverityLevel.TechnicalTrace);
            // The local endpoint is passed as the log header. The plain and secured handlers
            // differ only in the flag, which later decides which slave a close is sent to.
            TrtComIp(dataFromPl, dataFromPl.LocalEndPoint, false);
        }

        /// <summary>
        /// Method on receive data from pl
        /// </summary>
        /// <param name="dataFromPl">Data from pl</param>
        private void OnReceivedDataFromPlSecured(ReceiveDataEventArgs dataFromPl)
        {
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Receiving data from EndPoint {0}", dataFromPl.EndPoint),
                "DebugFile", SeverityLevel.TechnicalTrace);
            TrtComIp(dataFromPl, dataFromPl.LocalEndPoint, true);
        }

        /// <summary>
        /// Method on pl connected
        /// </summary>
        /// <param name="args">Event args</param>
        private void OnPlConnected(TcpConnectionEventArgs args)
        {
            LogHandler.Write(0, 0, string.Format("<{0}_from_{1}>\t[TCP/IP]"+ "\t"+ "Incoming connection attempt", args.Port, args.EndPoint), "Equipement", SeverityLevel.FunctionalTrace);


                if (PlConnectionEvent != null)
                {
                    // Subscribers get a fresh object holding only the remote endpoint, not an
                    // entry from PlConnectedList.
                    PlConnectedObject pl = new PlConnectedObject(args.EndPoint);
                    this.PlConnectionEvent(this, new GenericEventArgs<PlConnectedObject>(pl));
                }

        }

        /// <summary>
        /// Method on pl disconnected
        /// </summary>
        /// <param name="args">Event args</param>
        private void OnPlDisconnected(TcpConnectionEventArgs args)
        {
            LogHandler.Write(0, 0, string.Format("<{0}_from_{1}>\t[TCP/IP]"+ "\t"+ "Equipment has disconnected", args.Port, args.EndPoint), "Equipement", SeverityLevel.FunctionalTrace);

                if (PlDisconnectionEvent != null)
                {
                    PlConnectedObject pl = new PlConnectedObject(args.EndPoint);
                    this.PlDisconnectionEvent(this, new GenericEventArgs<PlConnectedObject>(pl));
                }

        }

        private string GetIP()
        {
            // Dns.GetHostEntry can throw a SocketException if the host name cannot be resolved,
            // and nothing catches it here.
            IPHostEntry Host = Dns.GetHostEntry(Dns.GetHostName());
            string ipAdress = "";
            foreach (IPAddress ip in Host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Only the first IPv4 address of the host is used. IPv6 entries are skipped.
                    // If the host has no IPv4 address, the result is an empty string.
                    ipAdress = ip.ToString();
                    return ipAdress;
                }
            }
            return ipAdress;
        }
        /// <summary>
        /// Processing to received ip messages
        /// </summary>
        /// <param name="data">Data received</param>
        /// <param name="enteteLog">log entete</param>  
        private void TrtComIp(ReceiveDataEventArgs data, string enteteLog, bool fromSecured)
        {
            // A new PlConnectedObject is built for each received frame. It carries only the
            // endpoint and the secured flag, and does not come from PlConnectedList.
            PlConnectedObject plObj = new PlConnectedObject(data.EndPoint);
            plObj.SecuredConnection = fromSecured;

            // Création du message LACBus
            LacbusRtuMsg lacbusMsg = new LacbusRtuMsg(data.ModbusRTUMessage.MessageFrame, plObj);
            lacbusMsg.ModbusRtuMsg = data.ModbusRTUMessage;

            // Emission signal pour le composant message : reception d'un message Ip
            if (RaiseRvcMsgEvent != null)
            {
                this.RaiseRvcMsgEvent(this, new GenericEventArgs<LacbusRtuMsg>(lacbusMsg));
            }
        }

        /// <summary>
        /// Traitement pour envoi asynchrone
        /// </summary>
        private void AsyncSendingThreatment()
        {
            // When no connection is established nothing is dequeued, and messages stay queued
            // until a later pass finds the connection up.
            if (IsCnxEstablished)
            {
                // The queue is drained completely in one pass while the connection is flagged as
                // established. A message that fails to send is logged and dropped, not re-queued,
                // so a failure never blocks the messages behind it.
                while (m_SendingData.Count > 0)
                {
                    LacbusRtuMsg msgRtu = m_SendingData.Dequeue();
                    int Err = 0;
                    // Err is only used to satisfy the out parameter. The log line reports the
                    // failure but not the error code.
                    if (!SendingThreatment(msgRtu, out Err))
                    {
                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Sending message " + ConvertToHex(((LacbusPcMsg)msgRtu).Stream) + ": Failure", "DebugFile",
                            SeverityLevel.Error);
                    }
                }
            }
        }
        #endregion
    }
}
