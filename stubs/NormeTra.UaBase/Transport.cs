// Stand-in for the OPC UA SDK transport layer that 032's ServerBase drives: endpoints, incoming requests, the request thread
// pool, transport listeners and the endpoint configuration. The UA TCP listener is a plain loopback text transport (one line
// per request, see LoopbackChannel); SOAP/WCF hosts and the http.sys HTTPS listener are not available here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace NormeTra.UaBase
{
    public interface IServerBase
    {
        void ScheduleIncomingRequest(IEndpointIncomingRequest request);
    }

    public interface IEndpointIncomingRequest
    {
        object Request { get; }
        SecureChannelContext SecureChannelContext { get; }
        void CallSynchronously();
        void OperationCompleted(object response, StatusCode error);
    }

    // pushes notifications back to the client of a channel.
    public interface ITransportChannel
    {
        /// <summary>
        /// OPC UA delivers data changes only in Publish responses the client requests within a
        /// subscription. This stub pushes each change straight to the channel, with no
        /// subscription, publishing interval or acknowledgement.
        /// </summary>
        void SendDataChange(uint monitoredItemId, DataValue value);
    }

    // the secure channel a request came in on.
    public class SecureChannelContext
    {
        public SecureChannelContext(string secureChannelId, EndpointDescription endpointDescription, ITransportChannel channel)
        {
            SecureChannelId = secureChannelId;
            EndpointDescription = endpointDescription;
            Channel = channel;
        }

        public string SecureChannelId { get; private set; }
        public EndpointDescription EndpointDescription { get; private set; }
        public ITransportChannel Channel { get; private set; }

        [ThreadStatic]
        private static SecureChannelContext s_current;

        public static SecureChannelContext Current { get { return s_current; } set { s_current = value; } }
    }

    public abstract class EndpointBase
    {
        protected EndpointBase(ServerBase server) { Server = server; }

        public ServerBase Server { get; private set; }

        // executes one request and returns its response.
        public abstract object Invoke(SecureChannelContext context, object request);
    }

    public interface ISessionEndpoint { }

    // dispatches the session services to the server (ISessionServer).
    public class SessionEndpoint : EndpointBase, ISessionEndpoint
    {
        public SessionEndpoint(ServerBase server) : base(server) { }

        /// <summary>
        /// Only these eight services are dispatched. Any other OPC UA service (Call,
        /// CreateSubscription, Publish, TranslateBrowsePathsToNodeIds and so on) fails here with
        /// BadServiceUnsupported.
        /// </summary>
        public override object Invoke(SecureChannelContext context, object request)
        {
            ISessionServer server = Server as ISessionServer;
            if (server == null) throw new StatusException(StatusCodes.BadServiceUnsupported, "The server does not implement the session services.");
            if (request is CreateSessionRequest) return server.CreateSession(context, (CreateSessionRequest)request);
            if (request is ActivateSessionRequest) return server.ActivateSession(context, (ActivateSessionRequest)request);
            if (request is CloseSessionRequest) return server.CloseSession(context, (CloseSessionRequest)request);
            if (request is BrowseRequest) return server.Browse(context, (BrowseRequest)request);
            if (request is ReadRequest) return server.Read(context, (ReadRequest)request);
            if (request is WriteRequest) return server.Write(context, (WriteRequest)request);
            if (request is CreateMonitoredItemsRequest) return server.CreateMonitoredItems(context, (CreateMonitoredItemsRequest)request);
            if (request is DeleteMonitoredItemsRequest) return server.DeleteMonitoredItems(context, (DeleteMonitoredItemsRequest)request);
            throw new StatusException(StatusCodes.BadServiceUnsupported, "Unknown request: {0}", request);
        }
    }

    // a request waiting in the server's queue; the caller waits for OperationCompleted.
    public class EndpointIncomingRequest : IEndpointIncomingRequest
    {
        public EndpointIncomingRequest(EndpointBase endpoint, SecureChannelContext context, object request)
        {
            m_endpoint = endpoint;
            SecureChannelContext = context;
            Request = request;
        }

        public object Request { get; private set; }
        public SecureChannelContext SecureChannelContext { get; private set; }
        public object Response { get; private set; }
        public StatusCode Error { get; private set; }

        public void CallSynchronously()
        {
            object response = null;
            StatusCode error = StatusCodes.Good;
            try
            {
                response = m_endpoint.Invoke(SecureChannelContext, Request);
            }
            catch (Exception e)
            {
                error = new StatusCode(e);
            }
            OperationCompleted(response, error);
        }

        public void OperationCompleted(object response, StatusCode error)
        {
            Response = response;
            Error = error;
            m_done.Set();
        }

        public bool Wait(int timeout) { return m_done.WaitOne(timeout); }

        private EndpointBase m_endpoint;
        private ManualResetEvent m_done = new ManualResetEvent(false);
    }

    public delegate void ThreadPoolEventHandler(object request, StatusCode error);

    // runs queued requests on pool threads; beyond maxRequests waiting, a request is completed with BadOutOfMemory.
    public class ApplicationThreadPool : IDisposable
    {
        public ApplicationThreadPool(int minThreads, int maxRequests)
        {
            m_maxRequests = maxRequests;
            int workers, ports;
            System.Threading.ThreadPool.GetMinThreads(out workers, out ports);
            System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, minThreads), ports);
        }

        public string PoolName { get; set; }

        public void Queue(object request, ThreadPoolEventHandler callback)
        {
            if (m_disposed || Interlocked.Increment(ref m_queued) > m_maxRequests)
            {
                if (!m_disposed) Interlocked.Decrement(ref m_queued);
                callback(request, StatusCodes.BadOutOfMemory);
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Interlocked.Decrement(ref m_queued);
                callback(request, StatusCodes.Good);
            });
        }

        public void Dispose() { m_disposed = true; }

        private int m_maxRequests;
        private int m_queued;
        private volatile bool m_disposed;
    }

    // transport settings of the endpoints (UaBase side; the file's settings are NormeTra.UaSchema.EndpointConfiguration).
    public class EndpointConfiguration : ICloneable
    {
        public int MaxChannelCount { get; set; }
        public int OperationTimeout { get; set; }

        public void SetDefaults()
        {
            MaxChannelCount = 1000;
            OperationTimeout = 120000;
        }

        public void Update(NormeTra.UaSchema.TransportSettings settings)
        {
            if (settings.MaxChannelCount > 0) MaxChannelCount = settings.MaxChannelCount;
            if (settings.OperationTimeout > 0) OperationTimeout = settings.OperationTimeout;
        }

        public object Clone() { return MemberwiseClone(); }
    }

    public class EncodeableFactory
    {
        public static readonly EncodeableFactory GlobalFactory = new EncodeableFactory();
    }

    public class MessageContext
    {
        public MessageContext(EndpointConfiguration configuration)
        {
            Configuration = configuration;
            NamespaceUris = new StringCollection { "http://opcfoundation.org/UA/" };
            ServerUris = new StringCollection();
        }

        public EndpointConfiguration Configuration { get; private set; }
        public EncodeableFactory Factory { get; set; }
        public StringCollection NamespaceUris { get; private set; }
        public StringCollection ServerUris { get; private set; }
    }

    public class TransportListenerSettings
    {
        public EndpointDescriptionCollection Descriptions { get; set; }
        public EndpointConfiguration Configuration { get; set; }
        public CertificateValidator CertificateValidator { get; set; }
        public StringCollection NamespaceUris { get; set; }
        public EncodeableFactory Factory { get; set; }
        public X509Certificate2 ServerCertificate { get; set; }
        public X509Certificate2[] ServerCertificateChain { get; set; }
    }

    public interface ITransportListener : IDisposable
    {
        void Open(Uri baseAddress, TransportListenerSettings settings, EndpointBase endpoint);
        void Close();
    }

    // the opc.tcp listener: a plain text transport on 127.0.0.1 and the endpoint's port.
    public class UaTcpChannelListener : ITransportListener
    {
        // requests go through the server's own queue (ServerBase.ScheduleIncomingRequest), not through this pool.
        public UaTcpChannelListener(ApplicationThreadPool threadPool) { }

        public void Open(Uri baseAddress, TransportListenerSettings settings, EndpointBase endpoint)
        {
            m_settings = settings;
            m_endpoint = endpoint;
            m_listener = new TcpListener(IPAddress.Loopback, (baseAddress.Port > 0) ? baseAddress.Port : DefaultPorts.UaTcp);
            m_listener.Start();
            new Thread(AcceptClients) { IsBackground = true, Name = "UaTcpChannelListener " + baseAddress }.Start();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    int count = 0;
                    lock (m_channels) { m_channels.RemoveAll(c => c.IsClosed); count = m_channels.Count; }
                    if (m_settings.Configuration != null && m_settings.Configuration.MaxChannelCount > 0 && count >= m_settings.Configuration.MaxChannelCount)
                    {
                        client.Close();
                        continue;
                    }
                    // Every channel gets the first endpoint description, whatever mode or policy
                    // the others name. No OpenSecureChannel handshake takes place, so messages are
                    // never signed or encrypted, unlike an opc.tcp secure channel.
                    LoopbackChannel channel = new LoopbackChannel(client, m_endpoint, m_settings.Descriptions[0], Interlocked.Increment(ref m_channelCount).ToString(CultureInfo.InvariantCulture));
                    lock (m_channels) { m_channels.Add(channel); }
                    channel.Start();
                }
            }
            catch (SocketException)
            {
                // listener closed.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Close()
        {
            if (m_listener != null) m_listener.Stop();
            List<LoopbackChannel> channels;
            lock (m_channels) { channels = new List<LoopbackChannel>(m_channels); m_channels.Clear(); }
            foreach (LoopbackChannel channel in channels) channel.Close();
        }

        public void Dispose() { Close(); }

        private TransportListenerSettings m_settings;
        private EndpointBase m_endpoint;
        private TcpListener m_listener;
        private int m_channelCount;
        private List<LoopbackChannel> m_channels = new List<LoopbackChannel>();
    }

    // one client connection of the loopback transport. Each line is one request, answered by one line:
    //   LOGIN ANONYMOUS | LOGIN USER <user> <password> | LOGIN X509     -> OK <sessionId>
    //   BROWSE <nodeId>                   -> OK <nodeId>=<browseName> ...
    //   READ <nodeId> [<indexRange>]      -> OK <status> <sourceTimestamp> <value>
    //   WRITE <nodeId> <value>            -> OK
    //   SUBSCRIBE <nodeId>                -> OK <monitoredItemId>, then DATA <monitoredItemId> <status> <sourceTimestamp> <value>
    //   UNSUBSCRIBE <monitoredItemId>     -> OK
    //   CLOSE                             -> OK (and the connection closes)
    // Any failure answers ERR <status> <text>. Node ids are written "i=85" or "ns=2;s=Name".
    internal class LoopbackChannel : ITransportChannel
    {
        public LoopbackChannel(TcpClient client, EndpointBase endpoint, EndpointDescription description, string channelId)
        {
            m_client = client;
            m_endpoint = endpoint;
            m_context = new SecureChannelContext(channelId, description, this);
            NetworkStream stream = client.GetStream();
            m_reader = new StreamReader(stream, TypeUtils.UTF8);
            m_writer = new StreamWriter(stream, TypeUtils.UTF8) { AutoFlush = true, NewLine = "\n" };
        }

        public bool IsClosed { get; private set; }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "LoopbackChannel " + m_context.SecureChannelId }.Start();
        }

        private void Run()
        {
            try
            {
                string line;
                while (!IsClosed && (line = m_reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    string reply;
                    lock (m_writer) { m_held = new List<string>(); }
                    try
                    {
                        reply = Process(line);
                    }
                    catch (StatusException e)
                    {
                        reply = "ERR " + StatusCodes.GetBrowseName(e.StatusCode.Code) + " " + e.Message;
                    }
                    catch (ApplicationLicenseException e)
                    {
                        reply = "ERR " + StatusCodes.GetBrowseName(StatusCodes.BadLicenseExpired) + " " + e.Message;
                    }
                    catch (Exception e)
                    {
                        reply = "ERR " + StatusCodes.GetBrowseName(StatusCodes.BadUnexpectedError) + " " + e.Message;
                    }
                    // change lines raised while the request ran (e.g. a subscription's first value) follow its reply.
                    lock (m_writer)
                    {
                        List<string> held = m_held;
                        m_held = null;
                        Send(reply.Replace('\n', ' ').Replace('\r', ' '));
                        foreach (string notification in held) Send(notification);
                    }
                    if (line.Equals("CLOSE", StringComparison.OrdinalIgnoreCase)) break;
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                // a client that goes away without CLOSE still closes its session.
                if (m_authenticationToken != null)
                {
                    // In OPC UA a session outlives a lost channel until its timeout and can be
                    // reactivated on a new channel. Here a dropped connection ends the session at
                    // once.
                    try { Call(new CloseSessionRequest()); } catch (Exception) { }
                }
                Close();
            }
        }

        private string Process(string line)
        {
            string[] parts = line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = parts[0].ToUpperInvariant();

            if (command == "LOGIN")
            {
                UserIdentityToken token;
                string kind = (parts.Length > 1) ? parts[1].ToUpperInvariant() : "ANONYMOUS";
                if (kind == "USER")
                {
                    string[] credentials = (parts.Length > 2) ? parts[2].Split(new char[] { ' ' }, 2) : new string[0];
                    token = new UserNameIdentityToken { UserName = (credentials.Length > 0) ? credentials[0] : String.Empty, DecryptedPassword = (credentials.Length > 1) ? credentials[1] : String.Empty };
                }
                else if (kind == "X509") token = new X509IdentityToken();
                else token = new AnonymousIdentityToken();

                // a new login on the connection replaces its session.
                if (m_authenticationToken != null) { Call(new CloseSessionRequest()); m_authenticationToken = null; }
                CreateSessionResponse created = (CreateSessionResponse)Call(new CreateSessionRequest { SessionName = "Session" + m_context.SecureChannelId });
                m_authenticationToken = created.AuthenticationToken;
                try
                {
                    Call(new ActivateSessionRequest { UserIdentityToken = token });
                }
                catch (Exception)
                {
                    Call(new CloseSessionRequest());
                    m_authenticationToken = null;
                    throw;
                }
                return "OK " + created.SessionId;
            }

            if (command == "CLOSE")
            {
                if (m_authenticationToken != null) Call(new CloseSessionRequest());
                m_authenticationToken = null;
                return "OK";
            }

            if (parts.Length < 2) throw new StatusException(StatusCodes.BadInvalidArgument, "Missing argument: {0}", line);

            switch (command)
            {
                case "BROWSE":
                {
                    BrowseResponse response = (BrowseResponse)Call(new BrowseRequest { NodeToBrowse = NodeId.Parse(parts[1]) });
                    StringBuilder buffer = new StringBuilder("OK");
                    foreach (ReferenceDescription reference in response.References) buffer.Append(" ").Append(reference.NodeId).Append("=").Append(reference.BrowseName);
                    return buffer.ToString();
                }
                case "READ":
                {
                    ReadResponse response = (ReadResponse)Call(new ReadRequest { NodeToRead = new ReadValueId { NodeId = NodeId.Parse(parts[1]), IndexRange = (parts.Length > 2) ? parts[2] : null } });
                    return "OK " + FormatValue(response.Result);
                }
                case "WRITE":
                {
                    Call(new WriteRequest { NodeId = NodeId.Parse(parts[1]), ValueText = (parts.Length > 2) ? parts[2] : String.Empty });
                    return "OK";
                }
                case "SUBSCRIBE":
                {
                    MonitoredItemCreateRequest item = new MonitoredItemCreateRequest { ItemToMonitor = new ReadValueId { NodeId = NodeId.Parse(parts[1]) }, MonitoringMode = MonitoringMode.Reporting, RequestedParameters = new MonitoringParameters { QueueSize = 1 } };
                    CreateMonitoredItemsResponse response = (CreateMonitoredItemsResponse)Call(new CreateMonitoredItemsRequest { ItemToCreate = item });
                    return "OK " + response.MonitoredItemId;
                }
                case "UNSUBSCRIBE":
                {
                    Call(new DeleteMonitoredItemsRequest { MonitoredItemId = UInt32.Parse(parts[1], CultureInfo.InvariantCulture) });
                    return "OK";
                }
            }
            throw new StatusException(StatusCodes.BadServiceUnsupported, "Unknown request: {0}", command);
        }

        // passes a request through the server's queue (ServerBase.ScheduleIncomingRequest) and waits for its response.
        private object Call(ServiceRequest request)
        {
            request.RequestHeader.AuthenticationToken = m_authenticationToken;
            request.RequestHeader.Timestamp = DateTime.UtcNow;
            request.RequestHeader.RequestHandle = (uint)Interlocked.Increment(ref m_requestHandle);
            EndpointIncomingRequest incoming = new EndpointIncomingRequest(m_endpoint, m_context, request);
            m_endpoint.Server.ScheduleIncomingRequest(incoming);
            if (!incoming.Wait(120000)) throw new StatusException(StatusCodes.BadTimeout, "Request timed out.");
            if (StatusCode.IsBad(incoming.Error)) throw new StatusException(incoming.Error);
            return incoming.Response;
        }

        public void SendDataChange(uint monitoredItemId, DataValue value)
        {
            string line = "DATA " + monitoredItemId + " " + FormatValue(value);
            lock (m_writer)
            {
                if (m_held != null) m_held.Add(line); else Send(line);
            }
        }

        private void Send(string line)
        {
            lock (m_writer)
            {
                try { if (!IsClosed) m_writer.WriteLine(line); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }

        // "<status> <sourceTimestamp> <value>"
        internal static string FormatValue(DataValue value)
        {
            return StatusCodes.GetBrowseName(value.StatusCode.Code) + " " + value.SourceTimestamp.ToString("o", CultureInfo.InvariantCulture) + " " + FormatObject(value.Value);
        }

        private static string FormatObject(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            Array array = value as Array;
            if (array != null && !(value is byte[]))
            {
                List<string> items = new List<string>();
                foreach (object item in array) items.Add(FormatObject(item));
                return "[" + String.Join(",", items) + "]";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Close()
        {
            IsClosed = true;
            try { m_client.Close(); } catch (Exception) { }
        }

        private TcpClient m_client;
        private EndpointBase m_endpoint;
        private SecureChannelContext m_context;
        private StreamReader m_reader;
        private StreamWriter m_writer;
        private NodeId m_authenticationToken;
        private int m_requestHandle;
        private List<string> m_held;
    }

    // the HTTPS listener needs http.sys (Windows only): opening it fails.
    public class UaHttpsChannelListener : ITransportListener
    {
        public void Open(Uri baseAddress, TransportListenerSettings settings, EndpointBase endpoint)
        {
            throw new StatusException(StatusCodes.BadNotSupported, "HTTPS transport (http.sys) is not available: {0}", baseAddress);
        }

        public void Close() { }
        public void Dispose() { }
    }

    // the WCF SOAP host is not available: opening it fails and the endpoint status records the error.
    public class ServiceHost
    {
        public ServiceHost(ServerBase server, Type serviceType, params Uri[] addresses) { m_addresses = addresses; }

        public CommunicationState State { get; private set; } = CommunicationState.Created;

        public void InitializeSinglePolicy(Type contractType, ApplicationInstance application, EndpointDescription endpoint) { }

        public void Open()
        {
            State = CommunicationState.Faulted;
            throw new StatusException(StatusCodes.BadNotSupported, "SOAP/HTTP transport is not available: {0}", (m_addresses.Length > 0) ? m_addresses[0] : null);
        }

        public void Abort() { State = CommunicationState.Closed; }

        private Uri[] m_addresses;
    }
}
