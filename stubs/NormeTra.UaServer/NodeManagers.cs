// Stand-in for the OPC UA SDK node managers: BaseNodeManager (nodes in memory, nodeset import, object instantiation from
// types, C# models linked to objects, external variables routed to the Read/Write/monitoring overrides, sampling of the
// other monitored items), RootNodeManager (Root/Objects/Types folders), the handles and the model attributes 014 uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using NormeTra.UaBase;
using TypeInfo = NormeTra.UaBase.TypeInfo;

namespace NormeTra.UaServer
{
    public class NodeHandle
    {
        internal NodeHandle(NodeId nodeId, object userData, Node node) { NodeId = nodeId; UserData = userData; Node = node; }
        public NodeId NodeId { get; private set; }
        // the variable node when it was configured by SetVariableConfiguration, else null.
        public object UserData { get; private set; }
        internal Node Node { get; private set; }
    }

    public class NodeAttributeHandle : NodeHandle
    {
        internal NodeAttributeHandle(NodeId nodeId, uint attributeId, object userData, Node node) : base(nodeId, userData, node) { AttributeId = attributeId; }
        public uint AttributeId { get; private set; }
    }

    public class MonitoredItemHandle
    {
        internal MonitoredItemHandle(uint monitoredItemId, NodeId nodeId, NodeHandle nodeHandle, BaseNodeManager owner)
        {
            MonitoredItemId = monitoredItemId;
            NodeId = nodeId;
            NodeHandle = nodeHandle;
            Owner = owner;
        }

        public uint MonitoredItemId { get; private set; }
        public NodeId NodeId { get; private set; }
        public NodeHandle NodeHandle { get; private set; }
        internal BaseNodeManager Owner { get; private set; }
    }

    // the results of a group of monitoring operations.
    public class TransactionHandle
    {
        internal List<DataMonitoringResult> Results = new List<DataMonitoringResult>();
    }

    public class NodeAttributeOperationHandle
    {
        internal NodeAttributeOperationHandle(MonitoredItemHandle itemHandle) { ItemHandle = itemHandle; }
        public MonitoredItemHandle ItemHandle { get; private set; }
    }

    public class MonitoredItemOperationHandle
    {
        internal MonitoredItemOperationHandle(MonitoredItemHandle itemHandle) { ItemHandle = itemHandle; }
        public MonitoredItemHandle ItemHandle { get; private set; }
    }

    public class DataMonitoringResult
    {
        public DataMonitoringResult(StatusCode statusCode) { StatusCode = statusCode; }
        public StatusCode StatusCode { get; set; }
        public double RevisedSamplingInterval { get; set; }
        public uint RevisedQueueSize { get; set; }
    }

    public delegate void DataChangeEventHandler(RequestContext context, MonitoredItemHandle itemHandle, DataValue value, bool doNotBlock);

    public class CreateObjectSettings
    {
        public NodeId ParentNodeId { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId RequestedNodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public NodeId TypeDefinitionId { get; set; }
        public bool ParentAsOwner { get; set; }
    }

    // base of the C# classes linked to objects of a type.
    public class BaseObjectModel
    {
        public BaseObjectModel(BaseObjectModel template) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UaTypeDefinitionAttribute : Attribute
    {
        public uint NodeId { get; set; }
        public string NamespaceUri { get; set; }
    }

    // marks a model property shown as the variable of the same name.
    [AttributeUsage(AttributeTargets.Property)]
    public class UaInstanceDeclarationAttribute : Attribute
    {
        public string NamespaceUri { get; set; }
    }

    public class BaseNodeManager : IDisposable
    {
        public BaseNodeManager(ServerManager server) { Server = server; }

        public ServerManager Server { get; private set; }

        public ushort AddNamespaceUri(string uri)
        {
            StringCollection uris = Server.NamespaceUris;
            lock (uris)
            {
                int index = uris.IndexOf(uri);
                if (index < 0) { uris.Add(uri); index = uris.Count - 1; }
                return (ushort)index;
            }
        }

        public virtual void Startup()
        {
            m_samplingTimer = new Timer(OnSample, null, 100, 100);
        }

        public virtual void Shutdown()
        {
            Timer timer = m_samplingTimer;
            m_samplingTimer = null;
            if (timer != null) timer.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && m_samplingTimer != null) { m_samplingTimer.Dispose(); m_samplingTimer = null; }
        }

        public Node FindInMemoryNode(NodeId nodeId)
        {
            return Server.FindNode(nodeId);
        }

        #region Model import and instances
        // loads the object types, objects and variables of a UANodeSet file embedded in the assembly.
        public void ImportUaNodeset(Assembly assembly, string resourceName)
        {
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            if (name == null) throw new StatusException(StatusCodes.BadConfigurationError, "Nodeset resource not found: {0}", resourceName);
            XDocument document;
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(name)) { document = XDocument.Load(stream); }

            Dictionary<ushort, ushort> namespaces = new Dictionary<ushort, ushort> { { 0, 0 } };
            ushort fileIndex = 1;
            foreach (XElement uri in document.Root.Elements().Where(e => e.Name.LocalName == "NamespaceUris").Elements()) namespaces[fileIndex++] = AddNamespaceUri(uri.Value.Trim());
            Dictionary<string, string> aliases = document.Root.Elements().Where(e => e.Name.LocalName == "Aliases").Elements().ToDictionary(e => (string)e.Attribute("Alias"), e => e.Value.Trim());

            Func<string, NodeId> parse = delegate (string text)
            {
                string alias;
                if (aliases.TryGetValue(text, out alias)) text = alias;
                BuiltInType builtInType;
                if (!text.Contains("=") && Enum.TryParse(text, out builtInType)) return new NodeId((uint)builtInType, 0);
                NodeId id = NodeId.Parse(text);
                ushort ns = namespaces[id.NamespaceIndex];
                return (id.Identifier is uint) ? new NodeId((uint)id.Identifier, ns) : new NodeId((string)id.Identifier, ns);
            };

            List<KeyValuePair<Node, XElement>> imported = new List<KeyValuePair<Node, XElement>>();
            foreach (XElement element in document.Root.Elements())
            {
                Node node;
                switch (element.Name.LocalName)
                {
                    case "UAObjectType": node = new ObjectNode { NodeClass = NodeClass.ObjectType }; break;
                    case "UAObject": node = new ObjectNode(); break;
                    case "UAVariable":
                    {
                        string dataType = (string)element.Attribute("DataType");
                        node = new VariableNode
                        {
                            DataType = parse(dataType ?? "Variant"),
                            ValueRank = (int?)element.Attribute("ValueRank") ?? ValueRanks.Scalar,
                            AccessLevel = (byte?)(int?)element.Attribute("AccessLevel") ?? 1
                        };
                        break;
                    }
                    default: continue;
                }
                string browseName = (string)element.Attribute("BrowseName");
                int colon = browseName.IndexOf(':');
                ushort browseNs = 0;
                if (colon > 0) { browseNs = namespaces[UInt16.Parse(browseName.Substring(0, colon), CultureInfo.InvariantCulture)]; browseName = browseName.Substring(colon + 1); }
                node.NodeId = parse((string)element.Attribute("NodeId"));
                node.BrowseName = new QualifiedName(browseName, browseNs);
                XElement displayName = element.Elements().FirstOrDefault(e => e.Name.LocalName == "DisplayName");
                node.DisplayName = new LocalizedText((displayName != null) ? displayName.Value.Trim() : browseName);
                Server.RegisterNode(node, this);
                imported.Add(new KeyValuePair<Node, XElement>(node, element));
            }

            foreach (KeyValuePair<Node, XElement> entry in imported)
            {
                foreach (XElement reference in entry.Value.Descendants().Where(e => e.Name.LocalName == "Reference"))
                {
                    NodeId referenceType = GetReferenceType((string)reference.Attribute("ReferenceType"), parse);
                    bool isForward = (bool?)reference.Attribute("IsForward") ?? true;
                    NodeId target = parse(reference.Value.Trim());
                    entry.Key.AddReference(referenceType, !isForward, target);
                    Node targetNode = Server.FindNode(target);
                    if (targetNode != null && !targetNode.References.Any(r => r.ReferenceTypeId == referenceType && r.IsInverse == isForward && Object.Equals(r.TargetId, (ExpandedNodeId)entry.Key.NodeId)))
                    {
                        targetNode.AddReference(referenceType, isForward, entry.Key.NodeId);
                    }
                }
            }
        }

        private static NodeId GetReferenceType(string name, Func<string, NodeId> parse)
        {
            FieldInfo field = typeof(ReferenceTypeIds).GetField(name ?? String.Empty);
            return (field != null) ? (NodeId)field.GetValue(null) : parse(name);
        }

        // creates an object of a type under a parent, with the children the type (and its supertypes) declares;
        // child ids are "<parent id>.<browse name>".
        public ObjectNode CreateObject(RequestContext context, CreateObjectSettings settings)
        {
            Node parent = Server.FindNode(settings.ParentNodeId);
            if (parent == null) throw new StatusException(StatusCodes.BadParentNodeIdInvalid, "Unknown parent: {0}", settings.ParentNodeId);
            NodeId nodeId = settings.RequestedNodeId ?? new NodeId(Guid.NewGuid().ToString(), settings.BrowseName.NamespaceIndex);
            ObjectNode node = new ObjectNode { NodeId = nodeId, BrowseName = settings.BrowseName, DisplayName = new LocalizedText(settings.BrowseName.Name), TypeDefinitionId = settings.TypeDefinitionId };
            Server.RegisterNode(node, this);
            NodeId referenceType = settings.ReferenceTypeId ?? ReferenceTypeIds.Organizes;
            parent.AddReference(referenceType, false, nodeId);
            node.AddReference(referenceType, true, parent.NodeId);
            node.AddReference(ReferenceTypeIds.HasTypeDefinition, false, settings.TypeDefinitionId);
            Instantiate(node, GetTypeChain(settings.TypeDefinitionId));
            return node;
        }

        // the type and its supertypes, most derived first.
        private List<Node> GetTypeChain(NodeId typeId)
        {
            List<Node> chain = new List<Node>();
            for (Node type = Server.FindNode(typeId); type != null && !chain.Contains(type); )
            {
                chain.Add(type);
                ReferenceNode super = type.FindReferences(ReferenceTypeIds.HasSubtype, true, false, null).FirstOrDefault();
                type = (super != null) ? Server.FindNode((NodeId)super.TargetId) : null;
            }
            return chain;
        }

        // copies the declarations under the sources (same names merged, the first one wins) as children of the instance.
        private void Instantiate(Node instance, List<Node> sources)
        {
            List<KeyValuePair<string, List<KeyValuePair<NodeId, Node>>>> groups = new List<KeyValuePair<string, List<KeyValuePair<NodeId, Node>>>>();
            foreach (Node source in sources)
            {
                foreach (ReferenceNode reference in source.FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, Server.TypeManager))
                {
                    if (reference.ReferenceTypeId == ReferenceTypeIds.HasSubtype) continue;
                    Node declaration = Server.FindNode((NodeId)reference.TargetId);
                    if (declaration == null || declaration.NodeClass == NodeClass.ObjectType) continue;
                    List<KeyValuePair<NodeId, Node>> group = groups.Where(g => g.Key == declaration.BrowseName.Name).Select(g => g.Value).FirstOrDefault();
                    if (group == null) groups.Add(new KeyValuePair<string, List<KeyValuePair<NodeId, Node>>>(declaration.BrowseName.Name, group = new List<KeyValuePair<NodeId, Node>>()));
                    group.Add(new KeyValuePair<NodeId, Node>(reference.ReferenceTypeId, declaration));
                }
            }

            foreach (KeyValuePair<string, List<KeyValuePair<NodeId, Node>>> group in groups)
            {
                Node declaration = group.Value[0].Value;
                NodeId childId = new NodeId(instance.NodeId.Identifier + "." + group.Key, instance.NodeId.NamespaceIndex);
                Node child;
                VariableNode variable = declaration as VariableNode;
                if (variable != null)
                {
                    TypeInfo typeInfo = new TypeInfo(variable.DataType, variable.ValueRank, Server.TypeManager);
                    Type systemType = TypeInfo.GetSystemType(typeInfo.BuiltInType);
                    object value = (variable.ValueRank >= 0) ? Array.CreateInstance(systemType, 0) : (systemType.IsValueType ? Activator.CreateInstance(systemType) : null);
                    child = new VariableNode { DataType = variable.DataType, ValueRank = variable.ValueRank, AccessLevel = variable.AccessLevel, Value = new DataValue { Value = value, SourceTimestamp = DateTime.UtcNow } };
                }
                else
                {
                    child = new ObjectNode();
                }
                child.NodeId = childId;
                child.BrowseName = declaration.BrowseName;
                child.DisplayName = declaration.DisplayName;
                Server.RegisterNode(child, this);
                instance.AddReference(group.Value[0].Key, false, childId);
                child.AddReference(group.Value[0].Key, true, instance.NodeId);

                List<Node> childSources = new List<Node>();
                foreach (KeyValuePair<NodeId, Node> entry in group.Value)
                {
                    childSources.Add(entry.Value);
                    ReferenceNode typeDefinition = entry.Value.FindReferences(ReferenceTypeIds.HasTypeDefinition, false, false, null).FirstOrDefault();
                    if (typeDefinition != null)
                    {
                        if (child.FindReferences(ReferenceTypeIds.HasTypeDefinition, false, false, null).Count == 0) child.AddReference(ReferenceTypeIds.HasTypeDefinition, false, typeDefinition.TargetId);
                        childSources.AddRange(GetTypeChain((NodeId)typeDefinition.TargetId));
                    }
                }
                Instantiate(child, childSources);
            }
        }

        // the variables under the object read and write the model's properties of the same name.
        public void LinkModelToNode(NodeId nodeId, object model)
        {
            lock (m_models) { m_models[nodeId] = model; }
        }

        // routes a variable to the Read/Write/monitoring overrides (handle UserData = the variable) with the given access.
        public void SetVariableConfiguration(NodeId nodeId, QualifiedName browsePath, uint handleType, object userData)
        {
            Node node = Server.FindNode(nodeId);
            if (node != null && browsePath != null && node.BrowseName.Name != browsePath.Name)
            {
                ReferenceNode child = node.FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, Server.TypeManager).FirstOrDefault(r => { Node target = Server.FindNode((NodeId)r.TargetId); return target != null && target.BrowseName.Name == browsePath.Name; });
                node = (child != null) ? Server.FindNode((NodeId)child.TargetId) : null;
            }
            VariableNode variable = node as VariableNode;
            if (variable == null) throw new StatusException(StatusCodes.BadNodeIdUnknown, "Unknown variable: {0} {1}", nodeId, browsePath);
            variable.UserData = userData;
            variable.AccessLevel = (byte)handleType;
            lock (m_external) { m_external.Add(variable.NodeId); }
        }

        public void DeleteNode(RequestContext context, NodeId nodeId, bool deleteChildren)
        {
            Node node = Server.FindNode(nodeId);
            if (node == null) throw new StatusException(StatusCodes.BadNodeIdUnknown, "Unknown node: {0}", nodeId);
            foreach (ReferenceNode reference in node.References.ToList())
            {
                Node target = Server.FindNode((NodeId)reference.TargetId);
                if (reference.IsInverse && target != null)
                {
                    target.RemoveReference(reference.ReferenceTypeId, false, nodeId);
                }
                else if (deleteChildren && target != null && Server.TypeManager.IsTypeOf(reference.ReferenceTypeId, ReferenceTypeIds.HierarchicalReferences))
                {
                    DeleteNode(context, target.NodeId, true);
                }
            }
            Server.UnregisterNode(nodeId);
            lock (m_models) { m_models.Remove(nodeId); }
            lock (m_external) { m_external.Remove(nodeId); }
        }
        #endregion

        #region Node access (the overrides of the derived managers come first)
        internal NodeAttributeHandle GetNodeHandle(Node node, uint attributeId)
        {
            bool external;
            lock (m_external) { external = m_external.Contains(node.NodeId); }
            return new NodeAttributeHandle(node.NodeId, attributeId, external ? node : null, node);
        }

        internal DataValue CallRead(RequestContext context, NodeAttributeHandle handle, string indexRange, QualifiedName dataEncoding) { return Read(context, handle, indexRange, dataEncoding); }
        internal StatusCode? CallWrite(RequestContext context, NodeAttributeHandle handle, string indexRange, DataValue value) { return Write(context, handle, indexRange, value); }
        internal StatusCode? CallStopDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle) { return StopDataMonitoring(context, itemHandle); }

        internal DataMonitoringResult CallStartDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
        {
            TransactionHandle transaction = new TransactionHandle();
            StartDataMonitoring(context, transaction, new List<NodeAttributeOperationHandle> { new NodeAttributeOperationHandle(itemHandle) }, new List<uint> { itemHandle.MonitoredItemId }, new List<MonitoredItemCreateRequest> { settings }, new List<DataChangeEventHandler> { callback });
            return transaction.Results.FirstOrDefault();
        }

        // the model object linked to the variable's parent, and its property of the variable's name.
        private PropertyInfo FindModelProperty(Node node, out object model)
        {
            model = null;
            ReferenceNode parent = node.FindReferences(ReferenceTypeIds.HierarchicalReferences, true, true, Server.TypeManager).FirstOrDefault();
            if (parent == null) return null;
            lock (m_models) { if (!m_models.TryGetValue((NodeId)parent.TargetId, out model)) return null; }
            PropertyInfo property = model.GetType().GetProperty(node.BrowseName.Name);
            return (property != null && property.IsDefined(typeof(UaInstanceDeclarationAttribute), true)) ? property : null;
        }

        // reads an attribute of a node held in memory (a variable's value from its model or its stored value).
        protected virtual DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            Node node = nodeHandle.Node;
            VariableNode variable = node as VariableNode;
            object value;
            switch (nodeHandle.AttributeId)
            {
                // OPC UA gives these attributes as a NodeId, a QualifiedName and a LocalizedText.
                // This stub returns plain strings instead: the id's text, the browse name without
                // its namespace index, and the display text without a locale. DataType below is a
                // string too.
                case Attributes.NodeId: value = node.NodeId.ToString(); break;
                case Attributes.NodeClass: value = (int)node.NodeClass; break;
                case Attributes.BrowseName: value = node.BrowseName.Name; break;
                case Attributes.DisplayName: value = node.DisplayName.Text; break;
                case Attributes.DataType: if (variable == null) goto default; value = variable.DataType.ToString(); break;
                case Attributes.ValueRank: if (variable == null) goto default; value = variable.ValueRank; break;
                case Attributes.AccessLevel: if (variable == null) goto default; value = variable.AccessLevel; break;
                case Attributes.Value:
                {
                    if (variable == null) goto default;
                    if ((variable.AccessLevel & 1) == 0) return new DataValue(StatusCodes.BadNotReadable);
                    object model;
                    PropertyInfo property = FindModelProperty(node, out model);
                    DataValue stored = variable.Value ?? new DataValue();
                    DataValue result = new DataValue { Value = (property != null) ? property.GetValue(model, null) : stored.Value, StatusCode = stored.StatusCode, SourceTimestamp = (property != null) ? DateTime.UtcNow : stored.SourceTimestamp, ServerTimestamp = DateTime.UtcNow };
                    return ApplyIndexRangeAndEncoding(nodeHandle, result, indexRange, dataEncoding);
                }
                default: return new DataValue(StatusCodes.BadAttributeIdInvalid);
            }
            return new DataValue { Value = value, SourceTimestamp = DateTime.UtcNow, ServerTimestamp = DateTime.UtcNow };
        }

        // writes a variable held in memory (into its model property when it has one).
        protected virtual StatusCode? Write(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            VariableNode variable = nodeHandle.Node as VariableNode;
            // The variable's AccessLevel is never checked here, so a variable without the
            // CurrentWrite bit is still written. OPC UA servers refuse such a write with
            // BadNotWritable.
            if (variable == null || nodeHandle.AttributeId != Attributes.Value) return StatusCodes.BadNotWritable;
            object newValue = value.Value;
            object model;
            PropertyInfo property = FindModelProperty(variable, out model);
            if (!String.IsNullOrEmpty(indexRange))
            {
                object current = (property != null) ? property.GetValue(model, null) : (variable.Value != null ? variable.Value.Value : null);
                StatusCode result = NumericRange.Parse(indexRange).UpdateRange(ref current, newValue);
                if (StatusCode.IsBad(result)) return result;
                newValue = current;
            }
            if (property != null)
            {
                if (!property.CanWrite) return StatusCodes.BadNotWritable;
                property.SetValue(model, (newValue == null || property.PropertyType.IsInstanceOfType(newValue)) ? newValue : Convert.ChangeType(newValue, property.PropertyType, CultureInfo.InvariantCulture), null);
            }
            else
            {
                variable.Value = new DataValue { Value = newValue, StatusCode = value.StatusCode, SourceTimestamp = (value.SourceTimestamp != DateTime.MinValue) ? value.SourceTimestamp : DateTime.UtcNow, ServerTimestamp = DateTime.UtcNow };
            }
            return StatusCodes.Good;
        }

        // a value restricted to an index range; data encodings other than the default are not supported.
        protected DataValue ApplyIndexRangeAndEncoding(NodeAttributeHandle handle, DataValue value, string indexRange, QualifiedName dataEncoding)
        {
            if (!QualifiedName.IsNull(dataEncoding)) return new DataValue(StatusCodes.BadDataEncodingUnsupported);
            if (String.IsNullOrEmpty(indexRange) || value == null) return value;
            object data = value.Value;
            StatusCode result;
            try { result = NumericRange.Parse(indexRange).ApplyRange(ref data); }
            catch (StatusException e) { result = e.StatusCode; }
            if (StatusCode.IsBad(result)) return new DataValue(result);
            return new DataValue { Value = data, StatusCode = value.StatusCode, SourceTimestamp = value.SourceTimestamp, ServerTimestamp = value.ServerTimestamp };
        }

        protected virtual DataMonitoringResult ModifyDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings)
        {
            SampledItem item;
            lock (m_sampled) { m_sampled.TryGetValue(itemHandle.MonitoredItemId, out item); }
            if (item == null) return new DataMonitoringResult(StatusCodes.BadMonitoredItemIdInvalid);
            item.Interval = SamplingInterval(settings.RequestedParameters);
            return Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, null, settings.RequestedParameters, null);
        }

        protected virtual StatusCode? SetDataMonitoringMode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters)
        {
            SampledItem item;
            lock (m_sampled) { m_sampled.TryGetValue(itemHandle.MonitoredItemId, out item); }
            if (item == null) return StatusCodes.BadMonitoredItemIdInvalid;
            item.Mode = monitoringMode;
            return StatusCodes.Good;
        }

        protected virtual void SetDataMonitoringMode(RequestContext context, TransactionHandle transaction, IList<MonitoredItemOperationHandle> operationHandles, IList<MonitoringMode> monitoringModes, IList<MonitoringParameters> parameters)
        {
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                StatusCode? result = SetDataMonitoringMode(context, operationHandles[ii].ItemHandle, monitoringModes[ii], parameters[ii]);
                transaction.Results.Add(new DataMonitoringResult(result ?? StatusCodes.Good));
            }
        }

        protected virtual void StartDataMonitoring(RequestContext context, TransactionHandle transaction, IList<NodeAttributeOperationHandle> operationHandles, IList<uint> monitoredItemIds, IList<MonitoredItemCreateRequest> settings, IList<DataChangeEventHandler> callbacks)
        {
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                transaction.Results.Add(StartDataMonitoring(context, operationHandles[ii].ItemHandle, settings[ii], callbacks[ii]));
            }
        }

        // samples the item's value and reports each change (status or value), starting with the current value.
        protected virtual DataMonitoringResult StartDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
        {
            DataMonitoringResult result = Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, settings.ItemToMonitor, settings.RequestedParameters, null);
            if (StatusCode.IsBad(result.StatusCode)) return result;
            SampledItem item = new SampledItem { Context = context, Handle = itemHandle, Settings = settings, Callback = callback, Mode = settings.MonitoringMode, Interval = SamplingInterval(settings.RequestedParameters) };
            item.LastValue = Read(context, (NodeAttributeHandle)itemHandle.NodeHandle, settings.ItemToMonitor.IndexRange, settings.ItemToMonitor.DataEncoding);
            item.NextSample = DateTime.UtcNow.AddMilliseconds(item.Interval);
            lock (m_sampled) { m_sampled[itemHandle.MonitoredItemId] = item; }
            if (item.Mode == MonitoringMode.Reporting) callback(context, itemHandle, item.LastValue, true);
            result.RevisedSamplingInterval = item.Interval;
            // The requested queue size is ignored and always revised to 1, so only the latest
            // value is kept. OPC UA lets a client ask for a queue that holds several values.
            result.RevisedQueueSize = 1;
            return result;
        }

        protected virtual StatusCode? StopDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
        {
            lock (m_sampled) { return m_sampled.Remove(itemHandle.MonitoredItemId) ? StatusCodes.Good : StatusCodes.BadMonitoredItemIdInvalid; }
        }

        private static double SamplingInterval(MonitoringParameters parameters)
        {
            // Zero and negative intervals both become 500 ms, and anything below 100 ms is raised
            // to 100. In OPC UA, 0 asks for the fastest practical rate and -1 asks for the
            // subscription's publishing interval.
            return (parameters == null || parameters.SamplingInterval <= 0) ? 500 : Math.Max(parameters.SamplingInterval, 100);
        }

        private void OnSample(object state)
        {
            List<SampledItem> due;
            DateTime now = DateTime.UtcNow;
            lock (m_sampled) { due = m_sampled.Values.Where(i => i.NextSample <= now).ToList(); }
            foreach (SampledItem item in due)
            {
                item.NextSample = now.AddMilliseconds(item.Interval);
                try
                {
                    DataValue value = Read(item.Context, (NodeAttributeHandle)item.Handle.NodeHandle, item.Settings.ItemToMonitor.IndexRange, item.Settings.ItemToMonitor.DataEncoding);
                    if (value == null || (value.StatusCode == item.LastValue.StatusCode && SameValue(value.Value, item.LastValue.Value))) continue;
                    item.LastValue = value;
                    if (item.Mode == MonitoringMode.Reporting) item.Callback(item.Context, item.Handle, value, false);
                }
                catch (Exception e)
                {
                    TraceBase<TraceStackModuleInfo>.Error(e, "Sampling of {0} failed.", item.Handle.NodeId);
                }
            }
        }

        private static bool SameValue(object a, object b)
        {
            Array x = a as Array, y = b as Array;
            if (x == null || y == null) return Object.Equals(a, b);
            return x.Length == y.Length && Enumerable.Range(0, x.Length).All(ii => Object.Equals(x.GetValue(ii), y.GetValue(ii)));
        }

        private class SampledItem
        {
            public RequestContext Context;
            public MonitoredItemHandle Handle;
            public MonitoredItemCreateRequest Settings;
            public DataChangeEventHandler Callback;
            public MonitoringMode Mode;
            public double Interval;
            public DateTime NextSample;
            public DataValue LastValue;
        }
        #endregion

        private Timer m_samplingTimer;
        private Dictionary<NodeId, object> m_models = new Dictionary<NodeId, object>();
        private HashSet<NodeId> m_external = new HashSet<NodeId>();
        private Dictionary<uint, SampledItem> m_sampled = new Dictionary<uint, SampledItem>();
    }

    // holds the standard folders (Root, Objects, Types).
    public class RootNodeManager : BaseNodeManager
    {
        public RootNodeManager(ServerManager server) : base(server) { }

        public override void Startup()
        {
            ObjectNode root = AddFolder(ObjectIds.RootFolder, "Root", null);
            AddFolder(ObjectIds.ObjectsFolder, "Objects", root);
            AddFolder(ObjectIds.TypesFolder, "Types", root);
            base.Startup();
        }

        private ObjectNode AddFolder(NodeId nodeId, string name, Node parent)
        {
            ObjectNode folder = new ObjectNode { NodeId = nodeId, BrowseName = new QualifiedName(name), DisplayName = new LocalizedText(name), TypeDefinitionId = ObjectTypeIds.FolderType };
            folder.AddReference(ReferenceTypeIds.HasTypeDefinition, false, ObjectTypeIds.FolderType);
            Server.RegisterNode(folder, this);
            if (parent != null)
            {
                parent.AddReference(ReferenceTypeIds.Organizes, false, nodeId);
                folder.AddReference(ReferenceTypeIds.Organizes, true, parent.NodeId);
            }
            return folder;
        }
    }
}
