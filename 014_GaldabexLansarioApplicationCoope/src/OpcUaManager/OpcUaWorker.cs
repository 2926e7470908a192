/*
 * Wraps one GaldabexServerManager behind static members for the core application. Init builds the
 * manager and subscribes to its events. Start creates the OPC UA application instance, rewrites
 * the executable's config file from the endpoint and identity settings, starts the server and
 * launches a background archive thread. Stop unhooks the handlers, flushes queued historical
 * values and disposes everything. Between Start and Stop, the Notify methods forward state changes
 * directly to the manager, while AddHistoricalData queues values that the archive thread sends in
 * timestamp order. Server-side requests come back out through the static events, and calls are
 * expected in the order Init, Start, Stop.
 */
using System.Threading;
using NormeTra.UaBase;
using Galdabex.Lansario.Framework.Logger;
using System.Collections.Generic;
using Galdabex.Lansario.Framework.Common.Queue;
using NormeTra.UaServer;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Xml.Linq;
using System;
using System.Net;
using IdentityToken = NormeTra.UaBase.IdentityToken;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public static class OpcUaWorker
    {
        #region Constantes
        /// <summary>
        /// Log identifier passed to every LogHandler.Write call in this class.
        /// </summary>
        private const int LOGID = 1001;
        #endregion
        #region Variables statiques
        /// <summary>
        /// Shared by all static members. It is null before Init and after Stop, and several methods
        /// return early on that null.
        /// </summary>
        static GaldabexServerManager m_ServerManager = null;
        static List<OpcEndPoint> m_Endpoints;
        static List<string> m_UserIdentityTokens;
        /// <summary>
        /// Filled by AddHistoricalData on the callers' threads and drained by ArchiveTreatment on
        /// the archive thread.
        /// </summary>
        static QueueThreadSafe<HistoricalValue> m_HistoricalValueList = null;
        /// <summary>
        /// Init assigns one instance and Start replaces it with the instance that is actually
        /// started.
        /// </summary>
        public static ApplicationInstance m_application = null;
        static Thread archiveThread = null;
        /// <summary>
        /// Volatile so the archive loop sees Stop clearing the flag without any lock.
        /// </summary>
        static volatile bool m_ArchiveRunning = false;
        /// <summary>
        /// Created in Start. ArchiveTreatment blocks on it without a timeout whenever the queue is
        /// empty. In this class only Stop sets it.
        /// </summary>
        public static AutoResetEvent archiveEvent = null;
        /// <summary>
        /// The archive loop waits on this for at most 10 ms per pass. Stop sets it to cut that wait
        /// short.
        /// </summary>
        public static AutoResetEvent histoNotifDelayEvent = null;
        static int m_histoNotifDelay;
        /// <summary>
        /// Extra host names that Application_MissingApplicationCertificate adds to a generated
        /// certificate.
        /// </summary>
        static List<string> m_domains;
        static List<OpcEquipment> m_OpcEquipmentList;

        #endregion
        #region Enregistrements privés

        /// <summary>
        /// Registers one equipment on a thread of its own and then signals the supplied event. A
        /// caller can start several registrations and wait on all their events.
        /// </summary>
        internal class EquipmentTh
        {
            private ManualResetEvent m_evt;
            private Thread m_Thread;
            private OpcEquipment m_OpcEqt;
            public EquipmentTh(OpcEquipment eqt, ManualResetEvent evt)
            {
                m_evt = evt;
                m_OpcEqt = eqt;
                m_Thread = new Thread(new ThreadStart(doWork));
                // The thread starts inside the constructor, so the event may already be set by the
                // time the constructor returns.
                m_Thread.Start();
            }

            private void doWork()
            {
                OpcUaWorker.AddEquipment(m_OpcEqt);
                // AddEquipment logs a failed registration and returns false instead of throwing,
                // so the event is still set when the equipment was not added.
                m_evt.Set();
            }
        }
        #endregion
        #region Setter / Getter
        public static void SetEquipementList(List<OpcEquipment> opcEqtList)
        {
            // Stores the caller's list reference, not a copy. GetEquipementList returns that same
            // list.
            m_OpcEquipmentList = opcEqtList;
        }

        public static List<OpcEquipment> GetEquipementList()
        {
            return m_OpcEquipmentList;
        }
        #endregion

        #region Evènements du worker
        /// <summary>
        /// Raises Stopped with the manager as sender. StartTime carries the time of the stop
        /// notification, because both events share ServerStartedEventArgs.
        /// </summary>
        private static void Server_ServerStopped(object sender, System.EventArgs e)
        {
            if (Stopped != null)
            {
                Stopped(m_ServerManager, new ServerStartedEventArgs() { StartTime = System.DateTime.Now });
            }
        }
        
        /// <summary>
        /// The original sender is replaced by m_ServerManager. StartTime is the moment this handler
        /// runs, not a time reported by the server.
        /// </summary>
        private static void Server_ServerStarted(object sender, System.EventArgs e)
        {
            if (Started != null)
            {
                Started(m_ServerManager, new ServerStartedEventArgs() { StartTime = System.DateTime.Now });
            }
        }
        /// <summary>
        /// Unlike the start and stop relays, this one keeps the original sender.
        /// </summary>
        private static void ClientContextChange(object sender, ClientContextEventArgs e)
        {
            if (ClientContextChanged != null)
                ClientContextChanged(sender, e);
        }

        /// <summary>
        /// These events are static, so subscribers stay attached across Init and Stop cycles until
        /// they unsubscribe.
        /// </summary>
        public static event EventHandler<ClientContextEventArgs> ClientContextChanged;
        public static event System.EventHandler<ConnexionAskedEventArgs> ConnexionAsked;
        public static event System.EventHandler<ConnexionAskedEventArgs> ExploitationParametersAsked;
        public static event System.EventHandler<ConnexionAskedEventArgs> ConfigurationReadAsked;
        public static event System.EventHandler<WriteValueEventArgs> OrderAsked;
        public static event System.EventHandler<ServerStartedEventArgs> Started;
        public static event System.EventHandler<ServerStartedEventArgs> Stopped;
        #endregion

        #region Interface avec le core

        /// <summary>
        /// Interface du worker : envoi le signal de fin de connexion
        /// </summary>
        public static void AskConnectionEnded(string p_EquipmentName, string p_Adress, string p_SN)
        {

            // Clears both asked-connection flags with an empty equipment name, then resets the
            // maximum connection count to 0. p_EquipmentName is used only in that last call. There
            // is no null check, so calling this before Init or after Stop throws
            // NullReferenceException.
            m_ServerManager.NotifyEquipmentState("", p_Adress, EnumEquipmentProperty.Connection_AskedPrimary, false, System.DateTime.Now, p_SN);
            m_ServerManager.NotifyEquipmentState("", p_Adress, EnumEquipmentProperty.Connection_AskedSecondary, false, System.DateTime.Now, p_SN);
            m_ServerManager.NotifyEquipmentState(p_EquipmentName, p_Adress, EnumEquipmentProperty.Connection_MaxConnection, 0, System.DateTime.Now, p_SN);
        }

        /// <summary>
        /// Interface du worker : notification du changement d'état d'un équipement
        /// </summary>
        public static void NotifyEquipmentState(string p_EquipmentName, string p_Adress, EnumEquipmentProperty p_Property, object p_NewValue, DateTime p_TimeStamp, string p_SN)
        {
            // Forwards directly to the manager with no null check. The same holds for
            // NotifyCurrentState, NotifyTimePeriod and NotifyUniversalPeriod.
            m_ServerManager.NotifyEquipmentState(p_EquipmentName, p_Adress, p_Property, p_NewValue, p_TimeStamp, p_SN);
        }

        /// <summary>
        /// Interface du worker : notification du changement d'état d'un équipement
        /// </summary>
        public static void NotifyCurrentState(string p_EquipmentName, string p_Adress, string p_SN, int p_IdChannel, object p_NewValue, DateTime p_TimeStamp, bool p_PLLock = false, bool p_ForceBad = false)
        {
            m_ServerManager.NotifyCurrentState(p_EquipmentName, p_Adress, p_SN, p_IdChannel, p_NewValue, p_TimeStamp, p_PLLock, p_ForceBad);
        }

        /// <summary>
        /// Interface du worker : notification du temps de la centrale
        /// </summary>
        public static void NotifyTimePeriod(string p_EquipmentName, string p_Adress, string p_SN, int p_IdChannel, string p_TimePeriod, DateTime p_SourceTime, bool p_ForceBad = false)
        {
            m_ServerManager.NotifyTimePeriod(p_EquipmentName, p_Adress, p_SN, p_IdChannel, p_TimePeriod, p_SourceTime, p_ForceBad);
        }

        /// <summary>
        /// Interface du worker : notification de la synchronisation Universelle d'une datalogger
        /// </summary>
        public static void NotifyUniversalPeriod(string p_EquipmentName, string p_Adress, string p_SN, int p_IdChannel, string p_UniversalPeriod, DateTime p_SourceTime, bool p_ForceBad = false)
        {
            m_ServerManager.NotifyUniversalPeriod(p_EquipmentName, p_Adress, p_SN, p_IdChannel, p_UniversalPeriod, p_SourceTime, p_ForceBad);
        }

        /// <summary>
        /// Interface du worker: ajout d'une valeur à archiver
        /// </summary>
        public static void AddHistoricalData(string p_EquipmentName, string p_Adress, int p_IdChannel, object p_HistoValue, DateTime p_TimeStamp, string p_SN)
        {
            // Only enqueues and does not set archiveEvent. The value reaches the server when the
            // archive thread next drains the queue. Before Init the queue is null, so this throws.
            m_HistoricalValueList.Enqueue(new HistoricalValue() { Adress = p_Adress, SerialNumber = p_SN, IdChannel = p_IdChannel, HValue = p_HistoValue, TimeStamp = p_TimeStamp, EquipmentName = p_EquipmentName });
            LogHandler.Write(0, LOGID, string.Format("Adding time-stamped value for equipment {1} channel {0} value {2}", p_IdChannel, p_Adress, p_HistoValue), "DebugFile", SeverityLevel.Debug);
        }
        #endregion

        #region Méthodes privées
        /// <summary>
        /// These setters silently do nothing before Init or when the node manager is not a
        /// GaldabexUANodeManager.
        /// </summary>
        public static void SetDefaultIP(bool Default)
        {
            if (m_ServerManager == null)
                return;
            if (!(m_ServerManager.nm is GaldabexUANodeManager))
                return;
            (m_ServerManager.nm as GaldabexUANodeManager).SetIPValue(Default);


        }

        public static void SetGlobalError(bool value)
        {
            if (m_ServerManager == null)
                return;
            if (!(m_ServerManager.nm is GaldabexUANodeManager))
                return;
            (m_ServerManager.nm as GaldabexUANodeManager).SetGlobalErrorValue(value);

        }

        public static void SetGlobalReceived(bool value)
        {
            if (m_ServerManager == null)
                return;
            if (!(m_ServerManager.nm is GaldabexUANodeManager))
                return;
            (m_ServerManager.nm as GaldabexUANodeManager).SetGlobalReceivedValue(value);
        }

        public static void SetExist(bool value)
        {
            if (m_ServerManager == null)
                return;
            if (!(m_ServerManager.nm is GaldabexUANodeManager))
                return;
            (m_ServerManager.nm as GaldabexUANodeManager).ControlKey.Exist = value;
        }

        public static bool GetExist()
        {
            if (m_ServerManager == null)
                return false;
            if (!(m_ServerManager.nm is GaldabexUANodeManager))
                return false;
            // Returns false both before Init and when the stored flag is false; callers cannot
            // tell these cases apart.
            return (m_ServerManager.nm as GaldabexUANodeManager).ControlKey.Exist;
        }

        public static void UpdateControlKeyFromOptions(DateTime expiryDate, string maxDL, string maxPL, string maxVersion, bool uploadDLConfiguration)
        {
            // Does nothing before Init, after Stop, or when the node manager has another type.
            if (m_ServerManager != null && m_ServerManager.nm is GaldabexUANodeManager)
            {
                var controlKey = (m_ServerManager.nm as GaldabexUANodeManager).ControlKey; 
                controlKey.ExpiryDate = expiryDate;
                // UInt16.Parse throws for non-numeric text, for null, or for values above 65535
                // such as "70000". The exception is not caught, and ExpiryDate, already assigned
                // on the line above, stays changed.
                controlKey.MaxNumberOfDataLogger = (ushort)UInt16.Parse(maxDL);
                controlKey.MaxNumberOfTelecontrolRTU = (ushort)UInt16.Parse(maxPL);
                controlKey.MaxVersionNumber = maxVersion;
                controlKey.UploadDLConfiguration = uploadDLConfiguration;
            }
        }
        /// <summary>
        /// Initialise le worker avec les données contextuelles fournies par le core
        /// </summary>
        public static void Init(int p_HistoDelay, bool p_Redundancy, IList<OpcClient> p_Clients, IList<OpcEndPoint> p_EndPoints, bool p_CfgError, bool p_IndentifyBySerialNumber, List<String> UserIdentityTokens, string traceLevel, int saveContextDelay, IEnumerable<string> domains, int maxClientConnection, uint maxSessionTimeout, bool p_CfgReceived)
        {
            // Exceptions are logged and swallowed. If a late step throws, for example new
            // List<string>(null) when domains is null, the manager created earlier stays assigned
            // and hooked while the remaining fields stay unset.
            try
            {
                // Process licenses are registered before any UA object is created.
                ApplicationLicenseManager.AddProcessLicenses(null, "License.lic");
                m_application = new ApplicationInstance();
                m_ServerManager = new GaldabexServerManager(p_Clients, p_EndPoints, p_CfgError, p_HistoDelay, p_IndentifyBySerialNumber, saveContextDelay, maxClientConnection, p_Redundancy, maxSessionTimeout, p_CfgReceived);
                m_ServerManager.ServerStarted += Server_ServerStarted;
                m_ServerManager.ServerStopped += Server_ServerStopped;
                m_ServerManager.ConnexionAsked += OpcUaWorker_ConnexionAsked;
                m_ServerManager.ExploitationParametersAsked += OpcUaWorker_ExploitationParametersAsked;
                m_ServerManager.OrderAsked += OpcUaWorker_OrderAsked;
                m_ServerManager.ConfigurationReadAsked += OpcUaWorker_ConfigurationReadAsked;
                m_ServerManager.ClientContextChanged += ClientContextChange;
                // The queue is created here rather than in Start, so AddHistoricalData works
                // before Start and those values wait for the archive thread.
                m_HistoricalValueList = new QueueThreadSafe<HistoricalValue>();
                m_Endpoints = new List<OpcEndPoint>();
                // Copies the endpoints into a new list, replacing the empty list created on the
                // line above.
                m_Endpoints = p_EndPoints.ToList();
                m_UserIdentityTokens = new List<string>();
                // The caller's token list is kept by reference, so later changes to it are seen by
                // ConfigureApplication.
                m_UserIdentityTokens = UserIdentityTokens;
                m_histoNotifDelay = p_HistoDelay;
                // Copies the domains. A null argument throws ArgumentNullException, which the
                // catch below logs.
                m_domains = new List<string>(domains);
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, LOGID, "Unexpected error " + ex.Message, "DebugFile", SeverityLevel.Debug);
            }
        }

        static void ArchiveTreatment()
        {
            // Runs from Start until Stop clears the running flag, whether or not the server
            // already reports started.
            while (m_ArchiveRunning && (m_ServerManager != null))
            {
                List<HistoricalValue> lHV = new List<HistoricalValue>();
                // Waits up to 10 ms, or less if Stop sets the event, so that values can accumulate
                // into one batch.
                histoNotifDelayEvent.WaitOne(10);
                // Drains everything present, including values enqueued while the drain is running.
                while (m_HistoricalValueList.Count > 0)
                    lHV.Add(m_HistoricalValueList.Dequeue());
                // Values from all equipments are sent oldest first. For example, stamps t=2 then
                // t=1 in queue order go out as t=1, t=2. An empty list is still passed when
                // nothing was queued.
                m_ServerManager.NotifyHistoricalData(lHV.OrderBy(x => x.TimeStamp).ToList());
                // Blocks with no timeout until archiveEvent is set. Stop sets it once to flush the
                // queue and again after clearing the running flag so the loop exits.
                if (m_HistoricalValueList.Count == 0)
                    archiveEvent.WaitOne();
            }
        }

        /// <summary>
        /// Each relay raises the matching static event only when it has subscribers. This relay and
        /// the next three keep the manager's sender.
        /// </summary>
        static void OpcUaWorker_OrderAsked(object sender, WriteValueEventArgs e)
        {
            if (OrderAsked != null)
            {
                OrderAsked(sender, e);
            }
        }

        static void OpcUaWorker_ConnexionAsked(object sender, ConnexionAskedEventArgs e)
        {
            if (ConnexionAsked != null)
            {
                ConnexionAsked(sender, e);
            }
        }

        static void OpcUaWorker_ExploitationParametersAsked(object sender, ConnexionAskedEventArgs e)
        {
            if (ExploitationParametersAsked != null)
            {
                ExploitationParametersAsked(sender, e);
            }
        }

        static void OpcUaWorker_ConfigurationReadAsked(object sender, ConnexionAskedEventArgs e)
        {
            if (ConfigurationReadAsked != null)
            {
                ConfigurationReadAsked(sender, e);
            }
        }
        public static void InitEquipments(List<OpcEquipment> equipments)
        {
            // All contexts are loaded before any equipment is added, so each equipment's context
            // is in place when AddEquipment runs.
            CtxLoading(equipments);

            foreach (OpcEquipment eqt in equipments)
                AddEquipment(eqt);
        }

        public static void UpdateEquipments(OpcEquipment equipment)
        {
            // A null equipment does nothing.
            if (equipment != null)
            {
                // The session manager is stopped around the delete and re-add. If DeleteEquipment,
                // the context load or AddEquipment throws, StartSessionManager is skipped and the
                // session manager stays stopped.
                StopSessionManager();
                m_ServerManager.DeleteEquipment(equipment);
                CtxLoading(new List<OpcEquipment> { equipment });
                AddEquipment(equipment);
                StartSessionManager();
            }
        }

        public static void StopSessionManager()
        {
            // No null check, so this throws before Init or after Stop; StartSessionManager behaves
            // the same.
            m_ServerManager.StopSessionManager();
        }

        public static void StartSessionManager()
        {
            m_ServerManager.StartSessionManager();
        }

        static void CtxLoading(List<OpcEquipment> equipments)
        {
            foreach (OpcEquipment eqt in equipments)
                ContextManager.LoadEquipmentContext(eqt.Name);
        }
        /// <summary>
        /// Interface pour l'ajout d'un équipement
        /// </summary>
        public static bool AddEquipment(OpcEquipment p_Equipment)
        {

            // Returns false before Init without writing a log entry.
            if (m_ServerManager == null)
                return false;
            try
            {
                uint opcType = 0;
                // The comparison is exact and case-sensitive. "DL" gives 1007, while "dl", null or
                // any other value gives 1013.
                if (p_Equipment.General_Type == "DL")
                {
                    opcType = 1007;
                }
                else
                {
                    opcType = 1013;
                }

                // OpcType is set on the equipment before the manager call, so it keeps that value
                // even if AddEquipment throws.
                p_Equipment.OpcType = opcType;
                var ds = m_ServerManager.AddEquipment(p_Equipment);
                // The data source returned by the manager is attached to the equipment for later
                // use.
                p_Equipment.SetDataSource(ds);
            }
            catch (System.Exception ex)
            {
                LogHandler.Write(0, LOGID, "AddEquipment failed on " + p_Equipment.Name + " " + ex.Message, "DebugFile", SeverityLevel.Debug);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Interface du worker : demande le démarrage. Le démarrage est asynchrone.
        /// </summary>
        public static bool Start()
        {
            try
            {
                // Covers both a skipped Init and an Init that failed before the manager was
                // created.
                if (null == m_ServerManager)
                {
                    LogHandler.Write(0, LOGID, "OpcUaWorker can't start ", "DebugFile", SeverityLevel.Critical);
                    return false;
                }
                LogHandler.Write(0, LOGID, "OpcUaWorker starting...", "DebugFile", SeverityLevel.Info);
                LogHandler.Write(0, LOGID, "OpcUaWorker loading licence from " + Assembly.GetExecutingAssembly().Location, "DebugFile", SeverityLevel.Info);
               // The license lookup is only logged; startup continues when it returns null.
               ApplicationLicense license = ApplicationLicenseManager.GetAvailableLicense();
                if (license != null)
                {
                    LogHandler.Write(0, LOGID, "OpcUaWorker loading licence " + license.OwnerName + " / " + license.OwnerCompanyName, "DebugFile", SeverityLevel.Info);
                }
                // Handlers are attached before ConfigureApplication and Start, so certificate
                // creation and configuration saves triggered during startup are handled here.
                m_application = new ApplicationInstance();
                m_application.AutoCreateCertificate = true;
                m_application.NoAutoStartService = true;
                m_application.MissingApplicationCertificate += Application_MissingApplicationCertificate;
                m_application.ConfigurationChanged += new EventHandler(Application_ConfigurationChanged);

                // The config file is rewritten before the application starts. If it is missing or
                // malformed, the exception is caught below, false is returned and no archive
                // thread is started.
                ConfigureApplication();
                
                m_application.Start(m_ServerManager, null, m_ServerManager);
                bool started = m_ServerManager.Started;

                LogHandler.Write(0, LOGID, "OpcUaWorker started", "DebugFile", SeverityLevel.Info);
                archiveThread = new Thread(new ThreadStart(ArchiveTreatment));
                archiveThread.Name = "ArchiveTreatment_OpcUAWorker";

                // Both events and the running flag are set up before the thread starts, so
                // ArchiveTreatment never sees a null event or a cleared flag on its first pass.
                archiveEvent = new AutoResetEvent(false);
                histoNotifDelayEvent = new AutoResetEvent(false);
                m_ArchiveRunning = true;
                archiveThread.Start();

                // True means the archive thread was launched; the server itself may still be
                // starting.
                return true;
            }
            catch (System.Exception ex)
            {
                LogHandler.Write(0, LOGID, "OpcUaWorker error: " + ex.ToString(), "DebugFile", SeverityLevel.Info);

                return false;
            }
        }

        /// <summary>
        /// Configuration du fichier UaNodeManagementServer.exe.config
        /// </summary>
        public static void ConfigureApplication()
        {
            // Each flag records whether at least one endpoint uses that policy. An empty endpoint
            // list makes every flag false.
            var existNoneMode = m_Endpoints.Where(x => x.SecurityPolicy == EnumOpcSecurityPolicy.None).Count() > 0;
            var existBasic128Rsa15mode = m_Endpoints.Where(x => x.SecurityPolicy == EnumOpcSecurityPolicy.Basic256).Count() > 0;
            var existBasic256Sha256mode = m_Endpoints.Where(x => x.SecurityPolicy == EnumOpcSecurityPolicy.Basic256Sha256).Count() > 0;

            var existSecurityNone = m_Endpoints.Where(x => x.MessageSecurityMode == EnumOpcSecurityMode.None).Count() > 0;
            var existSecuritySign = m_Endpoints.Where(x => x.MessageSecurityMode == EnumOpcSecurityMode.Sign).Count() > 0;
            var existSecuritySignEncrypt = m_Endpoints.Where(x => x.MessageSecurityMode == EnumOpcSecurityMode.SignAndEncrypt).Count() > 0;

            //UserIdentity
            var existAnonymous = m_UserIdentityTokens.Where(x => x == EnumOpcIdentityToken.Anonymous.ToString()).Count() > 0;
            var existUserName = m_UserIdentityTokens.Where(x => x == EnumOpcIdentityToken.UserName.ToString()).Count() > 0;
            // Certificate identity is always written as disabled.
            var existCertificate = false;

            // The flags are pushed to the manager before the file is written.
            m_ServerManager.AnonymousActivated = existAnonymous;
            m_ServerManager.UserNameActivated = existUserName;
            m_ServerManager.CertificateActivated = existCertificate;

            // The file is the AppDomain friendly name plus ".config" in the executing assembly's
            // folder. For example, a friendly name of "Server.exe" gives "Server.exe.config".
            var uaNodeManagementServerExeName = AppDomain.CurrentDomain.FriendlyName + ".config";
            var folderUaNodeManagementServerExe = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(folderUaNodeManagementServerExe, uaNodeManagementServerExeName);
            // XDocument.Load throws if the file is missing, and Start's catch turns that into a
            // false result.
            XDocument config = XDocument.Load(map.ExeConfigFilename);

            
            // Elements are chosen by position among the descendants of every SecurityProfiles
            // element: indexes 2, 5 and 8. If there are fewer descendants, ElementAtOrDefault
            // returns null and the SetValue calls below throw NullReferenceException.
            var securityPolicys = config.Root.Descendants()
                .Where(x => x.Name.LocalName == "SecurityProfiles")
                .Descendants().ElementAtOrDefault(2);

            var securityPolicys1 = config.Root.Descendants()
                .Where(x => x.Name.LocalName == "SecurityProfiles")
                .Descendants().ElementAtOrDefault(5);

            var securityPolicys2 = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "SecurityProfiles")
               .Descendants().ElementAtOrDefault(8);

            // XElement.SetValue with a bool writes the text "true" or "false".
            securityPolicys.SetValue(existNoneMode);
            securityPolicys1.SetValue(existBasic128Rsa15mode);
            securityPolicys2.SetValue(existBasic256Sha256mode);


            // Positions 0, 1 and 2 under UserIdentity map to anonymous, user name and certificate,
            // in that order.
            var userIdentity = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "UserIdentity")
               .Descendants().ElementAtOrDefault(0);

            var userIdentity1 = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "UserIdentity")
               .Descendants().ElementAtOrDefault(1);

            var userIdentity2 = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "UserIdentity")
               .Descendants().ElementAtOrDefault(2);

            userIdentity.SetValue(existAnonymous);
            userIdentity1.SetValue(existUserName);
            userIdentity2.SetValue(existCertificate);


            // Positions 0 to 2 are taken from the concatenated descendants of all Endpoint
            // elements, so the file's element layout decides which values get set.
            var Endpoint = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "Endpoint")
               .Descendants().ElementAtOrDefault(0);

            var Endpoint1 = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "Endpoint")
               .Descendants().ElementAtOrDefault(1);

            var Endpoint2 = config.Root.Descendants()
               .Where(x => x.Name.LocalName == "Endpoint")
               .Descendants().ElementAtOrDefault(2);

            // Each combination of message security modes maps to a fixed triple of values. For
            // example, only SignAndEncrypt endpoints gives true, false, false, and no endpoints at
            // all falls to the final else, giving true, false, true.
            if (existSecurityNone && !existSecuritySign && !existSecuritySignEncrypt)
            {
                Endpoint.SetValue(false);
                Endpoint1.SetValue(false);
                Endpoint2.SetValue(true);
            }
            else if (!existSecurityNone && existSecuritySign && !existSecuritySignEncrypt)
            {
                Endpoint.SetValue(true);
                Endpoint1.SetValue(true);
                Endpoint2.SetValue(true);
            }
            else if (!existSecurityNone && !existSecuritySign && existSecuritySignEncrypt)
            {
                Endpoint.SetValue(true);
                Endpoint1.SetValue(false);
                Endpoint2.SetValue(false);
            }
            else if (existSecurityNone && existSecuritySign && !existSecuritySignEncrypt)
            {
                Endpoint.SetValue(false);
                Endpoint1.SetValue(true);
                Endpoint2.SetValue(true);
            }
            else if (existSecurityNone && !existSecuritySign && existSecuritySignEncrypt)
            {
                Endpoint.SetValue(false);
                Endpoint1.SetValue(false);
                Endpoint2.SetValue(false);
            }
            else if (!existSecurityNone && existSecuritySign && existSecuritySignEncrypt)
            {
                Endpoint.SetValue(true);
                Endpoint1.SetValue(true);
                Endpoint2.SetValue(false);
            }
            else if (existSecurityNone && existSecuritySign && existSecuritySignEncrypt)
            {
                Endpoint.SetValue(false);
                Endpoint1.SetValue(true);
                Endpoint2.SetValue(false);
            }
            else
            {
                Endpoint.SetValue(true);
                Endpoint1.SetValue(false);
                Endpoint2.SetValue(true);
            }

            // Overwrites the same file it was loaded from.
            config.Document.Save(map.ExeConfigFilename);
        }

        static void Application_MissingApplicationCertificate(object sender, CreateCertificateEventArgs e)
        {
            try
            {
                CreateCertificateSettings settings = new CreateCertificateSettings()
                {
                    CommonName = e.Application.ApplicationName,
                    ApplicationUri = e.Application.ApplicationUri,
                    SubjectName = e.Settings.SubjectName
                };
                string certificatePath = e.Settings.StorePath;
                // The certificate uses a 2048-bit key and a 256-bit hash, and is valid for 60
                // months.
                settings.KeySize = 2048;
                settings.HashSizeInBits = 256;
                settings.LifetimeInMonths = 60;

                //ajouter les serveurs alias ici 
                settings.DomainNames = e.DomainNames;
                // Resolves the first domain name and adds only its IPv4 addresses. An empty list
                // makes FirstOrDefault return null, Dns.GetHostAddresses then throws, the catch
                // logs it, and no certificate is created.
                var addressList = Dns.GetHostAddresses(e.DomainNames.FirstOrDefault()).ToList();
                foreach (var address in addressList)
                {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        settings.DomainNames.Add(address.ToString());
                    }
                }
                // m_domains is null if Init failed before assigning it; the resulting exception is
                // logged by the catch.
                if (m_domains.Any())
                {
                    m_domains.ForEach(domain =>
                    {
                        settings.DomainNames.Add(domain);
                    });
                }

                // create a new application certificate.
                ICertificate certificate = CertificateFactory.CreateCertificate(null, certificatePath, settings);

                // Only a non-null certificate is handed back, and only then with
                // UpdateConfiguration set. Otherwise the event arguments are left unchanged.
                if (certificate != null)
                {
                    e.NewCertificate = certificate;
                    e.UpdateConfiguration = true;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, LOGID, "Unexpected error " + ex.Message, "DebugFile", SeverityLevel.Info);
            }
        }


        /// <summary>
        /// Interface du worker : appelée par le Worker pour enregistrer les changement de paramètres du Server
        /// </summary>
        static void Application_ConfigurationChanged(object sender, EventArgs e)
        {
            try
            {
                ((ApplicationInstance)sender).SaveConfiguration(false);
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, LOGID, "Unexpected error: " + ex.Message, "DebugFile", SeverityLevel.Info);
            }
        }

        /// <summary>
        /// Interface du worker : demande l'arrêt de l'exécution OPC UA.
        /// </summary>
        public static void Stop()
        {
            // A second call, or a call without a successful Init, does nothing.
            if (m_ServerManager != null)
            {
                // Handlers are removed first, so this stop does not raise Stopped, and no requests
                // reach subscribers during shutdown.
                m_ServerManager.ServerStarted -= Server_ServerStarted;
                m_ServerManager.ServerStopped -= Server_ServerStopped;
                m_ServerManager.ConnexionAsked -= OpcUaWorker_ConnexionAsked;
                m_ServerManager.ExploitationParametersAsked -= OpcUaWorker_ExploitationParametersAsked;
                m_ServerManager.OrderAsked -= OpcUaWorker_OrderAsked;
                m_ServerManager.ConfigurationReadAsked -= OpcUaWorker_ConfigurationReadAsked;
                m_ServerManager.ClientContextChanged -= ClientContextChange;
                LogHandler.Write(0, LOGID, "Stop request, there are still time-stamped values to send: " + m_HistoricalValueList.Count, "DebugFile", SeverityLevel.Debug);
                // Setting both events wakes the archive thread from either wait so it drains the
                // remaining values.
                if (histoNotifDelayEvent != null)
                    histoNotifDelayEvent.Set();
                //Envoyer les dernières données stockées avant fermeture
                if (archiveEvent != null)
                    archiveEvent.Set();
                // Waits until the archive thread has dequeued everything, or until that thread
                // is no longer running.
                while (m_HistoricalValueList.Count > 0 && archiveThread != null && archiveThread.IsAlive)
                {
                    System.Threading.Thread.Sleep(100);
                }
                // The server is stopped only after the queue has emptied or the archive thread has
                // ended.
                m_ServerManager.Stop();
                // Clearing the flag and then setting archiveEvent lets the loop finish its current
                // pass and exit.
                m_ArchiveRunning = false;
                if (archiveEvent != null)
                    archiveEvent.Set();

                if (m_ServerManager.nm != null)
                {
                    // The node manager is disposed and cleared before the server manager itself.
                    m_ServerManager.nm.Dispose();
                    m_ServerManager.nm = null;

                }
                if (archiveThread != null)
                    archiveThread.Join(5000);
                archiveThread = null;
                m_ServerManager.Dispose();
                // With the manager set to null, the Set and Get helpers and Start return early,
                // and later Stop calls do nothing.
                m_ServerManager = null;
                LogHandler.Write(0, LOGID, "OpcUaWorker stopped", "DebugFile", SeverityLevel.Info);
            }
        }
        #endregion

    }
}
