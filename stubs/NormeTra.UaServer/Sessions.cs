// Stand-in for the OPC UA SDK server sessions: Session, SessionManager (ImpersonateUser on activation, SessionClosing on
// close), SubscriptionManager (monitored items of the sessions) and RequestContext. Written from 014's calls.
using System;
using System.Collections.Generic;
using System.Threading;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public enum SessionEventReason { Created, Activated, Closing }

    public delegate void SessionEventHandler(Session session, SessionEventReason reason);

    public delegate void ImpersonateEventHandler(Session session, ImpersonateEventArgs args);

    // the identity a client presents; a handler refuses it by setting a bad IdentityValidationError.
    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity) { NewIdentity = newIdentity; IdentityValidationError = StatusCodes.Good; }
        public UserIdentityToken NewIdentity { get; private set; }
        public StatusCode IdentityValidationError { get; set; }
    }

    public class Session
    {
        internal Session(NodeId id, NodeId authenticationToken, string sessionName, ICertificate clientCertificate, SecureChannelContext channel)
        {
            Id = id;
            AuthenticationToken = authenticationToken;
            SessionName = sessionName;
            ClientCertificate = clientCertificate;
            Channel = channel;
        }

        public NodeId Id { get; private set; }
        public string SessionName { get; private set; }
        public ICertificate ClientCertificate { get; private set; }
        public UserIdentity Identity { get; internal set; }
        public UserIdentity EffectiveIdentity { get; internal set; }
        internal bool Activated { get; set; }

        internal NodeId AuthenticationToken { get; private set; }
        internal SecureChannelContext Channel { get; private set; }
    }

    public class RequestContext
    {
        public RequestContext(Session session, uint clientHandle) { Session = session; ClientHandle = clientHandle; }
        public Session Session { get; private set; }
        public uint ClientHandle { get; private set; }
    }

    public class SessionLimits
    {
        public uint MaxSessionCount { get; set; } = 100;
        /// <summary>
        /// No timeout is applied in this stub, so a session stays open until it is closed. An OPC
        /// UA server closes a session whose timeout elapses without requests.
        /// </summary>
        public uint MaxSessionTimeout { get; set; } = 3600000;
    }

    public class SessionManager : IDisposable
    {
        public SessionManager(ServerManager server) { m_server = server; }

        public SessionLimits SessionLimits { get; private set; } = new SessionLimits();

        public event SessionEventHandler SessionCreated;
        public event SessionEventHandler SessionActivated;
        public event SessionEventHandler SessionClosing;
        public event ImpersonateEventHandler ImpersonateUser;

        public IList<Session> GetSessions(RequestContext context)
        {
            lock (m_sessions) { return new List<Session>(m_sessions.Values); }
        }

        internal Session CreateSession(SecureChannelContext channel, string sessionName)
        {
            Session session;
            lock (m_sessions)
            {
                if (m_sessions.Count >= SessionLimits.MaxSessionCount) throw new StatusException(StatusCodes.BadTooManySessions, "Too many sessions.");
                uint id = (uint)Interlocked.Increment(ref m_lastSessionId);
                // The client certificate is always null here, whereas in OPC UA the client sends
                // its certificate with CreateSession.
                session = new Session(new NodeId(id, 1), new NodeId(Guid.NewGuid().ToString(), 1), sessionName, null, channel);
                m_sessions[session.AuthenticationToken] = session;
            }
            Raise(SessionCreated, session, SessionEventReason.Created);
            return session;
        }

        // the ImpersonateUser handlers decide whether the identity is accepted.
        internal void ActivateSession(Session session, UserIdentityToken token)
        {
            ImpersonateEventArgs args = new ImpersonateEventArgs(token ?? new AnonymousIdentityToken());
            ImpersonateEventHandler handler = ImpersonateUser;
            if (handler != null) handler(session, args);
            if (StatusCode.IsBad(args.IdentityValidationError)) throw new StatusException(args.IdentityValidationError);
            session.Identity = session.EffectiveIdentity = new UserIdentity(args.NewIdentity);
            session.Activated = true;
            Raise(SessionActivated, session, SessionEventReason.Activated);
        }

        internal Session FindSession(NodeId authenticationToken)
        {
            Session session = null;
            lock (m_sessions) { if (authenticationToken != null) m_sessions.TryGetValue(authenticationToken, out session); }
            return session;
        }

        internal void CloseSession(Session session)
        {
            lock (m_sessions) { if (!m_sessions.Remove(session.AuthenticationToken)) return; }
            Raise(SessionClosing, session, SessionEventReason.Closing);
            // Monitored items always go with the session here, whereas an OPC UA CloseSession
            // deletes subscriptions only when the client asks for it.
            m_server.SubscriptionManager.DeleteItems(session);
        }

        // open sessions go on: 014 refuses new logins itself while it rebuilds an equipment.
        public void Shutdown() { }

        // closes every open session (the server stops).
        public void Dispose()
        {
            foreach (Session session in GetSessions(null)) CloseSession(session);
        }

        private static void Raise(SessionEventHandler handler, Session session, SessionEventReason reason)
        {
            if (handler != null) handler(session, reason);
        }

        private ServerManager m_server;
        private Dictionary<NodeId, Session> m_sessions = new Dictionary<NodeId, Session>();
        private int m_lastSessionId;
    }

    // the monitored items of the sessions; each one is started and stopped through its node manager.
    public class SubscriptionManager : IDisposable
    {
        public SubscriptionManager(ServerManager server) { m_server = server; }

        public void Startup() { m_started = true; }

        public void Shutdown()
        {
            m_started = false;
            List<Session> sessions;
            lock (m_items) { sessions = new List<Session>(m_items.Keys); }
            foreach (Session session in sessions) DeleteItems(session);
        }

        public void Dispose() { }

        internal uint CreateItem(RequestContext context, MonitoredItemCreateRequest request)
        {
            if (!m_started) throw new StatusException(StatusCodes.BadServerHalted, "Subscriptions are not available.");
            BaseNodeManager owner;
            NodeAttributeHandle nodeHandle = m_server.GetNodeHandle(request.ItemToMonitor.NodeId, request.ItemToMonitor.AttributeId, out owner);
            uint id = (uint)Interlocked.Increment(ref m_lastItemId);
            MonitoredItemHandle itemHandle = new MonitoredItemHandle(id, request.ItemToMonitor.NodeId, nodeHandle, owner);
            SecureChannelContext channel = context.Session.Channel;
            DataChangeEventHandler callback = delegate (RequestContext ctx, MonitoredItemHandle handle, DataValue value, bool doNotBlock)
            {
                if (channel != null && channel.Channel != null) channel.Channel.SendDataChange(handle.MonitoredItemId, value);
            };
            lock (m_items)
            {
                List<MonitoredItemHandle> items;
                if (!m_items.TryGetValue(context.Session, out items)) m_items[context.Session] = items = new List<MonitoredItemHandle>();
                items.Add(itemHandle);
            }
            DataMonitoringResult result = owner.CallStartDataMonitoring(context, itemHandle, request, callback);
            if (result == null || StatusCode.IsBad(result.StatusCode))
            {
                lock (m_items) { m_items[context.Session].Remove(itemHandle); }
                throw new StatusException((result != null) ? result.StatusCode : new StatusCode(StatusCodes.BadMonitoredItemIdInvalid));
            }
            return id;
        }

        internal void DeleteItem(RequestContext context, uint monitoredItemId)
        {
            MonitoredItemHandle itemHandle = null;
            lock (m_items)
            {
                List<MonitoredItemHandle> items;
                if (m_items.TryGetValue(context.Session, out items)) itemHandle = items.Find(i => i.MonitoredItemId == monitoredItemId);
                if (itemHandle != null) items.Remove(itemHandle);
            }
            if (itemHandle == null) throw new StatusException(StatusCodes.BadMonitoredItemIdInvalid, "Unknown monitored item {0}.", monitoredItemId);
            itemHandle.Owner.CallStopDataMonitoring(context, itemHandle);
        }

        internal void DeleteItems(Session session)
        {
            List<MonitoredItemHandle> items;
            lock (m_items)
            {
                if (!m_items.TryGetValue(session, out items)) return;
                m_items.Remove(session);
            }
            RequestContext context = new RequestContext(session, 0);
            foreach (MonitoredItemHandle item in items)
            {
                try { item.Owner.CallStopDataMonitoring(context, item); } catch (Exception) { }
            }
        }

        private ServerManager m_server;
        private bool m_started;
        private int m_lastItemId;
        private Dictionary<Session, List<MonitoredItemHandle>> m_items = new Dictionary<Session, List<MonitoredItemHandle>>();
    }
}
