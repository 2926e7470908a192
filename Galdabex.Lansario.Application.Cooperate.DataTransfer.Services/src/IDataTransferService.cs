using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.CommTransferObjectData;

namespace Galdabex.Lansario.Application.Cooperate.DataTransfer.Services
{
    /// <summary>
    /// Service de transfert de données entre le noyau et les équipements (PL, data loggers)
    /// </summary>
    public interface IDataTransferService
    {
        /// <summary>
        /// Each method that returns bool also sets errCode. When the result is false, read errCode
        /// for the cause.
        /// </summary>
        bool Initialize(DtInitObject initObject, out int errCode);
        bool MappingInitialize(Dictionary<string, Dictionary<int, List<TransmissionInformationTOD>>> informationTODTable, out int errCode);
        bool Start(out int errCode);
        bool StartCommunicationLacBusPC(out int errCode);
        bool Stop(bool shutdownWinbox, out int errCode);
        bool SetTransmissionTOD(List<TransmissionTOD> DataContainer, out int ErrCode);
        bool PLIRequest(string stationSiteLabel, int linkNumber, bool rappel, out int errCode);
        bool PLIRequestWithMaintain(string stationSiteLabel, int minuteMaintainTime, int linkNumber, out int errCode);
        bool ExploitationParameterRequest(string stationSiteLabel, int linkNumber, out int errCode);
        bool PLIConfigurationRequest(string stationSiteLabel, out int errCode);
        ReceivedConfigurationTOD DecodeConfiguration(ReceivedConfigurationTOD configurationMsg, out int errCode);
        void AddStationToDelayDictionnary(InitComIp station);
        void UpdateDefaultDictionnary(Dictionary<string, bool[]> defaultDico);
        /// <summary>
        /// This is write-only: implementers only receive the value.
        /// </summary>
        bool HistoricRefusal { set; }

        /// <summary>
        /// A ConcurrentBag keeps no order, and FirstOrDefault on it returns an arbitrary match if
        /// there are duplicates. Searches in this code take m_RegisteredPLLock around it.
        /// </summary>
        ConcurrentBag<InitComIp> m_RegisteredPL { get; set; }
        object m_RegisteredPLLock { get; }
        List<Equipment> m_AvailableConfigurations { get; set; }

        event EventHandler<GenericEventArgs<ReceivedCurrentStatesEventArgs>> ReceivedCurrentStatesEvent;
        event EventHandler<GenericEventArgs<ReceivedArchivesEventArgs>> ReceivedArchivesEvent;
        event EventHandler<GenericEventArgs<ReceivedExploitationParametersEventArgs>> ReceivedExploitationParametersEvent;
        event EventHandler<GenericEventArgs<ReceivedFrontEndStatesEventArgs>> ReceivedFrontEndStatesEvent;
        event EventHandler<GenericEventArgs<ReceivedConfigurationsEventArgs>> ReceivedConfigurationEvent;
        event EventHandler<GenericEventArgs<ConnexionEventArgs>> ConnexionEstablishedEvent;
        event EventHandler<ComIpTransfertObject> UpdateNoInterrogationDelay;
        event EventHandler<GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs>> ReceivedFrameFromDataLoggerEvent;
        event EventHandler<GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs>> ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent;
    }

    /// <summary>
    /// Surveillance du défaut IP (ping des adresses configurées)
    /// </summary>
    public interface IIpDefaultListener
    {
        bool StartListeningToIpDefault(string[] ipAddresses, int frequency);
        bool StopListeningToIpDefault();
    }

    /// <summary>
    /// Marqueur du transfert en IP direct
    /// </summary>
    public interface IIpDirectDataTransferService
    {
    }
}
