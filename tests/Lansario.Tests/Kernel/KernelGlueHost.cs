using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Application.Kernel.Kernel.Business;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Kernel.Business;

namespace Lansario.Tests.Kernel
{
    /// <summary>
    /// Runs, in the kernel's application domain, what WorkerService.Start creates after the licence check (which the
    /// dongle stand-in refuses): the same steps in the same order on the worker's own members and handlers.
    /// </summary>
    public class KernelGlueHost : MarshalByRefObject
    {
        private readonly WorkerService m_Worker = WorkerService.Instance;

        public override object InitializeLifetimeService() { return null; }

        private object Get(string field) { return typeof(WorkerService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Worker); }
        private void Set(string field, object value) { typeof(WorkerService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m_Worker, value); }
        private object Call(string method, params object[] args) { return typeof(WorkerService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_Worker, args); }

        // source.eventName += worker.handler
        private void Subscribe(Type type, object source, string eventName, string handler)
        {
            EventInfo e = type.GetEvent(eventName);
            e.AddEventHandler(source, Delegate.CreateDelegate(e.EventHandlerType, m_Worker, handler));
        }

        public string Start()
        {
            m_Worker.Init();
            m_Worker.WorkerState = EnumWorkerState.Starting;
            Set("m_TraceLevel", ConfigurationBusiness.LoadLogsLevel());
            m_Worker.ConfigureLogs();
            // what GetOptions sets from an accepted licence: the equipment limits the configuration is loaded against
            ConfigurationBusiness.MaxNumberOfTelecontrolRTU = 1;
            ConfigurationBusiness.MaxNumberOfDataLogger = 1;
            ConfigurationBusiness.UploadDLConfiguration = true;
            bool hasConfigFileError = ConfigurationBusiness.LoadConfiguration();
            Parameters parameters = ConfigurationBusiness.GetParameters();
            Set("m_Parameters", parameters);
            if (parameters.TraceLevel == EnumTraceLevel.Verbose)
                LogHandler.m_SeverityLevel = SeverityLevel.Verbose;
            List<Equipment> equipments = ConfigurationBusiness.GetEquipments();
            Set("m_EquipmentList", equipments);
            foreach (Equipment eqp in equipments.Where(x => x.Type != EnumEquipmentType.Supervisor))
                ((Dictionary<string, bool>)Get("m_EquipmentConfig"))[eqp.Name] = false;
            List<OpcEquipment> opcEquipments = equipments.Select(Converter.EquipmentToOPCEquipment).ToList();
            Set("m_OpcEquipmentList", opcEquipments);
            Call("InitConfigurationFirstStart", true);

            CommunicationManager commManager = new CommunicationManager();
            Set("CommManager", commManager);
            CommunicationParameters commPara = new CommunicationParameters
            {
                MaxIncomingIPConnection = parameters.MaxIncomingIPConnection.Value, MaxOutgoingIPConnection = parameters.MaxOutgoingIPConnection.Value,
                TimeOutReceiveData = parameters.FrameTimeout.Value, AckAlarm = parameters.AckAlarm.Value, AuthenticationMethod = parameters.AuthenticationMethod,
                Certificate = parameters.Certificate, Password = parameters.Password, IdentifyBySerialNumber = parameters.IdentifyBySerialNumber.Value,
                InactivityTime = parameters.InactivityTime.Value, IPTestPeriod = parameters.IPTestPeriod.Value, MaxHistoFrames = parameters.MaxHistoFrames.Value,
                NbFrameTry = parameters.NbFrameTry.Value, PCNumber = parameters.PCNumber.Value, PortNumber = parameters.PortNumber,
                PortNumberSecure = parameters.PortNumberSecure.Value, SetDateTime = parameters.SetDateTime, TimeBetweenInterrogation = parameters.InactivityTime.Value,
                TimeOutToConnect = parameters.ConnectionTimeout.Value
            };
            InfoListManager infoList = (InfoListManager)Get("infoListManager");
            commManager.Initialize(new ComManagerInitObject
            {
                InfoList = infoList.InfoList, ExpParamList = (List<ExploitationParameter>)Get("m_ExpParamList"),
                StationList = (List<Station>)Get("m_stationList"), CommunicationParameters = commPara, IPAddresses = new IPAddresses()
            });
            foreach (string e in new[] { "NewElementArrived", "ArchivesTreatmentFinished", "ResetConfigurationRead" })
                Subscribe(typeof(CommunicationManager), commManager, e, "CommManager_" + e);
            Subscribe(typeof(CommunicationManager), commManager, "NoInterrogationDelay", "CommManager_InterrogationDelayNotGood");
            commManager.Start();

            OpcUaWorker.Init(parameters.HistoNotifDelay.Value, parameters.Redundancy, parameters.Clients.Select(Converter.ClientIdToOPCClient).ToList(),
                parameters.Endpoints.Select(Converter.EndPointToOPCEndPoint).ToList(), hasConfigFileError, parameters.IdentifyBySerialNumber.Value,
                parameters.UserIdentityTokens.ToList(), parameters.TraceLevel.ToString(), parameters.SaveContextDelay, new List<string>(),
                parameters.MaxClientConnection, (uint)parameters.MaxSessionTimeout, false);
            foreach (string e in new[] { "ConnexionAsked", "ExploitationParametersAsked", "ConfigurationReadAsked", "ClientContextChanged", "OrderAsked" })
                Subscribe(typeof(OpcUaWorker), null, e, "OpcUaWorker_" + e);
            OpcUaWorker.SetEquipementList(opcEquipments);
            if (!OpcUaWorker.Start())
                return "OPC UA server not started";
            if (!StateService.Start(parameters.WatchdogLifeDelay, parameters.WatchdogLifeNbLost))
                return "StateService not started";

            // every equipment has its file in Equipments\: configured at start
            foreach (Equipment eqp in equipments)
            {
                Call("UpdateConfiguration", eqp.Name);
                ((Dictionary<string, bool>)Get("m_EquipmentConfig"))[eqp.Name] = true;
            }
            commManager.ConvertInformationListToTransmissionInformationTOD(infoList.InfoList);
            commManager.UpdateStationList((List<Station>)Get("m_stationList"));
            OpcUaWorker.InitEquipments(opcEquipments);
            OpcUaWorker.StartSessionManager();
            m_Worker.WorkerState = EnumWorkerState.Started;
            return "Started";
        }

        // the flag 005 gives a station with no configuration file, which 012 raises once it has written one
        public bool NewConfigurationFlag(string label)
        {
            return ((List<Station>)Get("m_stationList")).First(x => x.Label == label).LogicalInformations.First(x => x.Label == "Connection_ConfigurationDate").Value;
        }

        public void Stop()
        {
            m_Worker.Stop(EnumWorkerStopMode.Exit);
        }
    }
}
