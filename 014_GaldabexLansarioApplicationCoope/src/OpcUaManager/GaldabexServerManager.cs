/*
 * Runs the server side of an OPC UA connection: it builds a GaldabexUANodeManager when the server
 * starts, forwards that node manager's request events to its own subscribers, and passes
 * equipment, value and history pushes down to it. Logins are checked in the ImpersonateUser
 * handler against the anonymous and user-name switches and the authorized client list, and each
 * accepted session is recorded in a lock-guarded known-client list keyed by session id, which the
 * SessionClosing handler searches to remove it. ClientsConnectedCount counts those sessions and,
 * while raised by m_MaxClientConnection + 100, also marks the server as not accepting clients;
 * OnServerStarting adds that offset, StartSessionManager removes it and StopSessionManager
 * restores it. After each login that passes the limit check, after each logout handled outside
 * that state and on StartSessionManager, ChangeClientContext recomputes whether time-stamped
 * values are refused and publishes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaServer;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    class GaldabexServerManager : ServerManager
    {

        #region Local fields

        /// <summary>
        /// Log identifier passed as the second argument of every LogHandler.Write call in this
        /// class.
        /// </summary>
        private const int LOGID = 1003;

        /// <summary>
        /// Every access to m_KnownClientList, whether from the session handlers or from
        /// GetClientNameFromSessionId, is taken under this lock.
        /// </summary>
        private object m_KnownClientLock = new object();

        /// <summary>
        /// Node manager built in NodeCreation; it is null until the server has started, and the
        /// delegating methods test it with is, which is false while it is null.
        /// </summary>
        internal BaseNodeManager nm;

        public bool Started { get; private set; }

        /// <summary>
        /// Upper bound on counted client sessions; it also sets the start-up offset,
        /// m_MaxClientConnection + 100, that is added to ClientsConnectedCount.
        /// </summary>
        internal int m_MaxClientConnection;

        /// <summary>
        /// Number of accepted client sessions, or that number plus m_MaxClientConnection + 100
        /// while the server is starting or the session manager is stopped. Any value at or above
        /// the offset makes ImpersonateUser refuse logins and SessionClosing skip its bookkeeping.
        /// With a maximum of 5, the offset is 105.
        /// </summary>
        private int ClientsConnectedCount;

        /// <summary>
        /// Configured clients: user-name logins are matched against it by UserName and Password,
        /// and ChangeClientContext scans it for non-redundant UserName or X509 clients.
        /// </summary>
        public IList<OpcClient> m_AuthorizedClients;

        /// <summary>
        /// One entry per session that logged in successfully, found by SessionId; entries are added
        /// in ImpersonateUser and removed in SessionClosing.
        /// </summary>
        private List<OpcClient> m_KnownClientList;

        /// <summary>
        /// Last refusal value computed by ChangeClientContext, handed to the node manager with
        /// every historical push.
        /// </summary>
        private bool m_HistoricRefusal { get; set; }

        internal bool m_CfgError;

        internal bool m_CfgReceived;

        internal int m_HistoNotifDelay;

        internal int m_saveContextDelay;

        internal bool m_IdentifyBySerialNumber;

        /// <summary>
        /// The three activation switches start false in the constructor; while AnonymousActivated
        /// and UserNameActivated are both false, ImpersonateUser rejects every identity.
        /// </summary>
        public bool AnonymousActivated { get; set; }

        public bool UserNameActivated { get; set; }

        public bool CertificateActivated { get; set; }

        /// <summary>
        /// Copied onto the Redundancy flag of each anonymous client entry; user-name entries take
        /// the flag from the matching authorized client instead.
        /// </summary>
        public bool Redundancy { get; set; }

        /// <summary>
        /// Applied to SessionManager.SessionLimits once, in NodeCreation.
        /// </summary>
        private uint MaxSessionTimeout { get; set; }

        #endregion

        #region Local Methods

        /// <summary>
        /// Only stores configuration; the node manager, which receives most of these values, is
        /// created later in NodeCreation when the server starts.
        /// </summary>
        public GaldabexServerManager(IList<OpcClient> p_AuthorizedClients, IList<OpcEndPoint> p_EndPointsConfiguration, bool p_CfgError, int p_HistoNotifDelay, bool p_IdentifyBySerialNumber, int saveContextDelay, int maxClientConnection, bool p_Redundancy, uint maxSessionTimeout, bool p_CfgReceived) : base()
        {
            Started = false;

            lock (m_KnownClientLock)
            {
                m_KnownClientList = new List<OpcClient>();
            }

            m_AuthorizedClients = p_AuthorizedClients;

            m_CfgError = p_CfgError;

            m_CfgReceived = p_CfgReceived;

            m_saveContextDelay = saveContextDelay;

            m_HistoNotifDelay = p_HistoNotifDelay;

            m_IdentifyBySerialNumber = p_IdentifyBySerialNumber;

            m_MaxClientConnection = maxClientConnection;

            AnonymousActivated = false;

            UserNameActivated = false;

            CertificateActivated = false;

            Redundancy = p_Redundancy;

            MaxSessionTimeout = maxSessionTimeout;
        }

        protected override void OnServerStarting(ApplicationInstance application)
        {
            LogHandler.Write(0, LOGID, String.Format("### OnServerStarting ClientsConnectedCount={0}", ClientsConnectedCount), "DebugFile", SeverityLevel.Debug);
            // Raises the count by the start-up offset before the base start, so any login arriving
            // while nodes are being created is refused until StartSessionManager removes it.
            // Example: maximum 5 and count 0 give 105.
            ClientsConnectedCount += m_MaxClientConnection + 100;

            base.OnServerStarting(application);

            // Nodes and session handlers are set up only after the base start; the handlers see
            // the offset added above and keep refusing clients until StartSessionManager is
            // called.
            NodeCreation();
        }

        private void NodeCreation()
        {
            // The five node manager handlers are attached before Startup is called on it;
            // OnServerStopping detaches the same five after Shutdown.
            nm = new GaldabexUANodeManager(this, m_CfgError, m_HistoNotifDelay, m_IdentifyBySerialNumber, m_AuthorizedClients, m_saveContextDelay, m_CfgReceived);
            (nm as GaldabexUANodeManager).ConnexionAsked += new EventHandler<ConnexionAskedEventArgs>(GaldabexServerManager_ConnexionAsked);
            (nm as GaldabexUANodeManager).ExploitationParametersAsked += new EventHandler<ConnexionAskedEventArgs>(GaldabexServerManager_ExploitationParametersAsked);
            (nm as GaldabexUANodeManager).OrderAsked += new EventHandler<WriteValueEventArgs>(GaldabexServerManager_OrderAsked);
            (nm as GaldabexUANodeManager).ConfigurationReadAsked += new EventHandler<ConnexionAskedEventArgs>(GaldabexServerManager_ConfigurationReadAsked);
            (nm as GaldabexUANodeManager).HistoricalItemSubscriptionChanged += GaldabexServerManager_HistoricalItemSubscriptionChanged;
            (nm as GaldabexUANodeManager).Startup();

            // Subscriptions are started here and again in StartSessionManager; the session timeout
            // limit and the four session handlers are set right after.
            SubscriptionManager.Startup();
            SessionManager.SessionLimits.MaxSessionTimeout = MaxSessionTimeout;
            SessionManager.SessionActivated += new SessionEventHandler(SessionManager_SessionActivated);
            SessionManager.SessionCreated += new SessionEventHandler(SessionManager_SessionCreated);
            SessionManager.ImpersonateUser += new ImpersonateEventHandler(SessionManager_ImpersonateUser);
            SessionManager.SessionClosing += new SessionEventHandler(SessionManager_SessionClosing);

            // Started turns true only after every handler is attached; OnServerStopping resets it.
            Started = true;
        }

        protected override void OnRootNodeManagerStarted(RootNodeManager nodeManager)
        {
            LogHandler.Write(0, LOGID, String.Format("OnRootNodeManagerStarted....",  new Object[0]), "DebugFile", SeverityLevel.Debug);
        }

        private void GaldabexServerManager_HistoricalItemSubscriptionChanged(object sender, HistoricalItemSubscriptionEventArgs e)
        {
        }

        #endregion

        #region Connexion management

        /// <summary>
        /// Decides whether time-stamped values are refused and spreads that choice to
        /// m_HistoricRefusal, the node manager, the log and ClientContextChanged subscribers.
        /// </summary>
        private void ChangeClientContext()
        {
            Boolean historicRefusal;

            // Between 1 and the maximum counted clients, values are never refused. With zero
            // clients, too many, or the start-up offset still applied, the answer comes from
            // configuration alone. Example: maximum 5, count 3 gives false; count 0 or 105 falls
            // through to the else branch.
            if (ClientsConnectedCount <= m_MaxClientConnection && ClientsConnectedCount > 0)
            {
                historicRefusal = false;
            }
            else
            {
                // True when any authorized client with Redundancy false uses a UserName or X509
                // token; an empty list gives false.
                historicRefusal = m_AuthorizedClients.Where(x => x.Redundancy == false).Any(x => x.UserIdentityToken == EnumOpcIdentityToken.UserName || x.UserIdentityToken == EnumOpcIdentityToken.X509);
            }

            ClientContextEventArgs e = new ClientContextEventArgs();
            e.HistoricRefusal = historicRefusal;

            // Cached so later NotifyHistoricalData calls pass the same value without recomputing
            // it.
            m_HistoricRefusal = historicRefusal;
            if (nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).SetHistoricalRefusal(historicRefusal);
            }

            if (historicRefusal == true)
            {
                LogHandler.Write(0, LOGID, "Enabling time-stamped values refusal", "DebugFile", SeverityLevel.Notice);
            }
            else
            {
                LogHandler.Write(0, LOGID, "Disabling time-stamped values refusal", "DebugFile", SeverityLevel.Notice);
            }

            // The event args carry only the refusal flag; the event is skipped when nobody has
            // subscribed.
            if (ClientContextChanged != null)
            {
                ClientContextChanged(this, e);
            }
        }


        private void SessionManager_SessionCreated(Session session, SessionEventReason reason)
        {
        }

        private void SessionManager_SessionActivated(Session session, SessionEventReason reason)
        {

        }

        private void GaldabexServerManager_OrderAsked(object sender, WriteValueEventArgs e)
        {
            // Forwards write requests from the node manager to OrderAsked subscribers, keeping the
            // original sender and WriteValueEventArgs.
            if (OrderAsked != null)
            {
                OrderAsked(sender, e);
            }
        }

        /// <summary>
        /// Handles the end of a session: it finds the known client for the session id, drops that
        /// session's monitored items, removes the entry and lowers the count, then recomputes the
        /// client context.
        /// </summary>
        void SessionManager_SessionClosing(Session session, SessionEventReason reason)
        {
            // A null session id becomes an empty string, the same conversion ImpersonateUser
            // applies before storing SessionId, so the lookup matches.
            String sSessionId = (session.Id != null) ? Convert.ToString(session.Id) : String.Empty;
            OpcClient client = null;
            String sSessionName = session.SessionName;
            // The certificate serial number is used only in the log lines; sessions without a
            // client certificate log an empty value.
            String sCertSerNum = (session.ClientCertificate != null) ? session.ClientCertificate.SerialNumber : String.Empty;

            lock (m_KnownClientLock)
            {
                client = m_KnownClientList.Where(cl => cl.SessionId == sSessionId).FirstOrDefault();
            }

            // While the start-up offset is applied the handler only logs and returns: no monitored
            // items are removed, the count stays and ChangeClientContext is not called.
            if (ClientsConnectedCount >= m_MaxClientConnection + 100)
            {
                LogHandler.Write(0, LOGID, " \tLogout\tConnection refused: server still being started", "Superviseur", SeverityLevel.Notice);
                return;
            }
            else if (client == null)
            {
                // No known entry exists for this session, so the logged name comes from its
                // effective identity: Anonymous for an anonymous or missing identity, the user
                // name for user-name tokens, Certificate for certificate tokens.
                String sUserIntentity = "Anonymous";

                if (session.EffectiveIdentity != null)
                {
                    if (session.EffectiveIdentity.TokenType == UserTokenType.Anonymous)
                    {
                        sUserIntentity = "Anonymous";
                    }
                    else if (session.EffectiveIdentity.TokenType == UserTokenType.UserName)
                    {
                        sUserIntentity = session.EffectiveIdentity.UserName;
                    }
                    else if (session.EffectiveIdentity.TokenType == UserTokenType.Certificate)
                    {
                        sUserIntentity = "Certificate";
                    }
                }


                LogHandler.Write(0, LOGID, String.Format("{3}\tLogout\tWarning\t[name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId, sUserIntentity), "Superviseur", SeverityLevel.Warning);

                // Monitored items are removed for unknown sessions too, but the count is left
                // unchanged, since a login increment is kept only for sessions that were added to
                // the known list.
                if (nm is GaldabexUANodeManager)
                {
                    (nm as GaldabexUANodeManager).RemoveMonitoredItemsForClient(sSessionId);
                }
            }
            else
            {
                // Entries created for anonymous logins are named Anonymous; an empty name also
                // logs as Anonymous.
                String sClientName = String.IsNullOrEmpty(client.Name) ? "Anonymous" : client.Name;

                LogHandler.Write(0, LOGID, String.Format("{3}\tLogout\tSuccess\t[name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId, sClientName), "Superviseur", SeverityLevel.Warning);

                if (nm is GaldabexUANodeManager)
                {
                    (nm as GaldabexUANodeManager).RemoveMonitoredItemsForClient(sSessionId);
                }

                // Removal of the entry and the decrement below pair with the Add and the kept
                // increment of a successful login.
                lock (m_KnownClientLock)
                {
                    m_KnownClientList.Remove(client);
                }

                ClientsConnectedCount -= 1;
            }

            LogHandler.Write(0, LOGID, String.Format("SessionClosing ClientsConnectedCount={0} SessionsCount={1}", ClientsConnectedCount,SessionManager.GetSessions(nm.Server.DefaultRequestContext).Count), "DebugFile", SeverityLevel.Debug);

            // Recomputed after both counted and uncounted logouts, so when the last client leaves
            // (count 0) configuration alone decides refusal again.
            ChangeClientContext();
        }

        /// <summary>
        /// Method when receive an aggregate configuration request from the client
        /// </summary>
        /// <param name="sender">Handler of sender</param>
        /// <param name="e">Where the parameter to the client will be stocked</param>
        private void GaldabexServerManager_ConnexionAsked(Object sender, ConnexionAskedEventArgs e)
        {
            // Re-raised with the node manager's sender, not this instance; nothing happens when no
            // handler is attached.
            if (this.ConnexionAsked != null)
            {
                ConnexionAsked(sender, e);
            }
        }

        /// <summary>
        /// Method when receive an aggregate configuration request from the client
        /// </summary>
        /// <param name="sender">Handler of sender</param>
        /// <param name="e">Where the parameter to the client will be stocked</param>
        private void GaldabexServerManager_ExploitationParametersAsked(Object sender, ConnexionAskedEventArgs e)
        {
            // Same forwarding as for ConnexionAsked: the node manager's event reaches subscribers
            // of this class's ExploitationParametersAsked.
            if (this.ExploitationParametersAsked != null)
            {
                ExploitationParametersAsked(sender, e);
            }
        }

        /// <summary>
        /// Method when receive an aggregate configuration request from the client
        /// </summary>
        /// <param name="sender">Handler of sender</param>
        /// <param name="e">Where the parameter to the client will be stocked</param>
        private void GaldabexServerManager_ConfigurationReadAsked(Object sender, ConnexionAskedEventArgs e)
        {
            // Forwards the node manager's ConfigurationReadAsked request unchanged to this class's
            // subscribers.
            if (this.ConfigurationReadAsked != null)
            {
                ConfigurationReadAsked(sender, e);
            }
        }

        /// <summary>
        /// Method to be called when a client identity has to be validated
        /// </summary>
        /// <param name="session">The session</param>
        /// <param name="args">The arguments passed in</param>
        private void SessionManager_ImpersonateUser(Session session, ImpersonateEventArgs args)
        {
            // Starts as Good; each rejecting branch below overwrites it, so a path that sets
            // nothing accepts the identity.
            args.IdentityValidationError = new StatusCode(StatusCodes.Good);

            LogHandler.Write(0, LOGID, String.Format("ImpersonateUser ClientsConnectedCount={0} SessionsCount={1}", ClientsConnectedCount, SessionManager.GetSessions(nm.Server.DefaultRequestContext).Count), "DebugFile", SeverityLevel.Debug);

            // Start-up offset still applied: the login is refused, the count is not touched and
            // ChangeClientContext is not called.
            if (ClientsConnectedCount >= m_MaxClientConnection + 100)
            {
                LogHandler.Write(0, LOGID, " \tLogin\tConnection refused: server still being started", "Superviseur", SeverityLevel.Warning);

                args.IdentityValidationError = new StatusCode(StatusCodes.BadSecurityChecksFailed);
            }
            else
            {
                String sSessionId = (session.Id != null) ? Convert.ToString(session.Id) : String.Empty;
                OpcClient client = null;
                String sSessionName = session.SessionName;
                String sCertSerNum = (session.ClientCertificate != null) ? session.ClientCertificate.SerialNumber : String.Empty;
                // A session already in the known list is not counted a second time.
                lock (m_KnownClientLock)
                {
                    client = m_KnownClientList.Where(cl => cl.SessionId == sSessionId).FirstOrDefault();
                }
                if (client == null)
                {
                    // Tentative increment; each rejecting branch below undoes it, and it is kept
                    // only when a new known-client entry is added.
                    ClientsConnectedCount += 1;
                }

                // Example: maximum 5 and 5 counted clients; a sixth new session raises the count
                // to 6, is refused with BadMaxConnectionsReached and the count goes back to 5. A
                // known session is not incremented, so it fails here only when the count already
                // exceeds the maximum.
                if (ClientsConnectedCount > m_MaxClientConnection)
                {
                    LogHandler.Write(0, LOGID, " \tLogin\tConnection refused: maximum number of clients reached", "Superviseur", SeverityLevel.Warning);

                    args.IdentityValidationError = new StatusCode(StatusCodes.BadMaxConnectionsReached);
                    if (client == null)
                    {
                        ClientsConnectedCount -= 1;
                    }
                    // Returns before ChangeClientContext, since this refusal leaves the count as
                    // it was.
                    return;
                }
                else
                {
                    // Anonymous tokens pass only when AnonymousActivated is true; otherwise they
                    // fall through to the final 'not allowed' branch.
                    if (args.NewIdentity is AnonymousIdentityToken && AnonymousActivated)
                    {
                        LogHandler.Write(0, LOGID, String.Format("Anonymous\tLogin\tSuccess\t[name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId), "Superviseur", SeverityLevel.Warning);

                        if (client == null)
                        {
                            OpcClient oldClient = null;
                            lock (m_KnownClientLock)
                            {
                                // A remaining entry with the same session name and certificate
                                // means an earlier session of that client never closed; it is only
                                // logged and left in the list, and a new entry is added anyway.
                                oldClient = m_KnownClientList.Where(cl => cl.Name == "Anonymous" && cl.UserIdentityToken == EnumOpcIdentityToken.Anonymous && cl.SessionName == sSessionName && cl.CertificateSerialNumber == sCertSerNum).FirstOrDefault();
                            }
                            if (oldClient != null)
                            {
                                LogHandler.Write(0, LOGID, String.Format("Anonymous\tLogin\tClient has not logged out [name={0} cert={1}]", sSessionName, sCertSerNum), "Superviseur", SeverityLevel.Debug);
                            }

                            // Each anonymous entry takes this instance's Redundancy setting and
                            // the session id that SessionClosing will later search for.
                            OpcClient cl = new OpcClient() { Name = "Anonymous", UserIdentityToken = EnumOpcIdentityToken.Anonymous, Redundancy = Redundancy, SessionName = sSessionName, CertificateSerialNumber = sCertSerNum, SessionId = sSessionId, IsConnected = true, SessionOpened = true };
                            lock (m_KnownClientLock)
                            {
                                m_KnownClientList.Add(cl);
                            }
                        }
                    }
                    else
                    {
                        UserNameIdentityToken userNameToken = args.NewIdentity as UserNameIdentityToken;
                        // User-name tokens are accepted only when UserNameActivated is true; a
                        // user-name token with it false ends in the 'not allowed' branch.
                        if (userNameToken != null && UserNameActivated)
                        {
                            if (String.IsNullOrEmpty(userNameToken.UserName))
                            {
                                LogHandler.Write(0, LOGID, String.Format("UserName\tLogin\tError\tEmpty user name field [name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId), "Superviseur", SeverityLevel.Warning);

                                args.IdentityValidationError = new StatusCode(StatusCodes.BadIdentityTokenInvalid);
                                if (client == null)
                                {
                                    ClientsConnectedCount -= 1;
                                }
                            }
                            else
                            {
                                // The first authorized client whose UserName equals the token's
                                // user name, compared case-sensitively, is taken; later duplicates
                                // are ignored.
                                OpcClient cClient = m_AuthorizedClients.Where(c => c.UserName == userNameToken.UserName).FirstOrDefault();

                                if (cClient != null)
                                {
                                    // The decrypted password from the token is compared with the
                                    // configured Password by plain string equality.
                                    if (userNameToken.DecryptedPassword != cClient.Password)
                                    {
                                        LogHandler.Write(0, LOGID, String.Format("{3}\tLogin\tError\tWrong password [name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId, cClient.Name), "Superviseur", SeverityLevel.Warning);

                                        args.IdentityValidationError = new StatusCode(StatusCodes.BadUserAccessDenied);
                                        if (client == null)
                                        {
                                            ClientsConnectedCount -= 1;
                                        }
                                    }
                                    else
                                    {
                                        LogHandler.Write(0, LOGID, String.Format("{3}\tLogin\tSuccess\t[name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId, cClient.Name), "Superviseur", SeverityLevel.Warning);

                                        if (client == null)
                                        {
                                            OpcClient oldClient = null;
                                            lock (m_KnownClientLock)
                                            {
                                                oldClient = m_KnownClientList.Where(cl => cl.Name == cClient.Name && cl.UserIdentityToken == EnumOpcIdentityToken.UserName && cl.SessionName == sSessionName && cl.CertificateSerialNumber == sCertSerNum).FirstOrDefault();
                                            }
                                            if (oldClient != null)
                                            {
                                                LogHandler.Write(0, LOGID, String.Format("{2}\tLogin\tClient has not logged out [name={0} cert={1}]", sSessionName, sCertSerNum, cClient.Name), "Superviseur", SeverityLevel.Debug);
                                            }

                                            // The new entry copies name, user name and Redundancy
                                            // from the authorized client, so
                                            // GetClientNameFromSessionId and the logout log report
                                            // the configured name.
                                            OpcClient cl = new OpcClient() { Name = cClient.Name, UserIdentityToken = EnumOpcIdentityToken.UserName, UserName = cClient.UserName, Redundancy = cClient.Redundancy, SessionName = sSessionName, CertificateSerialNumber = sCertSerNum, SessionId = sSessionId, IsConnected = true, SessionOpened = true };
                                            lock (m_KnownClientLock)
                                            {
                                                m_KnownClientList.Add(cl);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // An unknown user name gets the same BadUserAccessDenied
                                    // status as a wrong password; only the log line tells them
                                    // apart.
                                    LogHandler.Write(0, LOGID, String.Format("{3}\tLogin\tError\tUnknown user name [name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId, userNameToken.UserName), "Superviseur", SeverityLevel.Warning);

                                    args.IdentityValidationError = new StatusCode(StatusCodes.BadUserAccessDenied);
                                    if (client == null)
                                    {
                                        ClientsConnectedCount -= 1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            X509IdentityToken x509UserIdentityToken = args.NewIdentity as X509IdentityToken;
                            // Certificate identity tokens are refused in every case;
                            // CertificateActivated is not consulted here.
                            if (x509UserIdentityToken != null)
                            {
                                LogHandler.Write(0, LOGID, String.Format("Certificate\tLogin\tError\tNot allowed [name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId), "Superviseur", SeverityLevel.Warning);

                                args.IdentityValidationError = new StatusCode(StatusCodes.BadUserAccessDenied);
                                if (client == null)
                                {
                                    ClientsConnectedCount -= 1;
                                }
                            }
                            else
                            {
                                // Any other token type lands here, including an anonymous or
                                // user-name token whose switch is off.
                                LogHandler.Write(0, LOGID, String.Format(" \tLogin\tError\tIdentity token type not allowed [name={0} cert={1} id={2}]", sSessionName, sCertSerNum, sSessionId), "Superviseur", SeverityLevel.Warning);

                                args.IdentityValidationError = new StatusCode(StatusCodes.BadUserAccessDenied);
                                if (client == null)
                                {
                                    ClientsConnectedCount -= 1;
                                }
                            }
                        }
                    }
                }

                // Runs after both accepted and rejected identities that got past the limit check,
                // so the refusal flag follows the current count.
                ChangeClientContext();
            }
        }

        /// <summary>
        /// Tears down in reverse of NodeCreation: node manager shutdown, handlers detached, then
        /// subscription and session managers shut down and disposed. Detaching with new delegate
        /// instances works because C# delegates compare equal by target and method.
        /// </summary>
        protected override void OnServerStopping()
        {
            // When the server never started, nm is null and only Started is reset.
            if (nm != null)
            {
                nm.Shutdown();
                if (nm is GaldabexUANodeManager)
                {
                    (nm as GaldabexUANodeManager).ConnexionAsked -= new EventHandler<ConnexionAskedEventArgs>(GaldabexServerManager_ConnexionAsked);
                    (nm as GaldabexUANodeManager).ExploitationParametersAsked -= new EventHandler<ConnexionAskedEventArgs>(GaldabexServerManager_ExploitationParametersAsked);
                    (nm as GaldabexUANodeManager).ConfigurationReadAsked -= new EventHandler<ConnexionAskedEventArgs>(GaldabexServerManager_ConfigurationReadAsked);
                    (nm as GaldabexUANodeManager).OrderAsked -= new EventHandler<WriteValueEventArgs>(GaldabexServerManager_OrderAsked);
                    (nm as GaldabexUANodeManager).HistoricalItemSubscriptionChanged -= GaldabexServerManager_HistoricalItemSubscriptionChanged;
                }
                SessionManager.SessionActivated -= new SessionEventHandler(SessionManager_SessionActivated);
                SessionManager.SessionCreated -= new SessionEventHandler(SessionManager_SessionCreated);
                SessionManager.ImpersonateUser -= new ImpersonateEventHandler(SessionManager_ImpersonateUser);
                SessionManager.SessionClosing -= new SessionEventHandler(SessionManager_SessionClosing);

                SubscriptionManager.Shutdown();
                SubscriptionManager.Dispose();

                SessionManager.Shutdown();
                SessionManager.Dispose();
            }

            Started = false;
        }

        #endregion

        #region Equipment Management

        /// <summary>
        /// Add a new equipment structure in the opc server adress space, return the list of variable crated
        /// </summary>
        /// <param name="p_Equipment">the equipment to add</param>
        /// <returns>the list of variable created</returns>
        public List<ValueDataSource> AddEquipment(OpcEquipment p_Equipment)
        {
            // Each equipment method delegates to the node manager when it is a
            // GaldabexUANodeManager; before start, nm is null, so this returns null.
            if (nm is GaldabexUANodeManager)
            {
                return (nm as GaldabexUANodeManager).AddEquipment(p_Equipment);
            }

            return null;
        }

        /// <summary>
        /// Remove the specified equipment
        /// </summary>
        /// <param name="p_Equipment">the equipment to delete</param>
        public void DeleteEquipment(OpcEquipment p_Equipment)
        {
            // Does nothing before the node manager exists.
            if (nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).DeleteEquipment(p_Equipment);
            }
        }

        /// <summary>
        /// Stop the session manager (refuse new connections)
        /// </summary>
        public void StopSessionManager()
        {
            LogHandler.Write(0, LOGID, String.Format("StopSessionManager ClientsConnectedCount={0}", ClientsConnectedCount), "DebugFile", SeverityLevel.Debug);
            // Setting the count to exactly the offset discards the current client count, so a
            // later StartSessionManager resumes from 0. Example: maximum 5 with 3 clients gives
            // 105, then 0 after restart.
            ClientsConnectedCount = m_MaxClientConnection + 100;
            // The subscription manager is not touched here, while StartSessionManager calls its
            // Startup.
            SessionManager.Shutdown();
        }

        /// <summary>
        /// Start the session manager (allow new connections)
        /// </summary>
        public void StartSessionManager()
        {
            // Removes the offset only if it is applied, so calling this twice does not subtract it
            // twice.
            if (ClientsConnectedCount >= m_MaxClientConnection + 100)
            {
                ClientsConnectedCount -= (m_MaxClientConnection + 100);
                LogHandler.Write(0, LOGID, String.Format("StartSessionManager ClientsConnectedCount={0}", ClientsConnectedCount), "DebugFile", SeverityLevel.Debug);
                if (ClientsConnectedCount < 0)
                {
                    ClientsConnectedCount = 0;
                }
            }

            // Recomputes the refusal flag for the restored count and publishes it before
            // subscriptions start.
            ChangeClientContext();

            SubscriptionManager.Startup();
        }

        /// <summary>
        /// Update an equipment structure in the opc server adress space, return the list of variable updated
        /// </summary>
        /// <param name="p_Equipment">the equipment to update</param>
        /// <returns>the list of variable created</returns>
        public List<ValueDataSource> UpdateEquipment(OpcEquipment p_Equipment)
        {
            // Returns null when the node manager is absent or of another type; callers get no
            // variable list in that case.
            if (nm is GaldabexUANodeManager)
            {
                return (nm as GaldabexUANodeManager).UpdateEquipment(p_Equipment);
            }

            return null;
        }

        #endregion

        #region Public Methods / Events

        /// <summary>
        /// These four are raised when the node manager raises its event of the same name, through
        /// the forwarding handlers in the connection section.
        /// </summary>
        public event EventHandler<ConnexionAskedEventArgs> ConnexionAsked;

        public event EventHandler<WriteValueEventArgs> OrderAsked;

        public event EventHandler<ConnexionAskedEventArgs> ExploitationParametersAsked;

        public event EventHandler<ConnexionAskedEventArgs> ConfigurationReadAsked;

        /// <summary>
        /// Raised by ChangeClientContext after each recomputation of the refusal flag, even when
        /// the value is the same as before.
        /// </summary>
        public event EventHandler<ClientContextEventArgs> ClientContextChanged;
        /// <summary>
        /// Transmit a new value of a channel to the server
        /// </summary>
        /// <param name="p_EquipmentName">The name of the equipment</param>
        /// <param name="p_Adress">The TCPIP address of the equipment</param>
        /// <param name="p_IdChannel">the channel number</param>
        /// <param name="p_NewValue">the new value</param>
        /// <param name="p_TimeStamp">the time of the value</param>
        public void NotifyCurrentState(String p_EquipmentName, String p_Adress, String p_SN, int p_IdChannel, object p_NewValue, DateTime p_TimeStamp, bool p_PLLocked = false, bool p_ForceBad = false)
        {
            // Pushes are silently dropped until the node manager exists.
            if (nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).PushChannelValue(p_EquipmentName, p_Adress, p_SN, p_IdChannel, p_NewValue, p_TimeStamp, p_PLLocked, p_ForceBad);
            }
        }

        /// <summary>
        /// Transmit time period value for a channel
        /// </summary>
        /// <param name="p_EquipmentName">The name of the equipment</param>
        /// <param name="p_Adress">The TCPIP address of the equipment</param>
        /// <param name="p_IdChannel">the channel Id</param>
        /// <param name="p_NewValue">the new value</param>
        /// <param name="p_TimeStamp">the timestamp of the periode value</param>
        public void NotifyTimePeriod(String p_EquipmentName, String p_Adress, String p_SN, int p_IdChannel, String p_NewValue, DateTime p_TimeStamp, bool p_ForceBad = false)
        {
            if (nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).PushTimePeriod(p_EquipmentName, p_Adress, p_SN, p_IdChannel, p_NewValue, p_TimeStamp, p_ForceBad);
            }
        }

        /// <summary>
        /// Transmit universal period value for a channel
        /// </summary>
        /// <param name="p_EquipmentName">The name of the equipment</param>
        /// <param name="p_Adress">The TCPIP address of the equipment</param>
        /// <param name="p_IdChannel">the channel Id</param>
        /// <param name="p_NewValue">the new value</param>
        /// <param name="p_TimeStamp">the timestamp of the periode value</param>
        public void NotifyUniversalPeriod(String p_EquipmentName, String p_Adress, String p_SN, int p_IdChannel, String p_NewValue, DateTime p_TimeStamp, bool p_ForceBad = false)
        {
            if (nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).PushUniversalPeriod(p_EquipmentName, p_Adress, p_SN, p_IdChannel, p_NewValue, p_TimeStamp, p_ForceBad);
            }
        }

        /// <summary>
        /// Notify an new historical value for a channel to all the client
        /// </summary>
        /// <param name="p_HistoValueList">list of histo</param>
        public void NotifyHistoricalData(List<HistoricalValue> p_HistoValueList)
        {
            // Hands over the refusal flag cached by the last ChangeClientContext call together
            // with the values.
            if (nm != null && nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).PushHistoricalData(p_HistoValueList, m_HistoricRefusal);
            }
        }

        /// <summary>
        /// Transmit a new value of a state to the server
        /// </summary>
        /// <param name="p_EquipmentName">The name of the equipment</param>
        /// <param name="p_Adress">The TCPIP address of the equipment</param>
        /// <param name="p_Property">the state property</param>
        /// <param name="p_NewValue">the new value of the state</param>
        /// <param name="p_TimeStamp">the timestamp of the value</param>
        public void NotifyEquipmentState(String p_EquipmentName, String p_Adress, EnumEquipmentProperty p_Property, object p_NewValue, DateTime p_TimeStamp, String p_SN)
        {
            // The enum member name is mapped by EquipmentPropertyNodes.NodeName to the node name
            // passed to the node manager.
            if (nm is GaldabexUANodeManager)
            {
                (nm as GaldabexUANodeManager).PushPropertyValue(p_EquipmentName, p_Adress, EquipmentPropertyNodes.NodeName(p_Property.ToString()), p_NewValue, p_TimeStamp, p_SN);
            }
        }

        /// <summary>
        /// Return client name from session id
        /// </summary>
        /// <param name="sSessionId">session id</param>
        /// <returns></returns>
        public String GetClientNameFromSessionId(String sSessionId)
        {
            OpcClient client = null;
            // Searches the same known-client list used at login, under its lock.
            lock (m_KnownClientLock)
            {
                client = m_KnownClientList.Where(cl => cl.SessionId == sSessionId).FirstOrDefault();
            }
            // Sessions that never logged in successfully, or have already closed, give an empty
            // string.
            if (client == null)
            {
                return String.Empty;
            }
            else
            {
                return client.Name;
            }
        }

        #endregion
    }
}
