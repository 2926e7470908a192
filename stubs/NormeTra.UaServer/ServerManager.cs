// Stand-in for the OPC UA SDK ServerManager: a ServerBase (032) that owns the sessions, the subscriptions and the address
// space of its node managers, and serves the session requests 032's ServerBase.ScheduleIncomingRequest dispatches to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public class ServerManager : ServerBase, ISessionServer
    {
        public ServerManager()
        {
            SessionManager = new SessionManager(this);
            SubscriptionManager = new SubscriptionManager(this);
            TypeManager = new TypeManager();
            DefaultRequestContext = new RequestContext(null, 0);
        }

        public SessionManager SessionManager { get; private set; }
        public SubscriptionManager SubscriptionManager { get; private set; }
        public TypeManager TypeManager { get; private set; }
        public RequestContext DefaultRequestContext { get; private set; }
        private RootNodeManager RootNodeManager { get; set; }

        public event EventHandler ServerStarted;
        public event EventHandler ServerStopped;

        // the namespace table (0 = OPC UA, 1 = this server).
        internal StringCollection NamespaceUris { get { return (MessageContext != null) ? MessageContext.NamespaceUris : m_namespaceUris; } }

        protected override void OnServerStarting(ApplicationInstance application)
        {
            base.OnServerStarting(application);
            RootNodeManager = new RootNodeManager(this);
            RootNodeManager.Startup();
            OnRootNodeManagerStarted(RootNodeManager);
        }

        protected virtual void OnRootNodeManagerStarted(RootNodeManager nodeManager)
        {
        }

        protected override void StartApplication(ApplicationInstance configuration)
        {
            base.StartApplication(configuration);
            EventHandler handler = ServerStarted;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public override void Stop()
        {
            base.Stop();
            EventHandler handler = ServerStopped;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        // checks a monitoring request for a node.
        public DataMonitoringResult ValidateDataMonitoringRequest(RequestContext context, NodeHandle nodeHandle, ReadValueId itemToMonitor, MonitoringParameters parameters, object filterResult)
        {
            if (nodeHandle == null || FindNode(nodeHandle.NodeId) == null) return new DataMonitoringResult(StatusCodes.BadNodeIdUnknown);
            if (parameters == null) return new DataMonitoringResult(StatusCodes.BadInvalidArgument);
            NodeAttributeHandle attributeHandle = nodeHandle as NodeAttributeHandle;
            if (attributeHandle != null && attributeHandle.AttributeId != Attributes.Value) return new DataMonitoringResult(StatusCodes.BadNotSupported);
            return new DataMonitoringResult(StatusCodes.Good);
        }

        #region Address space
        internal void RegisterNode(Node node, BaseNodeManager owner)
        {
            lock (m_nodes)
            {
                if (m_nodes.ContainsKey(node.NodeId)) throw new StatusException(StatusCodes.BadNodeIdExists, "Node already exists: {0}", node.NodeId);
                m_nodes[node.NodeId] = new KeyValuePair<Node, BaseNodeManager>(node, owner);
            }
        }

        internal void UnregisterNode(NodeId nodeId)
        {
            lock (m_nodes) { m_nodes.Remove(nodeId); }
        }

        internal Node FindNode(NodeId nodeId)
        {
            BaseNodeManager owner;
            return FindNode(nodeId, out owner);
        }

        internal Node FindNode(NodeId nodeId, out BaseNodeManager owner)
        {
            KeyValuePair<Node, BaseNodeManager> entry;
            lock (m_nodes)
            {
                if (nodeId != null && m_nodes.TryGetValue(nodeId, out entry)) { owner = entry.Value; return entry.Key; }
            }
            owner = null;
            return null;
        }

        internal NodeAttributeHandle GetNodeHandle(NodeId nodeId, uint attributeId, out BaseNodeManager owner)
        {
            Node node = FindNode(nodeId, out owner);
            if (node == null) throw new StatusException(StatusCodes.BadNodeIdUnknown, "Unknown node: {0}", nodeId);
            return owner.GetNodeHandle(node, attributeId);
        }
        #endregion

        #region ISessionServer Members
        private Session GetSession(ServiceRequest request, bool activated)
        {
            Session session = SessionManager.FindSession(request.RequestHeader.AuthenticationToken);
            if (session == null) throw new StatusException(StatusCodes.BadSessionIdInvalid, "No session.");
            if (activated && !session.Activated) throw new StatusException(StatusCodes.BadSessionNotActivated, "The session is not activated.");
            return session;
        }

        private RequestContext GetContext(ServiceRequest request)
        {
            return new RequestContext(GetSession(request, true), request.RequestHeader.RequestHandle);
        }

        private static ServiceResponse Respond(ServiceRequest request)
        {
            return new ServiceResponse { ResponseHeader = new ResponseHeader { Timestamp = DateTime.UtcNow, RequestHandle = request.RequestHeader.RequestHandle } };
        }

        /// <summary>
        /// No server nonce, signature or endpoint list is returned here, though an OPC UA
        /// CreateSession response carries them.
        /// </summary>
        CreateSessionResponse ISessionServer.CreateSession(SecureChannelContext context, CreateSessionRequest request)
        {
            Session session = SessionManager.CreateSession(context, request.SessionName);
            return new CreateSessionResponse { SessionId = session.Id, AuthenticationToken = session.AuthenticationToken };
        }

        ServiceResponse ISessionServer.ActivateSession(SecureChannelContext context, ActivateSessionRequest request)
        {
            SessionManager.ActivateSession(GetSession(request, false), request.UserIdentityToken);
            return Respond(request);
        }

        ServiceResponse ISessionServer.CloseSession(SecureChannelContext context, CloseSessionRequest request)
        {
            SessionManager.CloseSession(GetSession(request, false));
            return Respond(request);
        }

        BrowseResponse ISessionServer.Browse(SecureChannelContext context, BrowseRequest request)
        {
            GetContext(request);
            Node node = FindNode(request.NodeToBrowse);
            if (node == null) throw new StatusException(StatusCodes.BadNodeIdUnknown, "Unknown node: {0}", request.NodeToBrowse);
            List<ReferenceDescription> references = new List<ReferenceDescription>();
            // Only forward hierarchical references are followed, and targets not registered in
            // this server are dropped. An OPC UA Browse takes its direction and reference type
            // from the request and can return targets on other servers.
            foreach (ReferenceNode reference in node.FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, TypeManager))
            {
                Node target = FindNode((NodeId)reference.TargetId);
                if (target == null) continue;
                references.Add(new ReferenceDescription { ReferenceTypeId = reference.ReferenceTypeId, NodeId = target.NodeId, BrowseName = target.BrowseName, DisplayName = target.DisplayName });
            }
            return new BrowseResponse { ResponseHeader = Respond(request).ResponseHeader, References = references };
        }

        ReadResponse ISessionServer.Read(SecureChannelContext context, ReadRequest request)
        {
            RequestContext requestContext = GetContext(request);
            BaseNodeManager owner;
            NodeAttributeHandle handle = GetNodeHandle(request.NodeToRead.NodeId, request.NodeToRead.AttributeId, out owner);
            // One node per request here, whereas an OPC UA Read takes a list of nodes and returns
            // a result for each.
            DataValue value = owner.CallRead(requestContext, handle, request.NodeToRead.IndexRange, request.NodeToRead.DataEncoding) ?? new DataValue(StatusCodes.BadNotReadable);
            return new ReadResponse { ResponseHeader = Respond(request).ResponseHeader, Result = value };
        }

        ServiceResponse ISessionServer.Write(SecureChannelContext context, WriteRequest request)
        {
            RequestContext requestContext = GetContext(request);
            BaseNodeManager owner;
            NodeAttributeHandle handle = GetNodeHandle(request.NodeId, Attributes.Value, out owner);
            VariableNode variable = handle.Node as VariableNode;
            // Bit 2 is CurrentWrite in the OPC UA AccessLevel. Only the Value attribute is written
            // here, and it arrives as text, whereas an OPC UA Write carries typed DataValues for
            // any attribute.
            if (variable == null || (variable.AccessLevel & 2) == 0) throw new StatusException(StatusCodes.BadNotWritable, "Not writable: {0}", request.NodeId);
            DataValue value = new DataValue { Value = ParseValue(request.ValueText, new TypeInfo(variable.DataType, variable.ValueRank, TypeManager)) };
            StatusCode? result = owner.CallWrite(requestContext, handle, request.IndexRange, value);
            if (result.HasValue && StatusCode.IsBad(result.Value)) throw new StatusException(result.Value);
            return Respond(request);
        }

        CreateMonitoredItemsResponse ISessionServer.CreateMonitoredItems(SecureChannelContext context, CreateMonitoredItemsRequest request)
        {
            uint id = SubscriptionManager.CreateItem(GetContext(request), request.ItemToCreate);
            return new CreateMonitoredItemsResponse { ResponseHeader = Respond(request).ResponseHeader, MonitoredItemId = id };
        }

        ServiceResponse ISessionServer.DeleteMonitoredItems(SecureChannelContext context, DeleteMonitoredItemsRequest request)
        {
            SubscriptionManager.DeleteItem(GetContext(request), request.MonitoredItemId);
            return Respond(request);
        }
        #endregion

        // converts the text of a written value to the variable's type ("[a,b]" or "a,b" for arrays).
        internal static object ParseValue(string text, TypeInfo typeInfo)
        {
            if (typeInfo.ValueRank >= 0)
            {
                string[] items = text.Trim().TrimStart('[').TrimEnd(']').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                Array array = Array.CreateInstance(TypeInfo.GetSystemType(typeInfo.BuiltInType), items.Length);
                for (int ii = 0; ii < items.Length; ii++) array.SetValue(ParseScalar(items[ii].Trim(), typeInfo.BuiltInType), ii);
                return array;
            }
            return ParseScalar(text, typeInfo.BuiltInType);
        }

        private static object ParseScalar(string text, BuiltInType builtInType)
        {
            try
            {
                switch (builtInType)
                {
                    case BuiltInType.Boolean: return (text == "1") ? true : (text == "0") ? false : Boolean.Parse(text);
                    case BuiltInType.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    case BuiltInType.ByteString: return (byte[])ByteString.Parse(text);
                    case BuiltInType.Null:
                    case BuiltInType.Variant: return text;
                }
                return Convert.ChangeType(text, TypeInfo.GetSystemType(builtInType), CultureInfo.InvariantCulture);
            }
            catch (FormatException e)
            {
                throw new StatusException(e, StatusCodes.BadTypeMismatch, "Cannot convert '{0}' to {1}.", text, builtInType);
            }
            catch (OverflowException e)
            {
                throw new StatusException(e, StatusCodes.BadTypeMismatch, "Cannot convert '{0}' to {1}.", text, builtInType);
            }
        }

        private Dictionary<NodeId, KeyValuePair<Node, BaseNodeManager>> m_nodes = new Dictionary<NodeId, KeyValuePair<Node, BaseNodeManager>>();
        private StringCollection m_namespaceUris = new StringCollection { "http://opcfoundation.org/UA/" };
    }
}
