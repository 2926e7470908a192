/*
 * Publishes dataloggers and telecontrol RTUs as objects in an OPC UA address space, with each
 * variable backed by a ValueDataSource, alongside fixed ControlKey, Global and IP objects tied to
 * C# models. AddEquipment, UpdateEquipment and DeleteEquipment build or prune the nodes and
 * register their datasources with an OpcEquipmentManager, keyed by serial number or by address
 * according to IdentifyBySN. The Push methods set values, notify subscribers through ReportChange
 * and record state with ContextManager. Read, Write and the monitoring overrides route client
 * requests to those datasources and turn client writes into events. Startup must run first; it
 * also starts two worker threads that Shutdown drains and stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdabex.Lansario.Framework.Logger;
using NormeTra.UaBase;
using NormeTra.UaServer;
using System.Reflection;
using System.Configuration;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager.OpcEquipmentManagers;
using TypeInfo = NormeTra.UaBase.TypeInfo;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Node manager for custom nodes
    /// </summary>
    class GaldabexUANodeManager : BaseNodeManager
    {
        #region Private attributes
        /// <summary>
        /// Framework identifier
        /// </summary>
        private const int IDFRAMEWORKSOFRELUANODEMANAGER = 20481;
        /// <summary>
        /// Log identifier passed to the LogHandler.Write calls of this class; the one exception is
        /// the CreateObject failure log in AddEquipment, which passes 0.
        /// </summary>
        private const int LOGID = 1004;
        /// <summary>
        /// Namespace for custom types
        /// </summary>
        ushort TypeNamespaceIndex;
        /// <summary>
        /// Namespace for custom nodes
        /// </summary>
        ushort InstanceNamespaceIndex;

        /// <summary>
        /// Registry of every equipment's datasources. Push methods and Write look values up in it,
        /// the archive thread and Shutdown walk its OpcValueDataSourceList, and the removals in
        /// DeleteEquipment and UpdateEquipment are made under m_datasources_lock.
        /// </summary>
        OpcEquipmentManager opcEquipmentManager;

        /// <summary>
        /// Paces SaveContext through a timed WaitOne. No code here ever resets it, so once Shutdown
        /// has set it every later wait returns at once. Shutdown sets it only after raising the
        /// stop request, so the loop makes one final save and then exits.
        /// </summary>
        ManualResetEvent m_saveContextManualResetEvent;
        /// <summary>
        /// Paces the archive loop. Because this is an AutoResetEvent, a single Set from Shutdown
        /// cuts short only the pause in progress; later passes wait the full HistoNotifDelay again.
        /// </summary>
        AutoResetEvent m_eventHistoNotifDelay;
        /// <summary>
        /// Chooses the lookup key used throughout. When true, datasources and saved definitions are
        /// matched by General_SerialNumber, otherwise by General_Address; saved-definition matches
        /// also require equal Name.
        /// </summary>
        bool IdentifyBySN;
        
        /// <summary>
        /// Update date of the control key nodes
        /// </summary>
        DateTime m_ControlKeyUpdateDate;
        /// <summary>
        /// Update dates of the global and IP nodes
        /// </summary>
        DateTime m_CfgErrorUpdateDate;
        /// <summary>
        /// Time that ControlKeyCheck reports as both timestamps of Global.CfgReceived; it is set in
        /// the constructor and in SetGlobalReceivedValue.
        /// </summary>
        DateTime m_CfgReceivedUpdateDate;
        /// <summary>
        /// Time that ControlKeyCheck reports for IP.Failed; it is set when AddIP creates the node
        /// and by every SetIPValue call.
        /// </summary>
        DateTime m_IpFailedUpdateDate;
        /// <summary>
        /// Pause in milliseconds between passes of the archive loop. A value of 0 or below skips
        /// the wait, so passes follow each other with no pause.
        /// </summary>
        int HistoNotifDelay;
        /// <summary>
        /// Interval in minutes between context saves, read again on each SaveContext wait; for
        /// example 5 gives WaitOne(5 * 60 * 1000) = 300000 ms.
        /// </summary>
        internal int SaveContextDelay;

        /// <summary>
        /// Thread saving the contexts
        /// </summary>
        Thread m_serializeManagerThread;
        /// <summary>
        /// Thread stop request
        /// </summary>
        bool m_serializeManagerThreadStopRequest = false;

        /// <summary>
        /// Runs ArchivesDoWork. It is created in the constructor and started in Startup once the
        /// address space exists.
        /// </summary>
        Thread m_ArchiveTh;
        /// <summary>
        /// Checked at the top of each archive pass; Shutdown sets it only when no datasource still
        /// holds a deliverable historical value.
        /// </summary>
        bool m_ArchiveStopRequest = false;
        /// <summary>
        /// Raised when ArchivesDoWork begins and cleared when it returns. Shutdown polls it; if
        /// Startup never started the thread it stays false and Shutdown does not wait.
        /// </summary>
        bool m_ArchiveThIsRunning;
        /// <summary>
        /// True while PushHistoricalData is enqueuing, so Shutdown waits for a batch to finish
        /// before checking the queues.
        /// </summary>
        bool m_ArchiveToPush = false;


        /// <summary>
        /// When true, the archive loop dequeues nothing and Shutdown no longer waits for the values
        /// still queued.
        /// </summary>
        bool m_HistoricRefusal;

        /// <summary>
        /// Created in the constructor and set by Shutdown together with m_eventHistoNotifDelay.
        /// </summary>
        AutoResetEvent m_archiveEvent;
        #endregion

        #region Public attributes
        /// <summary>
        /// Replaced in the constructor by authorizedClients.ToList(), a separate list, so later
        /// changes to the caller's collection do not show here.
        /// </summary>
        internal List<OpcClient> m_ClientsList = new List<OpcClient>();

        /// <summary>
        /// MaxConnections node Identifier
        /// </summary>
        const string MAXCONNECTION_NODE = "Connection_MaxConnection";

        /// <summary>
        /// Control key instance
        /// </summary>
        public GaldabexControlKey ControlKey = new GaldabexControlKey {
            MaxNumberOfDataLogger = 100,
            MaxNumberOfTelecontrolRTU = 25,
            MaxVersionNumber = "1",
            ExpiryDate = new DateTime(2017, 12, 31, 23, 59, 59),
            NumberOfDataLogger = 0,
            NumberOfTelecontrolRTU = 0,
            UploadDLConfiguration = false
        };
        /// <summary>
        /// Global error instance
        /// </summary>
        GaldabexGlobal Global = new GaldabexGlobal();
        /// <summary>
        /// IP state instance
        /// </summary>
        GaldabexIP IP = new GaldabexIP();

        /// <summary>
        /// Taken around the OpcEquipmentManager removals in DeleteEquipment and UpdateEquipment and
        /// around the MaxConnection lookups in Write.
        /// </summary>
        object m_datasources_lock = new object();

        /// <summary>
        /// Last known definition of each equipment, compared against in UpdateEquipment. An entry
        /// counts as a match on Name plus the serial number or address chosen by IdentifyBySN.
        /// DeleteEquipment decrements the ControlKey counters only when it finds an entry here.
        /// </summary>
        List<OpcEquipment> m_OpcEquipmentListSave = new List<OpcEquipment>();
        #endregion

        #region Events
        /// <summary>
        /// Connexion requested by a client (equipment node has not to be identified)
        /// </summary>
        public event EventHandler<ConnexionAskedEventArgs> ConnexionAsked;
        /// <summary>
        /// Operating parameters requested by a client
        /// </summary>
        public event EventHandler<ConnexionAskedEventArgs> ExploitationParametersAsked;
        /// <summary>
        /// Order received from OPC client (equipment node has to be identified)
        /// </summary>
        public event EventHandler<WriteValueEventArgs> OrderAsked;

        /// <summary>
        /// Configuration read requested by a client
        /// </summary>
        public event EventHandler<ConnexionAskedEventArgs> ConfigurationReadAsked;

        /// <summary>
        /// Historical items subscription changed
        /// </summary>
        public event EventHandler<HistoricalItemSubscriptionEventArgs> HistoricalItemSubscriptionChanged;

        #endregion

        #region Public methods
        /// <summary>
        /// Node manager constructor
        /// </summary>
        /// <param name="server">The server</param>
        public GaldabexUANodeManager(ServerManager server, bool p_CfgError, int p_HistoNotifDelay, bool p_IdentifyBySerialNumber, IList<OpcClient> authorizedClients, int saveContextDelay, bool p_CfgReceived) : base(server)
        {
            // Each flag is stored together with its update time, so reads of Global.CfgError and
            // Global.CfgReceived carry the construction time until the matching setter is called.
            Global.CfgError = p_CfgError;
            m_CfgErrorUpdateDate = DateTime.UtcNow;
            Global.CfgReceived = p_CfgReceived;
            m_CfgReceivedUpdateDate = DateTime.UtcNow;
            // Fixed for the whole lifetime of the manager; changing it afterwards would make
            // lookups use a different key from the one the datasources were registered under.
            IdentifyBySN = p_IdentifyBySerialNumber;
            HistoNotifDelay = p_HistoNotifDelay;
            SaveContextDelay = saveContextDelay;
            // ToList throws ArgumentNullException when authorizedClients is null, so the
            // constructor requires a list, even an empty one.
            m_ClientsList = authorizedClients.ToList();
            // All three events start unsignalled, so the first wait in each worker thread blocks
            // for its full timeout unless Shutdown sets the event.
            m_eventHistoNotifDelay = new AutoResetEvent(false);
            m_saveContextManualResetEvent = new ManualResetEvent(false);
            m_archiveEvent = new AutoResetEvent(false);
            opcEquipmentManager = new OpcEquipmentManager();

            // Both threads are only created here. Startup starts them after the model is imported
            // and the fixed nodes exist, so neither thread runs against an empty address space.
            m_serializeManagerThread = new Thread(new ThreadStart(SaveContext));
            m_serializeManagerThreadStopRequest = false;
            m_ArchiveTh = new Thread(new ThreadStart(ArchivesDoWork));
            m_ArchiveStopRequest = false;
            m_ArchiveThIsRunning = false;
            m_ArchiveToPush = false;
            m_OpcEquipmentListSave = new List<OpcEquipment>();
        }

        /// <summary>
        /// Serialises every context once as soon as the thread starts, then again after each wait
        /// of SaveContextDelay minutes, and exits after the pass that follows Shutdown's stop
        /// request.
        /// </summary>
        private void SaveContext()
        {
            ContextManager.SerializeAllContext();
            while (m_serializeManagerThreadStopRequest == false)
            {
                // For example a delay of 10 minutes gives 10 * 60 * 1000 = 600000 ms. Shutdown's
                // Set ends the wait early, which triggers the final serialisation below.
                m_saveContextManualResetEvent.WaitOne(SaveContextDelay * 60 * 1000);
                //ecriture des variables archivees sur disque
                ContextManager.SerializeAllContext();
            }
        }

        /// <summary>
        /// Each pass walks every datasource of every equipment and dequeues at most one historical
        /// value from each. A datasource holding N queued values therefore needs N passes; with
        /// HistoNotifDelay 500 and 4 queued values, that takes about 2 s.
        /// </summary>
        private void ArchivesDoWork()
        {
            // Raised before the first check of the stop flag, so Shutdown's polling loop sees the
            // thread as running for as long as it can still notify.
            m_ArchiveThIsRunning = true;
            while (m_ArchiveStopRequest == false)
            {
                // While refusal is on, the queues are left untouched and the loop only waits; the
                // queued values are delivered once SetHistoricalRefusal(false) is called.
                if (m_HistoricRefusal == false)
                {
                    int nbNotified = 0;
                    // Count is read again on each iteration, so datasource lists registered by
                    // AddEquipment during a pass are picked up in that same pass.
                    for (int i = 0; i < opcEquipmentManager.OpcValueDataSourceList.Count; i++)
                    {
                        OpcValueDataSource opcValueDataSource = opcEquipmentManager.OpcValueDataSourceList[i];
                        for (int j = 0; j < opcValueDataSource.DataSources.Count; j++)
                        {
                            ValueDataSource datasource = opcValueDataSource.DataSources[j];
                            if (datasource.ConstainsHistoricalValue())
                            {
                                // Only called after ConstainsHistoricalValue returns true, so a
                                // dequeue on an empty queue is never attempted here.
                                HistoricalValue histoValue = datasource.DequeueHistoricalValue();
                                // The historical timestamp becomes the source timestamp, so
                                // subscribers see when the value was measured.
                                datasource.SetValue(histoValue.HValue, histoValue.TimeStamp);
                                // Set after SetValue so the server timestamp marks the moment of
                                // delivery, not the measurement time.
                                datasource.ServerTimestamp = DateTime.UtcNow;
                                // Only monitored items that are not disabled receive the value;
                                // ReportChange logs and returns when the datasource has no
                                // monitored items.
                                ReportChange(Server.DefaultRequestContext, datasource);
                                nbNotified++;

                                //Contexts are only modified when setting the time-stamped values.
                                ContextManager.UpdateEquipmentContext( histoValue.EquipmentName, histoValue.IdChannel, "HValue", histoValue.HValue, datasource.SourceTimestamp, datasource.ServerTimestamp, false, false);
                                LogHandler.Write(0, LOGID, string.Format("GaldabexUANodeManager\tTime-stamped value for equipment {1} channel {0}", histoValue.IdChannel, histoValue.Adress), "DebugFile", SeverityLevel.Debug);
                            }
                        }
                    }
                }
                // With HistoNotifDelay at 0 or below there is no wait, so the loop passes over all
                // datasources again immediately.
                if (HistoNotifDelay > 0)
                {
                    // Shutdown sets this event to end the current pause early while it waits for
                    // the queues to drain.
                    m_eventHistoNotifDelay.WaitOne(HistoNotifDelay);
                }
            }
            // Cleared on exit, which ends Shutdown's polling loop.
            m_ArchiveThIsRunning = false;
        }

        /// <summary>
        /// Node manager cleaning method
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Only the model flag and its timestamp change here; client reads of IP.Failed pick up the
        /// new time through ControlKeyCheck.
        /// </summary>
        public void SetIPValue(bool val)
        {
            IP.Failed = val;
            // DateTime.Now.ToUniversalTime gives the same instant as UtcNow, which the other
            // setters use.
            m_IpFailedUpdateDate = DateTime.Now.ToUniversalTime();

        }
        /// <summary>
        /// Reads of Global.CfgError report the time set here as both their server and source
        /// timestamps.
        /// </summary>
        public void SetGlobalErrorValue(bool val)
        {
            Global.CfgError = val;
            m_CfgErrorUpdateDate = DateTime.UtcNow;

        }

        /// <summary>
        /// Reads of Global.CfgReceived report the time set here as both their server and source
        /// timestamps.
        /// </summary>
        public void SetGlobalReceivedValue(bool val)
        {
            Global.CfgReceived = val;
            m_CfgReceivedUpdateDate = DateTime.UtcNow;

        }

        /// <summary>
        /// Hands the session id string to OpcEquipmentManager, which holds the datasources and
        /// their monitored items.
        /// </summary>
        public void RemoveMonitoredItemsForClient(string sSessionId)
        {
            opcEquipmentManager.RemoveMonitoredItemsForClient(sSessionId);
        }

        /// <summary>
        /// Startup of the nodes manager
        /// </summary>
        public override void Startup()
        {
            // Any failure in this sequence is logged with its message and replaced by a plain
            // Exception, so callers see neither the original type nor its stack.
            try
            {
                LogHandler.Write(0, LOGID, "Starting...", "DebugFile", SeverityLevel.Info);

                // Instance and type node ids are both built from this one namespace URI, so the
                // TypeDefinitionId values used when creating objects resolve against the imported
                // model.
                InstanceNamespaceIndex = AddNamespaceUri("http://galdabex/Lansario/STFOpcModel/");
                TypeNamespaceIndex = AddNamespaceUri("http://galdabex/Lansario/STFOpcModel/");

                LogHandler.Write(0, LOGID, "Loading the GaldabexUA Model...", "DebugFile", SeverityLevel.Info);
                // The nodeset is loaded from the executing assembly before base.Startup and before
                // any object is created, because every CreateObject call here uses its type
                // definitions.
                ImportUaNodeset(Assembly.GetExecutingAssembly(), @"stfopcmodel.xml");
                base.Startup();

                LogHandler.Write(0, LOGID, "Adding ControlKey...", "DebugFile", SeverityLevel.Debug);
                // The three fixed objects are created before the threads start, so their links to
                // the C# models exist before any client activity.
                AddControlKey();
                LogHandler.Write(0, LOGID, "Adding Global...", "DebugFile", SeverityLevel.Debug);
                AddGlobal();
                LogHandler.Write(0, LOGID, "Adding IP...", "DebugFile", SeverityLevel.Debug);
                AddIP();
                // The ControlKey counters are unchanged since construction, so reads of them carry
                // the startup time until AddEquipment or DeleteEquipment refreshes it.
                m_ControlKeyUpdateDate = DateTime.Now.ToUniversalTime();

                // The archive thread starts before the context thread, and the context thread's
                // first act is a full serialisation.
                m_ArchiveTh.Start();

                m_serializeManagerThread.Start();
            }
            catch (Exception e)
            {
                // Only the message of the original exception is kept, in the debug log.
                LogHandler.Write(0, LOGID, "Failed to start GaldabexUANodeManager " + e.Message, "DebugFile", SeverityLevel.Info);
                throw new Exception("Failed to start GaldabexUANodeManager");
            }
            // Reached only when no exception was thrown above.
            LogHandler.Write(0, LOGID, "Started OK", "DebugFile", SeverityLevel.Info);

        }

        /// <summary>
        /// Control key node initialization
        /// </summary>
        void AddControlKey()
        {
            // add an object
            CreateObjectSettings settings = new CreateObjectSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder,
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                RequestedNodeId = new NodeId("ControlKey", InstanceNamespaceIndex),
                BrowseName = new QualifiedName("ControlKey", InstanceNamespaceIndex),
                TypeDefinitionId = new NodeId(1009u, TypeNamespaceIndex),
                ParentAsOwner = true //DO NOT CHANGE OTHERWISE THE NODES ARE MODIFIABLE BY THE CLIENTS
            };

            // The object is created under the Objects folder with ParentAsOwner set. Linking it to
            // ControlKey means the counter changes made by AddEquipment and DeleteEquipment are
            // what clients read, while ControlKeyCheck supplies the timestamps.
            ObjectNode objectNode = CreateObject(Server.DefaultRequestContext, settings);

            // Associate the new object to GaldabexControlKey c#
            LinkModelToNode(objectNode.NodeId, ControlKey);
        }

        /// <summary>
        /// Global node initialization
        /// </summary>
        void AddGlobal()
        {
            // add an object
            CreateObjectSettings settings = new CreateObjectSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder,
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                RequestedNodeId = new NodeId("Global", InstanceNamespaceIndex),
                BrowseName = new QualifiedName("Global", InstanceNamespaceIndex),
                TypeDefinitionId = new NodeId(1010u, TypeNamespaceIndex),
                ParentAsOwner = true //DO NOT CHANGE OTHERWISE THE NODES ARE MODIFIABLE BY THE CLIENTS
             };
            // Linked below to the Global instance, whose CfgError and CfgReceived flags are
            // changed by the constructor and by the two global setters.
            ObjectNode objectNode = CreateObject(Server.DefaultRequestContext, settings);

            // Associate the new object to GaldabexGlobal c#
            LinkModelToNode(objectNode.NodeId, Global);
        }

        /// <summary>
        /// IP node initialization
        /// </summary>
        void AddIP()
        {
            // add an object
            CreateObjectSettings settings = new CreateObjectSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder,
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                RequestedNodeId = new NodeId("IP", InstanceNamespaceIndex),
                BrowseName = new QualifiedName("IP", InstanceNamespaceIndex),
                TypeDefinitionId = new NodeId(1011u, TypeNamespaceIndex),
                ParentAsOwner = true //DO NOT CHANGE OTHERWISE THE NODES ARE MODIFIABLE BY THE CLIENTS
             };
            // The object is created before IP.Failed is set, and the flag is set before the link.
            ObjectNode objectNode = CreateObject(Server.DefaultRequestContext, settings);

            // The IP state starts as failed, with a matching timestamp, until SetIPValue(false) is
            // called.
            IP.Failed = true;
            m_IpFailedUpdateDate = DateTime.Now.ToUniversalTime();

            // Associate the new object to GaldabexIP c#
            LinkModelToNode(objectNode.NodeId, IP);
        }

        /// <summary>
        /// Delete a datalogger node
        /// </summary>
        /// <param name="equipment">The equipment to delete</param>
        public void DeleteEquipment(OpcEquipment equipment)
        {
            //Deleting Equipment node recursively
            NodeId nodeToDelete = new NodeId(equipment.Name, InstanceNamespaceIndex);
            // The true argument asks for the equipment node to be deleted together with the
            // channel nodes beneath it.
            DeleteNode(Server.DefaultRequestContext, nodeToDelete, true);

            // Datasources are removed under the key chosen by IdentifyBySN, always together with
            // the equipment name.
            lock (m_datasources_lock)
            {
                if (IdentifyBySN == true)
                {
                    opcEquipmentManager.RemoveDataSourceFromSerialNumberAndName(equipment.General_SerialNumber, equipment.Name);
                }
                else
                {
                    opcEquipmentManager.RemoveDataSourceFromAddressAndName(equipment.General_Address, equipment.Name);
                }
            }
            // The channel contexts are deleted first and the equipment's context is then
            // serialised, so the saved file reflects the removal at once.
            ContextManager.DeleteChannelContext(equipment.Name, equipment);
            ContextManager.SerializeCtx(equipment.Name);


            OpcEquipment opcEquipment = null; 
            // Looks up the saved definition so the ControlKey counters change only for equipment
            // that was actually recorded.
            if( IdentifyBySN == true)
                opcEquipment = m_OpcEquipmentListSave.FirstOrDefault(x => (x.General_SerialNumber == equipment.General_SerialNumber && x.Name == equipment.Name));
            else
                opcEquipment = m_OpcEquipmentListSave.FirstOrDefault(x => (x.General_Address == equipment.General_Address && x.Name == equipment.Name));

            //sa pose problème au court du dévelopement. Lors d ajout du métier, l'équipement peut avoir été supprimé avant
            if (opcEquipment != null)
            {
                // Equipment whose General_Type is "DL" decrements the datalogger count; any other
                // value decrements the RTU count. Neither count goes below 0, so for example a
                // datalogger count of 0 stays 0.
                if (equipment.General_Type == "DL")
                {
                    if (ControlKey.NumberOfDataLogger>0)
                        ControlKey.NumberOfDataLogger--;
                } else
                {
                    if (ControlKey.NumberOfTelecontrolRTU > 0)
                        ControlKey.NumberOfTelecontrolRTU--;
                }
                // The ControlKey timestamp is refreshed so reads of the counters carry the time of
                // this change.
                m_ControlKeyUpdateDate = DateTime.Now.ToUniversalTime();
                // Removing the saved entry means a second DeleteEquipment for the same equipment
                // leaves the counters untouched.
                m_OpcEquipmentListSave.Remove(opcEquipment);
            }
        }

        /// <summary>
        /// Update a datalogger information (add or delete a channel)
        /// </summary>
        /// <param name="equipment"></param>
        public List<ValueDataSource> UpdateEquipment(OpcEquipment equipment)
        {
            // Collects only the datasources created for channels that changed. It stays empty when
            // the equipment has no saved definition. These datasources are returned but not passed
            // to OpcEquipmentManager inside this method.
            List<ValueDataSource> listOfDataSource = new List<ValueDataSource>();

            OpcEquipment opcEquipment = null; 
            if( IdentifyBySN == true)
                opcEquipment = m_OpcEquipmentListSave.FirstOrDefault(x => (x.General_SerialNumber == equipment.General_SerialNumber && x.Name == equipment.Name));
            else
                opcEquipment = m_OpcEquipmentListSave.FirstOrDefault(x => (x.General_Address == equipment.General_Address && x.Name == equipment.Name));



            // An update is applied only when a saved definition exists to compare against;
            // otherwise the definition is just stored.
            if (opcEquipment != null)
            {
                //Adding equipment node
                CreateObjectSettings settings2 = new CreateObjectSettings
                {
                    ParentNodeId = ObjectIds.ObjectsFolder,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    RequestedNodeId = new NodeId(equipment.Name, InstanceNamespaceIndex),
                    BrowseName = new QualifiedName(equipment.Name, InstanceNamespaceIndex),
                    TypeDefinitionId = new NodeId((uint)equipment.OpcType, TypeNamespaceIndex),
                    ParentAsOwner = true //DO NOT CHANGE OTHERWISE THE NODES ARE MODIFIABLE BY THE CLIENTS
                 };

                // The settings object only supplies the equipment NodeId; no object is created
                // here, so the equipment node must already exist from AddEquipment.
                NodeId idEquipment = settings2.RequestedNodeId;

                // A channel counts as changed when no saved channel has the same Archiving,
                // ChannelType, Index, Name and ReadOnly. For each such channel its datasource and
                // the variables under its channel node are removed.
                foreach (Channel ch in equipment.Channels)
                {
                    if (opcEquipment.Channels.FirstOrDefault(x => (x.Archiving == ch.Archiving && x.ChannelType == ch.ChannelType && x.Index == ch.Index  && x.Name == ch.Name && x.ReadOnly == ch.ReadOnly)) == null)
                    {
                        lock (m_datasources_lock)
                        {
                            if (IdentifyBySN == true)
                            {
                                opcEquipmentManager.RemoveDataSourceFromSerialNumberAndChannel(equipment.General_SerialNumber, equipment.Name, ch.Index);
                            }
                            else
                            {
                                opcEquipmentManager.RemoveDataSourceFromAddressAndChannel(equipment.General_Address, equipment.Name, ch.Index);
                            }
                        }
                        // The node prefix is "L" or "N" for logic or other, followed by "I" or "O"
                        // for read-only or writable; for example a writable logic channel gives
                        // "LO" and type 1004.
                        string ReadOnly = ch.ChannelType == EnumChannelType.Logic ? "L" : "N";
                        ReadOnly += ch.ReadOnly ? "I" : "O";
                        // All four prefixes are covered below, so idType is always replaced before
                        // use.
                        uint idType = 0;
                        if (ReadOnly == "LI")
                        {
                            idType = 1003; // logical input channel type
                        }
                        else if (ReadOnly == "LO")
                        {
                            idType = 1004; // logical output channel type
                        }
                        else if (ReadOnly == "NI")
                        {
                            idType = 1008; // numerical input channel type
                        }
                        else if (ReadOnly == "NO")
                        {
                            idType = 1014; // numerical output channel type
                        }
                        // For channel index 7 with prefix "NI" this passes browse name "NI_0007"
                        // and display path "Name/NI_0007"; DeleteChannel turns the "/" into "." to
                        // locate the existing node.
                        DeleteChannel(ReadOnly + ch.Index.ToString("_0000"), equipment.Name + "/" + ReadOnly + "_" + ch.Index.ToString("0000"), idType, idEquipment, ch.Index, equipment.SiteNumber, equipment.Name, equipment.General_SerialNumber, ch.Archiving);
                    }
                }
                // Channels that match no saved channel, including those removed by the previous
                // loop, get fresh nodes.
                foreach (Channel ch in equipment.Channels)
                {
                    if (opcEquipment.Channels.FirstOrDefault(x => (x.Archiving == ch.Archiving && x.ChannelType == ch.ChannelType && x.Index == ch.Index  && x.Name == ch.Name && x.ReadOnly == ch.ReadOnly)) == null)
                    {
                        // Every changed channel has its datasource removed again right before
                        // AddChannel, so only the new datasources remain for that index.
                        lock (m_datasources_lock)
                        {
                            if (IdentifyBySN == true)
                            {
                                opcEquipmentManager.RemoveDataSourceFromSerialNumberAndChannel(equipment.General_SerialNumber, equipment.Name, ch.Index);
                            }
                            else
                            {
                                opcEquipmentManager.RemoveDataSourceFromAddressAndChannel(equipment.General_Address, equipment.Name, ch.Index);
                            }
                        }
                        string ReadOnly = ch.ChannelType == EnumChannelType.Logic ? "L" : "N";
                        ReadOnly += ch.ReadOnly ? "I" : "O";
                        uint idType = 0;
                        if (ReadOnly == "LI")
                        {
                            idType = 1003; // logical input channel type
                        }
                        else if (ReadOnly == "LO")
                        {
                            idType = 1004; // logical output channel type
                        }
                        else if (ReadOnly == "NI")
                        {
                            idType = 1008; // numerical input channel type
                        }
                        else if (ReadOnly == "NO")
                        {
                            idType = 1014; // numerical output channel type
                        }
                        // Channel nodes are rebuilt by AddChannel with the equipment address, and
                        // their datasources go into the returned list.
                        listOfDataSource.AddRange(AddChannel(ReadOnly + ch.Index.ToString("_0000"), equipment.Name + "/" + ReadOnly + "_" + ch.Index.ToString("0000"), idType, idEquipment, ch.Index, equipment.SiteNumber, equipment.General_Address, equipment.Name, equipment.General_SerialNumber, ch.Archiving));
                    }
                }

                // Only a time period whose Index is absent from the saved definition is handled,
                // and only its datasource is removed; no node is created or deleted for periods
                // here.
                foreach (TimePeriod timeperiod in equipment.TimePeriods)
                {
                    if (opcEquipment.TimePeriods.FirstOrDefault(x => (x.Index == timeperiod.Index)) == null)
                    {
                        lock (m_datasources_lock)
                        {
                            if (IdentifyBySN == true)
                            {
                                opcEquipmentManager.RemoveDataSourceFromSerialNumberAndTimePeriod(equipment.General_SerialNumber, equipment.Name, timeperiod.Index);
                            }
                            else
                            {
                                opcEquipmentManager.RemoveDataSourceFromAddressAndTimePeriod(equipment.General_Address, equipment.Name, timeperiod.Index);
                            }
                        }
                    }
                }
                // Same rule as time periods: a new index only loses any datasource registered
                // under it.
                foreach (UniversalPeriod universalperiod in equipment.UniversalPeriods)
                {
                    if (opcEquipment.UniversalPeriods.FirstOrDefault(x => (x.Index == universalperiod.Index)) == null)
                    {
                        lock (m_datasources_lock)
                        {
                            if (IdentifyBySN == true)
                            {
                                opcEquipmentManager.RemoveDataSourceFromSerialNumberAndUniversalPeriod(equipment.General_SerialNumber, equipment.Name, universalperiod.Index);
                            }
                            else
                            {
                                opcEquipmentManager.RemoveDataSourceFromAddressAndUniversalPeriod(equipment.General_Address, equipment.Name, universalperiod.Index);
                            }
                        }
                    }
                }

                //save equipment for future compare
                m_OpcEquipmentListSave.Remove(opcEquipment);
                // The new definition replaces the saved one, so the next UpdateEquipment compares
                // against it.
                m_OpcEquipmentListSave.Add(equipment);
            }
            else
            {
                // First sight of this equipment: it is stored as the baseline, no node changes,
                // and an empty list is returned.
                m_OpcEquipmentListSave.Add(equipment);
            }
            // Runs in both cases, so the contexts are rewritten even when only the baseline was
            // stored.
            ContextManager.DeleteChannelContext(equipment.Name, equipment);
            ContextManager.SerializeCtx(equipment.Name);

            return listOfDataSource;
        }

        /// <summary>
        /// Add a datalogger node
        /// </summary>
        /// <param name="p_Equipment"></param>
        public List<ValueDataSource> AddEquipment(OpcEquipment p_Equipment)
        {
            // Filled in the order the datasources are built: equipment-level properties first,
            // then channels, then periods. The same list is registered with OpcEquipmentManager
            // and returned.
            List<ValueDataSource> listOfDataSource = new List<ValueDataSource>();
            // Creates the manager entry first, so that AddDataSourceList at the end has an entry
            // for this equipment.
            opcEquipmentManager.CreateNewEntry(p_Equipment);

            OpcEquipment opcEquipment = null; 
            if( IdentifyBySN == true)
                opcEquipment = m_OpcEquipmentListSave.FirstOrDefault(x => (x.General_SerialNumber == p_Equipment.General_SerialNumber && x.Name == p_Equipment.Name));
            else
                opcEquipment = m_OpcEquipmentListSave.FirstOrDefault(x => (x.General_Address == p_Equipment.General_Address && x.Name == p_Equipment.Name));

            // An existing saved definition is kept, not replaced; only UpdateEquipment replaces
            // it.
            if (opcEquipment == null)
                m_OpcEquipmentListSave.Add(p_Equipment);

            // Fixed default date. It is given to every datasource built here so the checks below
            // can tell whether a saved context supplied a timestamp.
            DateTime date = new DateTime(2000, 1, 1, 0, 0, 0);
            //Object creation
            //creating the node
            CreateObjectSettings settings2 = new CreateObjectSettings
            {
                ParentNodeId = ObjectIds.ObjectsFolder,
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                RequestedNodeId = new NodeId(p_Equipment.Name, InstanceNamespaceIndex),
                BrowseName = new QualifiedName(p_Equipment.Name, InstanceNamespaceIndex),
                TypeDefinitionId = new NodeId((uint)p_Equipment.OpcType, TypeNamespaceIndex),
                ParentAsOwner = true //DO NOT CHANGE OTHERWISE THE NODES ARE MODIFIABLE BY THE CLIENTS
            };

            NodeId idEquipment = settings2.RequestedNodeId;
            // A CreateObject failure is only logged; the method goes on and reads the node with
            // this id from memory.
            try
            {
                CreateObject(Server.DefaultRequestContext, settings2);
            }
            catch (Exception e)
            {
                LogHandler.Write(0, 0, e.Message, "DebugFile", SeverityLevel.Debug);
            }
            VariableNode variableNode;
            ObjectNode objectNode;
            ValueDataSource myDatasource;
            object val;
            string name;
            PropertyInfo property;
            CurrentState currentState;
            DataSourceAddress newAdress1;

            //datalogger or telecontrol rtu
            foreach (ReferenceNode myReferenceNode in FindInMemoryNode(idEquipment).FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, Server.TypeManager))
            {
                Node node = FindInMemoryNode((NodeId)myReferenceNode.TargetId);
                variableNode = node as VariableNode;
                objectNode = node as ObjectNode;
                myDatasource = null;
                val = null;
                property = null;
                if (variableNode != null)
                {
                    // A "/" in the browse name becomes "_" in the property name looked up by
                    // reflection.
                    property = p_Equipment.GetType().GetProperty(variableNode.BrowseName.Name.ToString().Replace("/", "_"));
                }
                else if (objectNode != null)
                {
                    foreach (ReferenceNode refNode in objectNode.FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, Server.TypeManager))
                    {
                        VariableNode nodeRef = FindInMemoryNode((NodeId)refNode.TargetId) as VariableNode;
                        // For example an object displayed as "Connection" with a child
                        // "MaxConnection" gives "Connection_MaxConnection", the MAXCONNECTION_NODE
                        // name that Write handles specially.
                        name = (objectNode.DisplayName.Text + "_" + nodeRef.DisplayName.Text).Replace("/", "_");

                        property = p_Equipment.GetType().GetProperty(name);
                        if (property != null)
                        {
                            val = property.GetValue(p_Equipment);
                            // A property that returns null (no address or serial number yet) is
                            // logged and served as an empty value.
                            LogHandler.Write(0, LOGID, name + " " + nodeRef.DisplayName.Text.Replace("/", "_") + " " + Convert.ToString(val), "DebugFile", SeverityLevel.Debug);
                        }
                        else
                        {
                            LogHandler.Write(0, LOGID, "No value for " + nodeRef.DisplayName.Text.Replace(" / ", "_"), "DebugFile", SeverityLevel.Debug);
                        }
                        // The datasource class is chosen by comparing the numeric DataType
                        // identifier with the BuiltInType value, so each variable's datasource
                        // type matches its declared type.
                        if ((uint)nodeRef.DataType.Identifier == (uint)BuiltInType.Boolean)
                        {
                            // The cast to bool? lets a null property value become a null logical
                            // value instead of throwing.
                            myDatasource = new LogicalDataSource((bool?)val)
                            {
                                TypeInfo = new TypeInfo(nodeRef.DataType, nodeRef.ValueRank, Server.TypeManager),
                            };
                        }
                        else if ((uint)nodeRef.DataType.Identifier == (uint)BuiltInType.UInt64)
                        {
                            // The value is parsed from its string form; for example "12345" gives
                            // 12345, while null or non-numeric text gives 0.
                            myDatasource = new UInt64DataSource(UInt64.TryParse(Convert.ToString(val), out ulong serialNumber) ? serialNumber : 0UL)
                            {
                                TypeInfo = new TypeInfo(nodeRef.DataType, nodeRef.ValueRank, Server.TypeManager)
                            };
                        }
                        else if ((uint)nodeRef.DataType.Identifier == (uint)BuiltInType.Double)
                        {
                            // Unboxing needs the property to return a boxed double; null or
                            // another numeric type throws, and nothing in this method catches it.
                            myDatasource = new NumericalDataSource((double)val)
                            {
                                TypeInfo = new TypeInfo(nodeRef.DataType, nodeRef.ValueRank, Server.TypeManager)
                            };
                        }
                        else if ((uint)nodeRef.DataType.Identifier == (uint)BuiltInType.UInt16)
                        {
                            // Like the double case, this unboxing needs a boxed UInt16.
                            myDatasource = new UInt16DataSource((UInt16)val)
                            {
                                TypeInfo = new TypeInfo(nodeRef.DataType, nodeRef.ValueRank, Server.TypeManager)
                            };
                        }
                        else if ((uint)nodeRef.DataType.Identifier == (uint)BuiltInType.String)
                        {
                            // Convert.ToString returns an empty string for null, so a missing
                            // value becomes "".
                            myDatasource = new StringDataSource(Convert.ToString(val))
                            {
                                TypeInfo = new TypeInfo(nodeRef.DataType, nodeRef.ValueRank, Server.TypeManager)
                            };
                        }
                        else if ((uint)nodeRef.DataType.Identifier == (uint)BuiltInType.DateTime)
                        {
                            // Needs a boxed DateTime; null throws here.
                            myDatasource = new DateTimeDataSource((DateTime)val)
                            {
                                TypeInfo = new TypeInfo(nodeRef.DataType, nodeRef.ValueRank, Server.TypeManager)
                            };
                        }
                        else
                        {
                            // Variables of any other type get no datasource and keep their native
                            // value; the rest of the group is still processed.
                            LogHandler.Write(0, LOGID, "Unknown type for " + name, "DebugFile", SeverityLevel.Info);
                            continue;
                        }
                        myDatasource.BrowseName = nodeRef.DisplayName.Text;
                        myDatasource.NodeName = name;
                        // These fields let the manager and the Push methods find this datasource
                        // by station, name or serial number.
                        myDatasource.SerialNumber = p_Equipment.General_SerialNumber;
                        myDatasource.IdStation = p_Equipment.SiteNumber;
                        myDatasource.VariableName = name;
                        myDatasource.StationName = p_Equipment.Name;
                        myDatasource.StationAddress = p_Equipment.General_Address;
                        // Both timestamps start at the default date, the marker the restore logic
                        // below checks for.
                        myDatasource.SourceTimestamp = date;
                        myDatasource.ServerTimestamp = date;

                        currentState = null;
                        // The saved context is looked up by equipment name, index, property name
                        // and the two period flags; myDatasource.Index is not assigned in this
                        // method before the lookup.
                        currentState = ContextManager.GetSavedContext(p_Equipment.Name, myDatasource.Index, name, name.Contains("TimePeriod"), name.Contains("UniversalPeriod") );
                        if (currentState != null && currentState.Value != null)
                        {
                            DateTime ts = currentState.SourceTimeStamp;
                            // For Connection_ and General_ properties a default source time falls
                            // back to the saved server time, then to now. For example, a default
                            // source time with a saved server time T gives ts = T.
                            if (name.Contains("Connection_") || name.Contains("General_"))
                            {
                                if (ts.Equals(date))
                                {
                                    ts = currentState.ServerTimeStamp;
                                }
                                if (ts.Equals(date))
                                {
                                    ts = DateTime.UtcNow;
                                }
                                // The server timestamp still holds the default set above at this
                                // point, so it always takes ts here.
                                if (myDatasource.ServerTimestamp.Equals(date))
                                {
                                    myDatasource.ServerTimestamp = ts;
                                }
                            }

                            Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [AddChannel] Initialisation du noeud " + myDatasource.NodeName + " avec la valeur " + (currentState.Value.ToString()));
                            // For other properties ts is the saved source timestamp as it is, even
                            // when that is the default date.
                            myDatasource.SetValue(currentState.Value, ts);
                        }
                        else if (name.Contains("Connection_") || name.Contains("General_"))
                        {
                            //ultimate default value.
                            myDatasource.SourceTimestamp = DateTime.UtcNow;
                            // Without a saved value, connection and general properties get current
                            // timestamps instead of the default date.
                            myDatasource.ServerTimestamp = DateTime.UtcNow;
                        }

                        //not in ctx
                        if (name.Contains("ConfigurationRead") && p_Equipment.Connection_ConfigurationRead == true)
                        {
                            // The equipment's own ConfigurationRead flag overrides any restored
                            // context value, and its timestamp is set to now.
                            myDatasource.SetValue((bool)true, DateTime.UtcNow);
                        }

                        // Equipment-level datasources are addressed with channel index 0, the
                        // index that PushPropertyValue uses to find them.
                        newAdress1 = new DataSourceAddress(myDatasource, p_Equipment.General_Address, p_Equipment.Name, 0, p_Equipment.General_SerialNumber);
                        listOfDataSource.Add(myDatasource);
                        // Read, Write and the monitoring overrides go from the node handle to this
                        // VariableNode and take this DataSourceAddress from its UserData.
                        nodeRef.UserData = newAdress1;

                        // Registers the address with the SDK for the child variable's node id.
                        SetVariableConfiguration((NodeId)refNode.TargetId, new QualifiedName(nodeRef.DisplayName.ToString(), TypeNamespaceIndex), 3u, newAdress1);

                        LogHandler.Write(0, LOGID, "Equipment " + p_Equipment.Name + " / Adding property " + name, "DebugFile", SeverityLevel.Debug);

                        // The restored or default state is written back to the context, so the
                        // next serialisation includes it.
                        ContextManager.UpdateEquipmentContext(p_Equipment.Name, myDatasource.Index, myDatasource.VariableName, myDatasource.Read().Value, myDatasource.SourceTimestamp, myDatasource.ServerTimestamp, name.Contains("TimePeriod"), name.Contains("UniversalPeriod"));
                    }
                    // The group object itself gets no datasource; only its child variables do.
                    continue;
                }
                // Direct-variable path: same lookup and type dispatch as the group path, named
                // after the variable's display name.
                if (property != null)
                {
                    val = property.GetValue(p_Equipment);

                    LogHandler.Write(0, LOGID, (variableNode.DisplayName.Text.Replace("/", "_")) + " " + Convert.ToString(val), "DebugFile", SeverityLevel.Debug);
                }
                else
                {
                    LogHandler.Write(0, LOGID, (variableNode.DisplayName.Text.Replace(" / ", "_")) ?? "", "DebugFile", SeverityLevel.Debug);
                }

                if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.Boolean)
                {
                    myDatasource = new LogicalDataSource((bool?)val)
                    {
                        TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager),
                    };
                }
                else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.UInt64)
                {
                    myDatasource = new UInt64DataSource(UInt64.TryParse(Convert.ToString(val), out ulong serialNumber) ? serialNumber : 0UL)
                    {
                        TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager)
                    };
                }
                else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.Double)
                {
                    myDatasource = new NumericalDataSource((double)val)
                    {
                        TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager)
                    };
                }
                else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.UInt16)
                {
                    myDatasource = new UInt16DataSource((UInt16)val)
                    {
                        TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager)
                    };
                }
                else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.String)
                {
                    myDatasource = new StringDataSource(Convert.ToString(val))
                    {
                        TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager)
                    };
                }
                else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.DateTime)
                {
                    myDatasource = new DateTimeDataSource((DateTime)val)
                    {
                        TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager)
                    };
                }
                else
                {
                    // Unlike the group path, an unsupported type is skipped here without a log
                    // line.
                    continue;
                }
                myDatasource.BrowseName = variableNode.DisplayName.Text;
                // NodeName keeps the "_" form of the display name; Write matches names such as
                // AskedPrimary against it.
                myDatasource.NodeName = variableNode.DisplayName.Text.Replace("/", "_");
                myDatasource.SerialNumber = p_Equipment.General_SerialNumber;
                myDatasource.IdStation = p_Equipment.SiteNumber;
                myDatasource.VariableName = variableNode.DisplayName.Text.Replace("/", "_");
                myDatasource.StationName = p_Equipment.Name;
                myDatasource.StationAddress = p_Equipment.General_Address;
                myDatasource.SourceTimestamp = date;
                myDatasource.ServerTimestamp = date;


                currentState = null;
                // The direct path restores the saved source timestamp without the
                // Connection_/General_ fallbacks used for grouped properties.
                currentState = ContextManager.GetSavedContext(p_Equipment.Name, myDatasource.Index, variableNode.DisplayName.Text, variableNode.DisplayName.Text.Contains("TimePeriod"), variableNode.DisplayName.Text.Contains("UniversalPeriod")); 
                if (currentState != null && currentState.Value != null)
                {
                    Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [AddChannel] Initialisation du noeud " + myDatasource.NodeName + " avec la valeur " + (currentState.Value.ToString()));
                    // SetValue receives the saved source timestamp, which may be the default date.
                    myDatasource.SetValue(currentState.Value, currentState.SourceTimeStamp);
                }

                //add usedata to each datatype 
                newAdress1 = new DataSourceAddress(myDatasource, p_Equipment.General_Address, p_Equipment.Name, 0, p_Equipment.General_SerialNumber);
                // Added to the same list as the grouped datasources, so the registration at the
                // end covers both.
                listOfDataSource.Add(myDatasource);
                // Same binding as the group path, so client operations on this variable reach
                // myDatasource.
                variableNode.UserData = newAdress1;

                // Registers the address with the SDK for this direct variable's node id.
                SetVariableConfiguration((NodeId)myReferenceNode.TargetId, new QualifiedName(variableNode.DisplayName.ToString(), TypeNamespaceIndex), 3u, newAdress1);

                LogHandler.Write(0, LOGID, "Equipment " + p_Equipment.Name + " / Adding property " + myDatasource.VariableName, "DebugFile", SeverityLevel.Debug);

                // Stores the current state under VariableName, the underscored name.
                ContextManager.UpdateEquipmentContext(p_Equipment.Name, myDatasource.Index, myDatasource.VariableName, myDatasource.Read().Value, myDatasource.SourceTimestamp, myDatasource.ServerTimestamp, variableNode.DisplayName.Text.Contains("TimePeriod"), variableNode.DisplayName.Text.Contains("UniversalPeriod"));
            }

            // RTUs get channels, then TimePeriod objects of type 1015 and UniversalPeriod objects
            // of type 1016. Equipment of any type other than 1013 or 1007 gets no channel nodes
            // and leaves the counters unchanged.
            if (p_Equipment.OpcType == 1013) // telecontrol RTU type
            {
                // Times the channel creation only; the elapsed milliseconds and channel count go
                // to the debug log.
                DateTime timeStart = DateTime.Now;
                //datalogger or telecontrol rtu
                foreach (Channel channel in p_Equipment.Channels.ToList<Channel>())
                {
                    string ReadOnly = channel.ChannelType == EnumChannelType.Logic ? "L" : "N";
                    ReadOnly += channel.ReadOnly ? "I" : "O";
                    uint idType = 0;
                    if (ReadOnly == "LI")
                    {
                        idType = 1003; // logical input channel type
                    }
                    else if (ReadOnly == "LO")
                    {
                        idType = 1004; // logical output channel type
                    }
                    else if (ReadOnly == "NI")
                    {
                        idType = 1008; // numerical input channel type
                    }
                    else if (ReadOnly == "NO")
                    {
                        idType = 1014; // numerical output channel type
                    }
                    listOfDataSource.AddRange(AddChannel(ReadOnly + channel.Index.ToString("_0000"), p_Equipment.Name + "/" + ReadOnly + "_" + channel.Index.ToString("0000"), idType, idEquipment, channel.Index, p_Equipment.SiteNumber, p_Equipment.General_Address, p_Equipment.Name, p_Equipment.General_SerialNumber, channel.Archiving));
                }

                DateTime timeEnd = DateTime.Now;
                LogHandler.Write(0, LOGID, string.Format("GaldabexUANodeManager\tDelay for add: {0}: {1} ms", p_Equipment.Channels.Count, (timeEnd - timeStart).TotalMilliseconds), "DebugFile", SeverityLevel.Debug);


                foreach (TimePeriod timeperiod in p_Equipment.TimePeriods.ToList<TimePeriod>())
                {
                    // For index 2 this creates "TimePeriod_0002" with node id
                    // "Name.TimePeriod_0002". Archiving is passed as true, so the period keeps its
                    // HValue variable.
                    listOfDataSource.AddRange(AddChannel("TimePeriod" + timeperiod.Index.ToString("_0000"), p_Equipment.Name + "/TimePeriod_" + timeperiod.Index.ToString("0000"), 1015u, idEquipment, timeperiod.Index, p_Equipment.SiteNumber, p_Equipment.General_Address, p_Equipment.Name, p_Equipment.General_SerialNumber, true));
                }
                foreach (UniversalPeriod universalperiod in p_Equipment.UniversalPeriods.ToList<UniversalPeriod>())
                {
                    // Same naming for universal periods; for example index 2 gives
                    // "UniversalPeriod_0002".
                    listOfDataSource.AddRange(AddChannel("UniversalPeriod" + universalperiod.Index.ToString("_0000"), p_Equipment.Name + "/UniversalPeriod_" + universalperiod.Index.ToString("0000"), 1016u, idEquipment, universalperiod.Index, p_Equipment.SiteNumber, p_Equipment.General_Address, p_Equipment.Name, p_Equipment.General_SerialNumber, true));
                }

                // Incremented on every call for this type; DeleteEquipment is the only place in
                // this class that decrements it.
                ControlKey.NumberOfTelecontrolRTU++;
                m_ControlKeyUpdateDate = DateTime.Now.ToUniversalTime();
            }
            else if (p_Equipment.OpcType == 1007) // datalogger type
            {
                // Dataloggers get channel nodes only: no time periods or universal periods.
                foreach (Channel channel in p_Equipment.Channels)
                {
                    string ReadOnly = channel.ChannelType == EnumChannelType.Logic ? "L" : "N";
                    ReadOnly += channel.ReadOnly ? "I" : "O";
                    uint idType = 0;
                    if (ReadOnly == "LI")
                    {
                        idType = 1003; // logical input channel type
                    }
                    else if (ReadOnly == "LO")
                    {
                        idType = 1004; // logical output channel type
                    }
                    else if (ReadOnly == "NI")
                    {
                        idType = 1008; // numerical input channel type
                    }
                    else if (ReadOnly == "NO")
                    {
                        idType = 1014; // numerical output channel type
                    }
                    listOfDataSource.AddRange(AddChannel(ReadOnly + channel.Index.ToString("_0000"), p_Equipment.Name + "/" + ReadOnly + "_" + channel.Index.ToString("0000"), idType, idEquipment, channel.Index, p_Equipment.SiteNumber, p_Equipment.General_Address, p_Equipment.Name, p_Equipment.General_SerialNumber, channel.Archiving));
                }
                // The timestamp is refreshed so reads of NumberOfDataLogger carry the time of this
                // addition.
                ControlKey.NumberOfDataLogger++;
                m_ControlKeyUpdateDate = DateTime.Now.ToUniversalTime();
            }

            //linking semaphors.
            opcEquipmentManager.AddDataSourceList(listOfDataSource, p_Equipment);

            //Mise a jour des fichiers de contexte du datalogger
            ContextManager.SerializeCtx(p_Equipment.Name);

            // The caller receives the same datasources that were just registered with the manager
            // and serialised into the context.
            return listOfDataSource;
        }

        /// <summary>
        /// Push a node values
        /// </summary>
        /// <param name="p_NewValue">The new value</param>
        /// <param name="p_TimeStamp">The timestamp</param>
        /// <param name="p_Adress">The address of the node</param>
        public void PushPropertyValue(string p_EquipmentName, string p_Adress, string p_PropertyName, object p_NewValue, DateTime p_TimeStamp, string p_SN)
        {
            // Looks up the datasource with channel index 0, the index AddEquipment gives every
            // equipment-level datasource.
            ValueDataSource myDataSource = GetDataSource(p_Adress, p_SN, 0, p_PropertyName);
            if (myDataSource != null)
            {
                // Value, notification and context update happen together. If no datasource is
                // found the value is dropped, with only a debug log.
                myDataSource.SetValue(p_NewValue, p_TimeStamp);
                ReportChange(Server.DefaultRequestContext, myDataSource);
                // The context stores the caller's source timestamp and the current time as server
                // timestamp.
                ContextManager.UpdateEquipmentContext(p_EquipmentName, 0, p_PropertyName, p_NewValue, p_TimeStamp, DateTime.UtcNow, false, false);
                LogHandler.Write(0, LOGID, string.Format("Current value for equipment {1} property {0}", p_PropertyName, p_Adress), "DebugFile", SeverityLevel.Debug);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format("Datasource not found for information {0} equipment {1} ", p_PropertyName, p_Adress), "DebugFile", SeverityLevel.Debug);
            }
        }

        /// <summary>
        /// Push the value of a channel
        /// </summary>
        /// <param name="p_NewValue">The new value</param>
        /// <param name="p_TimeStamp">The timestamp</param>
        /// <param name="p_Adress">Equipment adress</param>
        /// <param name="p_IdChannel">The channel identifier</param>
        public void PushChannelValue(string p_EquipmentName, string p_Adress, string p_SN, int p_IdChannel, object p_NewValue, DateTime p_TimeStamp, bool p_PLLock = false, bool p_ForceBad = false)
        {
            // Channel values live in the "Value" variable of channel p_IdChannel, under the key
            // chosen by IdentifyBySN.
            ValueDataSource myDataSource = GetDataSource(p_Adress, p_SN, p_IdChannel, "Value");
            if (myDataSource != null)
            {
                myDataSource.SetValue(p_NewValue, p_TimeStamp);
                // Bad is applied after SetValue, so subscribers receive the new value flagged Bad.
                if (p_ForceBad == true)
                {
                    //Force bad status
                    myDataSource.Status = new StatusCode(StatusCodes.Bad);
                }
                ReportChange(Server.DefaultRequestContext, myDataSource);
                // The context stores the timestamps the datasource holds after SetValue.
                ContextManager.UpdateEquipmentContext(p_EquipmentName, p_IdChannel, "Value", p_NewValue, myDataSource.SourceTimestamp, myDataSource.ServerTimestamp, false, false);
                LogHandler.Write(0, LOGID, string.Format("Current value for equipment {1} channel {0}", p_IdChannel, p_Adress), "DebugFile", SeverityLevel.Debug);

                // The locked state is fused with the value
                myDataSource = GetDataSource(p_Adress, p_SN, p_IdChannel, "Locked");
                // Locked is updated only when Value was found, and is skipped for channels without
                // a Locked variable. A call that omits p_PLLock writes false.
                if (myDataSource != null)
                {
                    myDataSource.SetValue(p_PLLock, p_TimeStamp);
                    if (p_ForceBad == true)
                    {
                        //Force bad status
                        myDataSource.Status = new StatusCode(StatusCodes.Bad);
                    }
                    ReportChange(Server.DefaultRequestContext, myDataSource);
                    ContextManager.UpdateEquipmentContext(p_EquipmentName, p_IdChannel, "Locked", p_PLLock, myDataSource.SourceTimestamp, myDataSource.ServerTimestamp, false, false);
                }
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format("Datasource not found for information n°{0} equipment {1} S/N {2} ", p_IdChannel, p_Adress, p_SN), "DebugFile", SeverityLevel.Debug);
            }
        }

        /// <summary>
        /// Push the value of a time period
        /// </summary>
        /// <param name="p_NewValue">The new value</param>
        /// <param name="p_TimeStamp">The timestamp</param>
        /// <param name="p_Adress">Equipment adress</param>
        /// <param name="p_IdChannel">The information identifier in the dico</param>
        public void PushTimePeriod(string p_EquipmentName, string p_Adress, string p_SN, int p_IdChannel, object p_NewValue, DateTime p_TimeStamp, bool p_ForceBad = false)
        {
            // The period lookup also passes "TimePeriod", so this only finds time-period
            // datasources.
            ValueDataSource myDataSource = GetPeriodDataSource(p_Adress, p_SN, p_IdChannel, "Value", "TimePeriod");
            if (myDataSource != null)
            {
                // With p_ForceBad the stored value is kept and only the timestamps and status
                // change. The context update below still runs and stores p_NewValue.
                if (p_ForceBad == true)
                {
                    //Force bad status
                    myDataSource.SourceTimestamp = p_TimeStamp;
                    myDataSource.ServerTimestamp = p_TimeStamp;
                    myDataSource.Status = new StatusCode(StatusCodes.Bad);
                }
                else
                {
                    myDataSource.SetValue(p_NewValue, p_TimeStamp);
                }
                ReportChange(Server.DefaultRequestContext, myDataSource);
                // The flags true, false mark this context entry as a time period.
                ContextManager.UpdateEquipmentContext(p_EquipmentName, p_IdChannel, "TimePeriod", p_NewValue, p_TimeStamp, DateTime.UtcNow, true, false);
                LogHandler.Write(0, LOGID, string.Format("Current value for equipment {1} channel {0}", p_IdChannel, p_Adress), "DebugFile", SeverityLevel.Debug);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format("Datasource not found for information TimePeriod for equipment {0} ", p_Adress), "DebugFile", SeverityLevel.Debug);
            }
        }

        /// <summary>
        /// Push the value of a universal period
        /// </summary>
        /// <param name="p_NewValue">The new value</param>
        /// <param name="p_TimeStamp">The timestamp</param>
        /// <param name="p_Adress">Equipment adress</param>
        /// <param name="p_IdChannel">The information identifier in the dico</param>
        public void PushUniversalPeriod(string p_EquipmentName, string p_Adress, string p_SN, int p_IdChannel, object p_NewValue, DateTime p_TimeStamp, bool p_ForceBad = false)
        {
            // Same flow as PushTimePeriod, restricted to universal-period datasources.
            ValueDataSource myDataSource = GetPeriodDataSource(p_Adress, p_SN, p_IdChannel, "Value", "UniversalPeriod");
            if (myDataSource != null)
            {
                // With p_ForceBad the value is left as it is; only the timestamps and the Bad
                // status are set.
                if (p_ForceBad == true)
                {
                    //Force bad status
                    myDataSource.SourceTimestamp = p_TimeStamp;
                    myDataSource.ServerTimestamp = p_TimeStamp;
                    myDataSource.Status = new StatusCode(StatusCodes.Bad);
                }
                else
                {
                    myDataSource.SetValue(p_NewValue, p_TimeStamp);
                }
                ReportChange(Server.DefaultRequestContext, myDataSource);
                // The flags false, true mark this context entry as a universal period.
                ContextManager.UpdateEquipmentContext(p_EquipmentName, p_IdChannel, "UniversalPeriod", p_NewValue, p_TimeStamp, DateTime.UtcNow, false, true);
                LogHandler.Write(0, LOGID, string.Format("Current value for equipment {1} channel {0}", p_IdChannel, p_Adress), "DebugFile", SeverityLevel.Debug);
            }
            else
            {
                LogHandler.Write(0, LOGID, string.Format("Datasource not found for information UniversalPeriod for equipment {0} ", p_Adress), "DebugFile", SeverityLevel.Debug);
            }
        }

        /// <summary>
        /// Set whether the archiving device is refusing historical values
        /// </summary>
        /// <param name="historicalRefusal">Refusal state</param>
        public void SetHistoricalRefusal(bool historicalRefusal)
        {
            // Read by ArchivesDoWork on its next pass and by Shutdown's drain check.
            m_HistoricRefusal = historicalRefusal;
        }

        /// <summary>
        /// Push the value of an historical node
        /// </summary>
        /// <param name="p_HistoValueList">List of historical values</param>
        /// <param name="historicRefusal">Is the archiving device refusing historical values</param>
        public void PushHistoricalData(List<HistoricalValue> p_HistoValueList, bool historicRefusal)
        {
            // Stays raised for the whole batch, so Shutdown waits before deciding whether the
            // queues are empty.
            m_ArchiveToPush = true;
            // The refusal state is stored before any filtering, so the archive loop sees it even
            // when this batch is discarded.
            SetHistoricalRefusal(historicRefusal);

            LogHandler.Write(0, LOGID, string.Format("Retrieval of {0} time-stamped values from communication", p_HistoValueList.Count), "DebugFile", SeverityLevel.Debug);

            // Enumerates a copy because unmonitored values are removed from p_HistoValueList
            // during the loop. Afterwards the caller's list holds only the values that were not
            // dropped.
            List<HistoricalValue> listHistoValues = p_HistoValueList.ToList();
            //If the archiving device is not refusing the archives
            if (historicRefusal == false)
            {
                //For each value of the list
                foreach (HistoricalValue histoValue in listHistoValues)
                {
                    ValueDataSource myDatasource = GetDataSource(histoValue.Adress, histoValue.SerialNumber, histoValue.IdChannel, "HValue");
                    // A value is dropped when its datasource has no monitored items or only
                    // disabled ones. A value whose datasource is not found is neither queued nor
                    // removed. For example 3 values with one unmonitored channel leave a count of
                    // 2.
                    if ((myDatasource != null && myDatasource.MonitoredItems == null) || (myDatasource != null && myDatasource.MonitoredItems != null && myDatasource.MonitoredItems.All(x => x.MonitoringMode == MonitoringMode.Disabled)))
                    {
                        p_HistoValueList.Remove(histoValue);
                        LogHandler.Write(0, LOGID, string.Format("?\tUnmonitored\t{0}.{1}", myDatasource.StationName, myDatasource.NodeName), "DebugFile", SeverityLevel.Debug);
                    }
                    else if (myDatasource != null)
                    {
                        // Queued values are delivered by ArchivesDoWork, one per datasource per
                        // pass.
                        myDatasource.EnqueueHistoricalValue(histoValue);
                        LogHandler.Write(0, LOGID, string.Format("GaldabexUANodeManager\tElementArchive {0} ---> Enqueue TimeSpan {1}", myDatasource.ToMessage(), histoValue.TimeStamp), "DebugFile", SeverityLevel.Debug);
                    }
                }
                LogHandler.Write(0, LOGID, string.Format("Filtering time-stamped values, number of time-stamped values with subscription: {0}", p_HistoValueList.Count), "DebugFile", SeverityLevel.Debug);
            }
            // Under refusal nothing was queued and the caller's list is unchanged.
            m_ArchiveToPush = false;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates a channel node and its datasources
        /// </summary>
        List<ValueDataSource> AddChannel(string p_NodeName, string p_DisplayName, uint p_NodeTypeDefinition, NodeId p_ParentNode, int ChannelIndex, int IdStation, string generalAdress, string StationName, string SN, bool archiving)
        {
            // Creates the channel object and one datasource for each supported child variable. An
            // exception ends the loop and returns the datasources built so far.
            List<ValueDataSource> listOfDataSource = new List<ValueDataSource>();
            try
            {
                // The node id swaps "/" for "."; for example "Station1/LI_0007" becomes
                // "Station1.LI_0007", while the browse name stays p_NodeName.
                CreateObjectSettings settings = new CreateObjectSettings
                {
                    ParentNodeId = p_ParentNode,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    RequestedNodeId = new NodeId(p_DisplayName.Replace("/", "."), InstanceNamespaceIndex),
                    BrowseName = new QualifiedName(p_NodeName, InstanceNamespaceIndex),
                    TypeDefinitionId = new NodeId(p_NodeTypeDefinition, TypeNamespaceIndex),
                    ParentAsOwner = true //DO NOT CHANGE OTHERWISE THE NODES ARE MODIFIABLE BY THE CLIENTS
                };
                ObjectNode objectNode = CreateObject(Server.DefaultRequestContext, settings);
                // The created node is read back from memory so its hierarchical children can be
                // walked.
                Node channelNode = FindInMemoryNode(objectNode.NodeId);

                foreach (ReferenceNode reference in channelNode.FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, Server.TypeManager))
                {
                    VariableNode variableNode = FindInMemoryNode((NodeId)reference.TargetId) as VariableNode;
                    if (variableNode == null)
                    {
                        continue;
                    }
                    // When archiving is off, the HValue variable is unlinked from the channel and
                    // its saved context deleted, so it gets no datasource.
                    if (variableNode.DisplayName == new LocalizedText("HValue") && archiving == false)
                    {
                        channelNode.RemoveReference(reference.ReferenceTypeId, false, reference.TargetId);
                        ContextManager.DeleteHValueContext(StationName, ChannelIndex);
                        continue;
                    }

                    ValueDataSource datasource = null;
                    // Unlike AddEquipment there is no DateTime case; variables of any other type
                    // are skipped.
                    if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.Boolean)
                    {
                        datasource = new LogicalDataSource { TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager) };
                    }
                    else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.Double)
                    {
                        datasource = new NumericalDataSource { TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager) };
                    }
                    else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.String)
                    {
                        datasource = new StringDataSource { TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager) };
                    }
                    else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.UInt16)
                    {
                        datasource = new UInt16DataSource { TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager) };
                    }
                    else if ((uint)variableNode.DataType.Identifier == (uint)BuiltInType.UInt64)
                    {
                        datasource = new UInt64DataSource { TypeInfo = new TypeInfo(variableNode.DataType, variableNode.ValueRank, Server.TypeManager) };
                    }
                    else
                    {
                        continue;
                    }
                    // The access level comes from the variable node instead of a fixed value.
                    datasource.AccessLevel = variableNode.AccessLevel;
                    // For example "LI_0007.Value" or "TimePeriod_0002.Value". Write dispatches on
                    // these names with EndsWith(".Value"), EndsWith(".Locked") and
                    // StartsWith("TimePeriod").
                    datasource.NodeName = p_NodeName + "." + variableNode.DisplayName.Text;

                    DateTime defaultDate = new DateTime(2000, 1, 1, 0, 0, 0);
                    // The context key is the parent node identifier, which for equipment created
                    // here is the equipment Name.
                    CurrentState currentState = ContextManager.GetSavedContext(p_ParentNode.Identifier.ToString(), ChannelIndex, variableNode.DisplayName.Text, p_NodeName.Contains("TimePeriod"), p_NodeName.Contains("UniversalPeriod"));
                    // A saved value takes priority. Otherwise Locked is checked before the period
                    // names, so a period's Locked variable also starts as null.
                    if (currentState != null && currentState.Value != null)
                    {
                        Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [AddChannel] Initialisation du noeud " + datasource.NodeName + " avec la valeur " + currentState.Value.ToString());
                        datasource.SetValue(currentState.Value, currentState.SourceTimeStamp);
                    }
                    else if (variableNode.DisplayName.Text == "Locked")
                    {
                        datasource.SetValue(null, defaultDate);
                    }
                    else if (p_NodeName.Contains("TimePeriod"))
                    {
                        // Default time period: seven ";"-separated groups, each of four
                        // "00:00-00:00" ranges.
                        string defaultTimePeriod = "00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00;00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00;00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00;00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00;00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00;00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00;00:00-00:00,00:00-00:00,00:00-00:00,00:00-00:00";
                        datasource.SetValue(defaultTimePeriod, defaultDate);
                    }
                    else if (p_NodeName.Contains("UniversalPeriod"))
                    {
                        // Default universal period, used when no saved value exists.
                        string defaultUniversalPeriod = "00/00 24:60-00/00 24:60";
                        datasource.SetValue(defaultUniversalPeriod, defaultDate);
                    }
                    else if (variableNode.DisplayName == new LocalizedText("Value"))
                    {
                        // Value and HValue without saved state start as null with the default
                        // date.
                        datasource.SetValue(null, defaultDate);
                    }
                    else if (variableNode.DisplayName == new LocalizedText("HValue"))
                    {
                        datasource.SetValue(null, defaultDate);
                    }

                    // Channel datasources carry ChannelIndex in their address, unlike
                    // equipment-level properties, which use 0.
                    DataSourceAddress address = new DataSourceAddress(datasource, generalAdress, StationName, ChannelIndex, SN);
                    datasource.VariableName = variableNode.DisplayName.Text;
                    // The lookup above already used ChannelIndex directly, so setting Index only
                    // now does not affect the restore.
                    datasource.Index = ChannelIndex;
                    datasource.IdStation = IdStation;
                    datasource.SerialNumber = SN;
                    datasource.StationName = StationName;
                    datasource.StationAddress = generalAdress;
                    listOfDataSource.Add(datasource);
                    // Read, Write and the monitoring overrides follow this UserData to reach the
                    // datasource.
                    variableNode.UserData = address;

                    // Registers the address with the SDK for this variable's node id.
                    SetVariableConfiguration(variableNode.NodeId, new QualifiedName(variableNode.DisplayName.ToString(), TypeNamespaceIndex), 3u, address);

                    LogHandler.Write(0, LOGID, "GaldabexUANodeManager\tAdding channel: " + p_DisplayName + " " + variableNode.DisplayName, "DebugFile", SeverityLevel.Debug);

                    // The initial or restored state is recorded with the period flags taken from
                    // the node name.
                    ContextManager.UpdateEquipmentContext(StationName, datasource.Index, datasource.VariableName, datasource.Read().Value, datasource.SourceTimestamp, datasource.ServerTimestamp, p_NodeName.Contains("TimePeriod"), p_NodeName.Contains("UniversalPeriod"));
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the caller still gets the partial list.
                LogHandler.Write(0, LOGID, "Unexpected error: " + p_DisplayName + " " + p_NodeName + " : " + e.Message, "DebugFile", SeverityLevel.Debug);
            }
            return listOfDataSource;
        }

        /// <summary>
        /// Removes the variables of a channel node
        /// </summary>
        void DeleteChannel(string p_NodeName, string p_DisplayName, uint p_NodeTypeDefinition, NodeId p_ParentNode, int ChannelIndex, int IdStation, string StationName, string SN, bool archiving)
        {
            // Builds the same node id as AddChannel but creates nothing; the settings only yield
            // the id of the existing channel node.
            try
            {
                CreateObjectSettings settings = new CreateObjectSettings
                {
                    ParentNodeId = p_ParentNode,
                    ReferenceTypeId = ReferenceTypeIds.Organizes,
                    RequestedNodeId = new NodeId(p_DisplayName.Replace("/", "."), InstanceNamespaceIndex),
                    BrowseName = new QualifiedName(p_NodeName, InstanceNamespaceIndex),
                    TypeDefinitionId = new NodeId(p_NodeTypeDefinition, TypeNamespaceIndex),
                    ParentAsOwner = true
                };
                // The existing channel node is found by the id derived from p_DisplayName.
                Node channelNode = FindInMemoryNode(settings.RequestedNodeId);

                // Every hierarchical reference is removed. The HValue branch also deletes its
                // saved context when archiving is off.
                foreach (ReferenceNode reference in channelNode.FindReferences(ReferenceTypeIds.HierarchicalReferences, false, true, Server.TypeManager))
                {
                    VariableNode variableNode = FindInMemoryNode((NodeId)reference.TargetId) as VariableNode;
                    if (variableNode != null && variableNode.DisplayName == new LocalizedText("HValue") && archiving == false)
                    {
                        channelNode.RemoveReference(reference.ReferenceTypeId, false, reference.TargetId);
                        ContextManager.DeleteHValueContext(StationName, ChannelIndex);
                    }
                    else
                    {
                        channelNode.RemoveReference(reference.ReferenceTypeId, false, reference.TargetId);
                    }
                }
            }
            catch (Exception e)
            {
                LogHandler.Write(0, LOGID, "Unexpected error: " + p_DisplayName + " " + p_NodeName + " : " + e.Message, "DebugFile", SeverityLevel.Debug);
            }
        }

        /// <summary>
        /// Sets the timestamps of the control key, global and IP values
        /// </summary>
        void ControlKeyCheck(NodeAttributeHandle nodeHandle, DataValue val)
        {
            // Null handles or values are left unchanged.
            if (val == null || nodeHandle == null)
            {
                return;
            }
            string nodeId = nodeHandle.NodeId.ToString();
            // Matched by substring of the node id. A matched read gets both timestamps replaced by
            // the stored update time; for example NumberOfDataLogger read after AddEquipment
            // reports that call's time.
            if (nodeId.Contains("ControlKey.Exist") || nodeId.Contains("ControlKey.ExpiryDate") || nodeId.Contains("ControlKey.MaxNumberOfDataLogger") || nodeId.Contains("ControlKey.MaxNumberOfTelecontrolRTU") || nodeId.Contains("ControlKey.MaxVersionNumber") || nodeId.Contains("ControlKey.UploadDLConfiguration") || nodeId.Contains("ControlKey.NumberOfDataLogger") || nodeId.Contains("ControlKey.NumberOfTelecontrolRTU"))
            {
                val.ServerTimestamp = m_ControlKeyUpdateDate;
                val.SourceTimestamp = m_ControlKeyUpdateDate;
            }
            else if (nodeId.Contains("Global.CfgError"))
            {
                val.ServerTimestamp = m_CfgErrorUpdateDate;
                val.SourceTimestamp = m_CfgErrorUpdateDate;
            }
            else if (nodeId.Contains("IP.Failed"))
            {
                val.ServerTimestamp = m_IpFailedUpdateDate;
                val.SourceTimestamp = m_IpFailedUpdateDate;
            }
            else if (nodeId.Contains("Global.CfgReceived"))
            {
                val.ServerTimestamp = m_CfgReceivedUpdateDate;
                val.SourceTimestamp = m_CfgReceivedUpdateDate;
            }
        }

        /// <summary>
        /// Read of a node attribute
        /// </summary>
        protected override DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            // Anything that is not the Value attribute of a VariableNode goes to the native read,
            // with the fixed-node timestamps applied.
            VariableNode variableNode = nodeHandle.UserData as VariableNode;
            if (variableNode == null || nodeHandle.AttributeId != Attributes.Value)
            {
                DataValue nativeValue = base.Read(context, nodeHandle, indexRange, dataEncoding);
                ControlKeyCheck(nodeHandle, nativeValue);
                return nativeValue;
            }

            // Variables without a DataSourceAddress are read natively.
            DataSourceAddress address = variableNode.UserData as DataSourceAddress;
            LogHandler.Write(0, LOGID, "Reading node attributes " + nodeHandle.NodeId.Identifier, "DebugFile", SeverityLevel.Debug);
            if (address == null)
            {
                LogHandler.Write(0, LOGID, "Reading node attributes: missing data " + nodeHandle.NodeId.Identifier, "DebugFile", SeverityLevel.Debug);
                DataValue nativeValue = base.Read(context, nodeHandle, indexRange, dataEncoding);
                ControlKeyCheck(nodeHandle, nativeValue);
                return nativeValue;
            }

            DataValue dataValue = null;
            ValueDataSource datasource = address.Source;
            // The datasource lock keeps a concurrent SetValue from interleaving with the read. A
            // bad status is returned as it is, without index range or encoding.
            lock (datasource.Lock)
            {
                dataValue = datasource.Read();
                if (dataValue.StatusCode.IsBad())
                {
                    return dataValue;
                }
            }

            if (!string.IsNullOrEmpty(indexRange))
            {
                // An index range on a scalar that is neither String nor ByteString returns
                // BadIndexRangeNoData; arrays and strings go through ApplyIndexRangeAndEncoding.
                if (dataValue.WrappedValue.TypeInfo.ValueRank < 0 && dataValue.WrappedValue.TypeInfo.BuiltInType != BuiltInType.ByteString && dataValue.WrappedValue.TypeInfo.BuiltInType != BuiltInType.String)
                {
                    return new DataValue { StatusCode = new StatusCode(StatusCodes.BadIndexRangeNoData) };
                }
                return ApplyIndexRangeAndEncoding(nodeHandle, dataValue, indexRange, dataEncoding);
            }
            // Encoding without a range reuses the same helper with a null range.
            if (!QualifiedName.IsNull(dataEncoding))
            {
                return ApplyIndexRangeAndEncoding(nodeHandle, dataValue, null, dataEncoding);
            }

            LogHandler.Write(0, LOGID, "Returned value: " + dataValue.Value.ToString(), "DebugFile", SeverityLevel.Debug);
            return dataValue;
        }

        /// <summary>
        /// Write of a node attribute by a client
        /// </summary>
        protected override StatusCode? Write(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            // Nodes without a bound datasource fall back to the native write, at three checks: no
            // VariableNode, no DataSourceAddress, no Source.
            VariableNode variableNode = nodeHandle.UserData as VariableNode;
            if (variableNode == null || variableNode.UserData == null)
            {
                LogHandler.Write(0, LOGID, "Native writing", "DebugFile", SeverityLevel.Debug);
                return base.Write(context, nodeHandle, indexRange, value);
            }
            DataSourceAddress address = variableNode.UserData as DataSourceAddress;
            if (address == null)
            {
                LogHandler.Write(0, LOGID, "Native writing", "DebugFile", SeverityLevel.Debug);
                return base.Write(context, nodeHandle, indexRange, value);
            }
            ValueDataSource datasource = address.Source;
            if (datasource == null)
            {
                LogHandler.Write(0, LOGID, "Native writing", "DebugFile", SeverityLevel.Debug);
                return base.Write(context, nodeHandle, indexRange, value);
            }

            // A write that carries any server timestamp is refused with BadWriteNotSupported.
            if (value.ServerTimestamp != DateTime.MinValue)
            {
                return new StatusCode(StatusCodes.BadWriteNotSupported);
            }

            StatusCode result = new StatusCode(StatusCodes.Good);
            Variant newValue = value.WrappedValue;

            // The dispatch below runs under the datasource lock, so the event handlers raised here
            // run on the writing thread while it is held.
            lock (datasource.Lock)
            {
                // A partial write reads the current array, patches it and rebuilds the variant
                // with the original type; for example range "1:2" on four elements replaces
                // elements 1 and 2.
                if (!string.IsNullOrEmpty(indexRange))
                {
                    DataValue currentValue = datasource.Read();
                    if (currentValue.StatusCode.IsBad())
                    {
                        return new StatusCode(StatusCodes.BadIndexRangeNoData);
                    }
                    object currentArray = currentValue.Value;
                    TypeInfo typeInfo = currentValue.WrappedValue.TypeInfo;
                    try
                    {
                        NumericRange range = NumericRange.Parse(indexRange);
                        result = range.UpdateRange(ref currentArray, newValue.Value);
                        if (StatusCode.IsBad(result))
                        {
                            LogHandler.Write(0, LOGID, "Writing status BAD", "DebugFile", SeverityLevel.Debug);
                            return result;
                        }
                        newValue = new Variant(currentArray, typeInfo);
                    }
                    catch (Exception e)
                    {
                        LogHandler.Write(0, LOGID, "Writing in error " + e.Message, "DebugFile", SeverityLevel.Debug);
                        // An unparsable range or failed update becomes a status code built from
                        // the exception instead of escaping.
                        return new StatusCode(e);
                    }
                }

                // An empty session id is used when there is no session; the client name is
                // resolved only when the server is a GaldabexServerManager.
                string sessionIdentifier = (context.Session != null && context.Session.Id != null) ? context.Session.Id.ToString() : String.Empty;
                GaldabexServerManager serverManager = Server as GaldabexServerManager;
                string clientName = (serverManager != null) ? serverManager.GetClientNameFromSessionId(sessionIdentifier) : String.Empty;
                string writeMessage = string.Format("{0}\tWrite\t{1}\t{2}\t<{3}>\t[id={4}]", clientName, nodeHandle.NodeId.Identifier, value, context.ClientHandle, sessionIdentifier);

                // Branches are tried in order and the first match wins, so the exact MaxConnection
                // name is checked before the Contains tests.
                if (datasource.NodeName == MAXCONNECTION_NODE)
                {
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    // The write is applied and notified first. ConnexionAsked then gets the
                    // written value as Duration and StopConnexion set when that value's ToBoolean
                    // is false.
                    result = datasource.Write(newValue, value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                    if (ConnexionAsked != null)
                    {
                        ConnexionAsked(this, new ConnexionAskedEventArgs { StationAddress = datasource.StationAddress, LinkNumber = 0, SerialNumber = datasource.SerialNumber, Duration = newValue.ToInt16(), StopConnexion = !newValue.ToBoolean() });
                    }
                    // Only this branch updates the context; the client's timestamps are converted
                    // to UTC.
                    ContextManager.UpdateEquipmentContext(address.StationName, datasource.Index, MAXCONNECTION_NODE, newValue.ToInt16(), value.SourceTimestamp.ToUniversalTime(), value.ServerTimestamp.ToUniversalTime(), false, false);
                }
                else if (datasource.NodeName.Contains("AskedPrimary"))
                {
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    // Duration comes from the equipment's MaxConnection datasource, looked up by
                    // address at index 0; it stays 0 when that datasource is not a
                    // UInt16DataSource.
                    ushort duration = 0;
                    lock (m_datasources_lock)
                    {
                        ValueDataSource maxConnection = opcEquipmentManager.GetSpecificNodeWithNameAndIndexFromAddress(datasource.StationAddress, MAXCONNECTION_NODE, 0);
                        if (maxConnection is UInt16DataSource)
                        {
                            duration = (maxConnection as UInt16DataSource).InternalValue.Value;
                        }
                    }
                    result = datasource.Write(newValue, value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                    if (ConnexionAsked != null)
                    {
                        // LinkNumber 0 is raised for the primary request; the secondary branch
                        // raises 1.
                        ConnexionAsked(this, new ConnexionAskedEventArgs { StationAddress = datasource.StationAddress, LinkNumber = 0, SerialNumber = datasource.SerialNumber, Duration = duration, StopConnexion = !newValue.ToBoolean() });
                    }
                }
                else if (datasource.NodeName.Contains("AskedSecondary"))
                {
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    ushort duration = 0;
                    lock (m_datasources_lock)
                    {
                        ValueDataSource maxConnection = opcEquipmentManager.GetSpecificNodeWithNameAndIndexFromAddress(datasource.StationAddress, MAXCONNECTION_NODE, 0);
                        if (maxConnection is UInt16DataSource)
                        {
                            duration = (maxConnection as UInt16DataSource).InternalValue.Value;
                        }
                    }
                    result = datasource.Write(newValue, value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                    if (ConnexionAsked != null)
                    {
                        // Same as the primary branch but with LinkNumber 1.
                        ConnexionAsked(this, new ConnexionAskedEventArgs { StationAddress = datasource.StationAddress, LinkNumber = 1, SerialNumber = datasource.SerialNumber, Duration = duration, StopConnexion = !newValue.ToBoolean() });
                    }
                }
                else if (datasource.NodeName.Contains("OperatingParametersRead") && newValue.ToBoolean())
                {
                    // Runs only when true is written: the flag is set, notified, the event raised,
                    // then reset to false and notified again. A false write skips this branch.
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    datasource.Write(new Variant(newValue.ToBoolean()), value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                    if (ExploitationParametersAsked != null)
                    {
                        ExploitationParametersAsked(this, new ConnexionAskedEventArgs { StationAddress = datasource.StationAddress, LinkNumber = 0, SerialNumber = datasource.SerialNumber, Duration = 0, StopConnexion = !newValue.ToBoolean() });
                    }
                    datasource.Write(new Variant(!newValue.ToBoolean()), value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                }
                else if (datasource.NodeName.Contains("ConfigurationRead"))
                {
                    // The written value is stored and notified before and after
                    // ConfigurationReadAsked, whose StopConnexion carries the written value.
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    datasource.Write(new Variant(newValue.ToBoolean()), value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                    if (ConfigurationReadAsked != null)
                    {
                        ConfigurationReadAsked(this, new ConnexionAskedEventArgs { StationAddress = datasource.StationAddress, LinkNumber = 0, SerialNumber = datasource.SerialNumber, Duration = 0, StopConnexion = newValue.ToBoolean() });
                    }
                    datasource.Write(new Variant(newValue.ToBoolean()), value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                }
                else if (datasource.NodeName.EndsWith(".Locked"))
                {
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    // Locked writes are stored and notified. OrderAsked with Kind 0 is raised only
                    // for channel indexes above 0, so equipment-level datasources never raise an
                    // order.
                    result = datasource.Write(newValue, value.StatusCode, DateTime.UtcNow);
                    ReportChange(context, datasource);
                    if (datasource.Index > 0 && datasource.VariableName == "Locked" && OrderAsked != null)
                    {
                        OrderAsked(this, new WriteValueEventArgs { Address = datasource.StationAddress, ChanelIndex = datasource.Index, SerialNumber = datasource.SerialNumber, NewValue = null, Locked = newValue.ToBoolean(), Kind = 0, NodeName = datasource.NodeName });
                    }
                }
                else if (datasource.NodeName.EndsWith(".Value") && !datasource.NodeName.StartsWith("TimePeriod") && !datasource.NodeName.StartsWith("UniversalPeriod"))
                {
                    // For a channel Value no datasource write happens here. OrderAsked carries the
                    // value with Kind 0, and the native write's status is discarded, so the result
                    // stays Good.
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    if (datasource.Index > 0 && datasource.VariableName == "Value" && OrderAsked != null)
                    {
                        OrderAsked(this, new WriteValueEventArgs { Address = datasource.StationAddress, ChanelIndex = datasource.Index, NewValue = newValue.Value, SerialNumber = datasource.SerialNumber, Kind = 0, NodeName = datasource.NodeName });
                    }
                    base.Write(context, nodeHandle, indexRange, value);
                }
                else if (datasource.NodeName.EndsWith(".Value") && datasource.NodeName.StartsWith("TimePeriod"))
                {
                    // Time-period values only raise OrderAsked with Kind 1; nothing is written
                    // locally.
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    if (datasource.Index > 0 && datasource.VariableName == "Value" && OrderAsked != null)
                    {
                        OrderAsked(this, new WriteValueEventArgs { Address = datasource.StationAddress, ChanelIndex = datasource.Index, NewValue = newValue.Value, SerialNumber = datasource.SerialNumber, Kind = 1, NodeName = datasource.NodeName });
                    }
                }
                else if (datasource.NodeName.EndsWith(".Value") && datasource.NodeName.StartsWith("UniversalPeriod"))
                {
                    // Universal periods also use Kind 1, like time periods.
                    LogHandler.Write(0, LOGID, writeMessage, "Superviseur", SeverityLevel.Info);
                    if (datasource.Index > 0 && datasource.VariableName == "Value" && OrderAsked != null)
                    {
                        OrderAsked(this, new WriteValueEventArgs { Address = datasource.StationAddress, ChanelIndex = datasource.Index, NewValue = newValue.Value, SerialNumber = datasource.SerialNumber, Kind = 1, NodeName = datasource.NodeName });
                    }
                }
            }
            // Names that match no branch write nothing and still return Good.
            return result;
        }

        /// <summary>
        /// Notifies the monitored items of a datasource of its current value
        /// </summary>
        void ReportChange(RequestContext context, ValueDataSource datasource)
        {
            // Holds the datasource lock so a StartDataMonitoring on the same datasource cannot
            // interleave with this notification.
            lock (datasource.Lock)
            {
                DataSourceMonitoredItem[] monitoredItems = datasource.MonitoredItems;

                if (monitoredItems == null)
                {
                    LogHandler.Write(0, LOGID, string.Format("?\tUnmonitored\t{0}.{1}", datasource.StationName, datasource.NodeName), "DebugFile", SeverityLevel.Debug);
                    return;
                }

                DataValue value = null;

                // Read once, and the same DataValue is delivered to every enabled item.
                value = datasource.Read();

                for (int index = 0; index < monitoredItems.Length; index++)
                {
                    DataSourceMonitoredItem item = monitoredItems[index];

                    // Disabled items are skipped with an info log.
                    if (item.MonitoringMode == MonitoringMode.Disabled)
                    {
                        LogHandler.Write(0, LOGID, string.Format("{0}\tNotification\t{1}\tNot taken into account: monitoredItem disabled\t[id={2}]", item.ClientName, item.ItemHandle.NodeId.Identifier, item.SessionId), "Superviseur", SeverityLevel.Info);
                        continue;
                    }

                    // Passes false, unlike the true used for the initial value sent from
                    // StartDataMonitoring.
                    item.Callback(context, item.ItemHandle, value, false);
                    LogHandler.Write(0, LOGID, string.Format("{4}\tNotification\t{0}\t{1}\t{2}\t{3}\t<{5}\t{6}>\t[id={7}]\t({8}/{9})", item.ItemHandle.NodeId.Identifier, value.Value, value.SourceTimestamp, value.ServerTimestamp, item.ClientName, context.ClientHandle, item.ItemHandle.MonitoredItemId, item.SessionId, index + 1, monitoredItems.Length), "Superviseur", SeverityLevel.Info);
                }
            }
        }

        /// <summary>
        /// End of callback (does nothing)
        /// </summary>
        /// <param name="result">Callback result</param>
        void EndCallBack(IAsyncResult result)
        {
        }

        /// <summary>
        /// Callback to modified monitoring nodes
        /// </summary>
        /// <param name="context">The request context</param>
        /// <param name="itemHandle">The item handle</param>
        /// <param name="settings">The settings of the monitored item</param>
        protected override DataMonitoringResult ModifyDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings)
        {
            // The user name is logged only when the session carries an identity.
            if (context.Session.Identity != null)
            {
                LogHandler.Write(0, LOGID, "Node subscription change " + itemHandle.NodeId + " " + context.Session.Identity.UserName, "DebugFile", SeverityLevel.Debug);
            }
            // Items on nodes without a bound datasource are modified natively.
            if ((itemHandle.NodeHandle as NodeAttributeHandle).UserData is VariableNode == false)
            {
                LogHandler.Write(0, LOGID, "Subscription change to the native node, not variablenode " + itemHandle.NodeId.Identifier, "DebugFile", SeverityLevel.Debug);
                return base.ModifyDataMonitoring(context, itemHandle, settings);
            }
            else if (((itemHandle.NodeHandle as NodeAttributeHandle).UserData as VariableNode).UserData is DataSourceAddress == false)
            {
                LogHandler.Write(0, LOGID, "Subscription change to the native node, datasource not found " + itemHandle.NodeId.Identifier, "DebugFile", SeverityLevel.Debug);
                return base.ModifyDataMonitoring(context, itemHandle, settings);
            }
            DataMonitoringResult result = null;
            // Datasource-backed items are only validated; the datasource's record of the item is
            // left as StartDataMonitoring set it.
            result = Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, null, settings.RequestedParameters, null);

            return result;
        }

        /// <summary>
        /// Callback to manage monitoring mode of a node
        /// </summary>
        /// <param name="context">The request context</param>
        /// <param name="itemHandle">The item handle</param>
        /// <param name="monitoringMode">The monitoring mode</param>
        /// <param name="parameters">The monitoring parameters</param>
        protected override StatusCode? SetDataMonitoringMode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters)
        {
            // Forwarded unchanged to the base class.
            return base.SetDataMonitoringMode(context, itemHandle, monitoringMode, parameters);
        }

        /// <summary>
        /// Callback to manage monitoring mode of several nodes
        /// </summary>
        /// <param name="context">The request context</param>
        /// <param name="transaction">The transaction</param>
        /// <param name="operationHandles">The operation handles</param>
        /// <param name="monitoringModes">The monitoring modes</param>
        /// <param name="parameters">The monitoring parameters</param>
        protected override void SetDataMonitoringMode(RequestContext context, TransactionHandle transaction, IList<MonitoredItemOperationHandle> operationHandles, IList<MonitoringMode> monitoringModes, IList<MonitoringParameters> parameters)
        {
            // Forwarded unchanged to the base class.
            base.SetDataMonitoringMode(context, transaction, operationHandles, monitoringModes, parameters);
        }

        /// <summary>
        /// Callback to manage start of multiple monitoring nodes
        /// </summary>
        /// <param name="context">The request context</param>
        /// <param name="transaction">The transaction</param>
        /// <param name="operationHandles">The operation handles</param>
        /// <param name="monitoredItemIds">The monitored item identifiers</param>
        /// <param name="settings">The settings of the monitored items</param>
        /// <param name="callback">Callback functions</param>
        protected override void StartDataMonitoring(RequestContext context, TransactionHandle transaction, IList<NodeAttributeOperationHandle> operationHandles, IList<uint> monitoredItemIds, IList<MonitoredItemCreateRequest> settings, IList<DataChangeEventHandler> callback)
        {
            // The batch form is forwarded to the base class.
            base.StartDataMonitoring(context, transaction, operationHandles, monitoredItemIds, settings, callback);
        }

        /// <summary>
        /// Callback to manage start of a monitoring node
        /// </summary>
        /// <param name="context">The request context</param>
        /// <param name="itemHandle">The item handle</param>
        /// <param name="settings">The settings of the monitored item</param>
        /// <param name="callback">Callback function</param>
        protected override DataMonitoringResult StartDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
        {
            // Mirrors Write's lookup of session id and client name for the subscription log lines.
            DataMonitoringResult result;
            string sessionIdentifier = (context.Session != null && context.Session.Id != null) ? context.Session.Id.ToString() : String.Empty;
            GaldabexServerManager serverManager = Server as GaldabexServerManager;
            string clientName = (serverManager != null) ? serverManager.GetClientNameFromSessionId(sessionIdentifier) : String.Empty;

            // Nodes that are not VariableNodes are monitored natively and logged as "Success (1)".
            if ((itemHandle.NodeHandle as NodeAttributeHandle).UserData is VariableNode == false)
            {
                LogHandler.Write(0, LOGID, string.Format("{0}\tSubscription\t{1}\tSuccess (1)\t[id={2}]", clientName, itemHandle.NodeId.Identifier, sessionIdentifier), "Superviseur", SeverityLevel.Info);
                return base.StartDataMonitoring(context, itemHandle, settings, callback);
            }
            DataSourceAddress address = ((itemHandle.NodeHandle as NodeAttributeHandle).UserData as VariableNode).UserData as DataSourceAddress;

            // A variable without an address gets its native monitoring stopped and null returned.
            if (address == null)
            {
                LogHandler.Write(0, LOGID, string.Format("{0}\tSubscription\t{1}\tFailed\tDatasource not found\t[id={2}]", clientName, itemHandle.NodeId.Identifier, sessionIdentifier), "Superviseur", SeverityLevel.Info);
                base.StopDataMonitoring(context, itemHandle);
                return null;
            }

            ValueDataSource myDatasource = address.Source;

            // The client's settings are overridden: Reporting, queue of 1, sampling 0, discard
            // oldest, and no deadband. A change of status, value or timestamp alone then triggers
            // a notification.
            settings.MonitoringMode = MonitoringMode.Reporting;
            settings.RequestedParameters.QueueSize = 1;
            settings.RequestedParameters.SamplingInterval = 0.0;
            settings.RequestedParameters.DiscardOldest = true;
            settings.RequestedParameters.Filter = new ExtensionObject(new DataChangeFilter
            {
                Trigger = DataChangeTrigger.StatusValueTimestamp,
                DeadbandType = (uint)DeadbandType.None,
                DeadbandValue = 0.0
            });

            // A failed negotiation is returned before anything is registered on the datasource.
            result = Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, settings.ItemToMonitor, settings.RequestedParameters, null);
            if (result.StatusCode.IsBad())
            {
                LogHandler.Write(0, LOGID, string.Format("{0}\tSubscription\t{1}\tFailed\tNegotiation failure\t[id={2}]", clientName, itemHandle.NodeId.Identifier, sessionIdentifier), "Superviseur", SeverityLevel.Info);
                return result;
            }

            LogHandler.Write(0, LOGID, string.Format("{0}\tSubscription\t{1}\tSuccess\t[id={2}]", clientName, itemHandle.NodeId.Identifier, sessionIdentifier), "Superviseur", SeverityLevel.Info);

            // Registration and the initial value happen under one lock, so no ReportChange can
            // slip between them.
            lock (myDatasource.Lock)
            {
                myDatasource.StartMonitoring(clientName, itemHandle, settings.ItemToMonitor.IndexRange, settings.ItemToMonitor.DataEncoding, settings.MonitoringMode, callback, sessionIdentifier);
                DataValue currentValue = null;
                currentValue = myDatasource.Read();
                LogHandler.Write(0, LOGID, string.Format("{4}\tNotification\t{0}\t{1}\t{2}\t{3}\t<{5}\t{6}>\tInitial\t[id={7}]\t({8})", itemHandle.NodeId.Identifier, currentValue.Value, currentValue.SourceTimestamp, currentValue.ServerTimestamp, clientName, context.ClientHandle, itemHandle.MonitoredItemId, sessionIdentifier, myDatasource.MonitoredItems != null ? myDatasource.MonitoredItems.Length : 0), "Superviseur", SeverityLevel.Info);
                // The initial value is sent with true, marking it as the initial notification.
                callback(context, itemHandle, currentValue, true);
            }

            return result;
        }

        /// <summary>
        /// Callback to manage end of monitoring of a node
        /// </summary>
        /// <param name="context">The request context</param>
        /// <param name="itemHandle">The item handle</param>
        protected override StatusCode? StopDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
        {
            // Logs the unsubscription first, with "?" when no client name resolves.
            string sessionIdentifier = (context.Session != null && context.Session.Id != null) ? context.Session.Id.ToString() : String.Empty;
            GaldabexServerManager serverManager = Server as GaldabexServerManager;
            string clientName = (serverManager != null) ? serverManager.GetClientNameFromSessionId(sessionIdentifier) : String.Empty;
            if (string.IsNullOrEmpty(clientName)) { clientName = "?"; }
            LogHandler.Write(0, LOGID, string.Format("{0}\tUnsubscription\t{1}\tSuccess\t[id={2}]", clientName, itemHandle.NodeId.Identifier, sessionIdentifier), "Superviseur", SeverityLevel.Info);

            // Nodes not bound to a VariableNode are stopped natively.
            if (itemHandle.NodeHandle.UserData == null || itemHandle.NodeHandle.UserData is VariableNode == false)
            {
                return base.StopDataMonitoring(context, itemHandle);
            }

            DataSourceAddress address = ((itemHandle.NodeHandle as NodeAttributeHandle).UserData as VariableNode).UserData as DataSourceAddress;
            ValueDataSource datasource = address != null ? address.Source : null;

            if (datasource == null)
            {
                return base.StopDataMonitoring(context, itemHandle);
            }

            lock (datasource.Lock)
            {
                // The item is removed by its MonitoredItemId, and Good is returned without calling
                // the base class.
                datasource.StopMonitoring(itemHandle.MonitoredItemId);
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Shutdown of the node manager
        /// </summary>
        public override void Shutdown()
        {
            // Wakes the archive wait, waits for an in-progress PushHistoricalData, then polls
            // every 100 ms until the archive thread exits. It does not wait for the context
            // thread.
            try
            {
                LogHandler.Write(0, LOGID, "Stopping GaldabexUANodeManager ", "DebugFile", SeverityLevel.Info);

                // One Set cuts short only the current pause; the draining passes that follow still
                // wait HistoNotifDelay each, so 5 queued values with a 1000 ms delay take about 5
                // s.
                m_eventHistoNotifDelay.Set();
                m_archiveEvent.Set();

                //On attend fin de ecriture fichier historique
                while (m_ArchiveToPush == true)
                {
                    System.Threading.Thread.Sleep(100);
                }

                //On attend la fin du thread de notification d'archives
                while (m_ArchiveThIsRunning == true)
                {
                    // Stop is assumed until some datasource still holds a deliverable value; the
                    // break only leaves the inner loop.
                    bool stop = true;
                    for (int i = 0; i < opcEquipmentManager.OpcValueDataSourceList.Count; i++)
                    {
                        OpcValueDataSource opcValueDataSource = opcEquipmentManager.OpcValueDataSourceList[i];
                        for (int j = 0; j < opcValueDataSource.DataSources.Count; j++)
                        {
                            ValueDataSource datasource = opcValueDataSource.DataSources[j];
                            // Values held back by the refusal (no client to receive them) are
                            // not waited for: the notification loop does not send them.
                            if (datasource.ConstainsHistoricalValue() && !m_HistoricRefusal)
                            {
                                stop = false;
                                break;
                            }
                        }
                    }
                    // Both threads are told to stop at the same time, and the flags stay false
                    // while values remain.
                    m_ArchiveStopRequest = stop;
                    m_serializeManagerThreadStopRequest = stop;
                    if (stop)
                    {
                        // Lets SaveContext leave its wait and perform its final serialisation.
                        m_saveContextManualResetEvent.Set();
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {

                // Errors during shutdown are only logged, so the caller never sees them.
                LogHandler.Write(0, LOGID, "Failed to stop GaldabexUANodeManager " + e.Message, "DebugFile", SeverityLevel.Info);
            }

        }

        /// <summary>
        /// Historical item subscription change (not handled)
        /// </summary>
        /// <param name="p_StationAddress">Adress of the item</param>
        /// <param name="p_SerialNumber">Serial number of the equipment</param>
        /// <param name="p_ClientName">Name of the client</param>
        /// <param name="p_InfoNumber">Index of the infornation</param>
        /// <param name="p_MachineName">Name of machine</param>
        /// <param name="p_AddItem">Parameter to know if it's an add or any item from table</param>
        /// <param name="user">User identity</param>
        void ChangeHistoricalItemSubscription(string p_StationAddress, string p_SerialNumber, string p_ClientName, int p_InfoNumber, string p_MachineName, bool p_AddItem, UserIdentity user)
        {
        }

        /// <summary>
        /// Retrieve the DataSource corresponding to this adress, this part of the variable, and this channel
        /// </summary>
        /// <param name="p_Adress"> Adress </param>
        /// <param name="p_SN"> Serial Number </param>
        /// <param name="p_IdChannel"> Channel Index </param>
        /// <param name="p_PropertyName"> Name of the property suffix </param>
        /// <param name="p_NodeName"> Node name containing "TimePeriod", "UniversalPeriod" if found </param>
        /// <returns></returns>
        ValueDataSource GetDataSource(string p_Adress, string p_SN, int p_IdChannel, string p_PropertyName, string p_NodeName = null)
        {
            // Only the key chosen by IdentifyBySN is used; the other identifier argument is
            // ignored.
            if (IdentifyBySN == true)
            {
                return opcEquipmentManager.GetDataSourcesFromSerialNumber(p_SN, p_PropertyName, p_IdChannel);
            }
            else
            {
                return opcEquipmentManager.GetDataSourceFromAddress(p_Adress, p_PropertyName, p_IdChannel);
            }
        }

        /// <summary>
        /// Retrieve the datasource from serial or address
        /// </summary>
        /// <param name="p_Adress"> adress </param>
        /// <param name="p_SN"> serial number </param>
        /// <param name="p_IdChannel"> channel </param>
        /// <param name="p_PropertyName"> node name suffix </param>
        /// <param name="p_NodeName"> Name of the node containing "TimePeriod" or "UniversalPeriod" if found </param>
        /// <returns></returns>
        ValueDataSource GetPeriodDataSource(string p_Adress, string p_SN, int p_IdChannel, string p_PropertyName, string p_NodeName)
        {
            // The node name ("TimePeriod" or "UniversalPeriod" from the Push methods) is passed
            // through with the index; channel values use GetDataSource instead.
            if (IdentifyBySN == true)
            {
                return opcEquipmentManager.GetPeriodDataSourceFromSerialNumber(p_SN, p_IdChannel, p_PropertyName, p_NodeName);
            }
            else
            {
                return opcEquipmentManager.GetPeriodDataSourceFromAddress(p_Adress, p_IdChannel, p_PropertyName, p_NodeName);
            }
        }
        #endregion
    }
}
