/*
 * Routes diagnostic messages from the front end to the matching logical information on the global
 * station or on a PL station, updating its value and raising NewElementArrived either inline or
 * through UpdateAndNotifyInfoDiag. The handlers for current states, archives, exploitation
 * parameters, configurations and front-end states only enqueue the payload and signal a wait
 * handle, so the real processing happens on whichever consumer waits on that handle. The
 * data-logger handlers find a station and then either refresh its communication time or raise
 * ResetConfigurationRead. The static MappingBOToTOD overloads copy business objects into transfer
 * objects. Every station lookup holds m_LockStationsList, but the found logical information is
 * changed after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Patterns;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    /// <summary>
    /// CommunicationManager is a singleton class handling all communication functionalities.
    /// </summary>
    public partial class CommunicationManager : IDisposable, INotify<IMessage>
    {
        #region Methods

        #region Diag management

        /// <summary>
        ///     Manage the received diag and update the Globale station from the received diag 
        /// </summary>
        /// <param name="diag"> object containing information for the global state</param>
        private void IPDiagManagement(ReceivedFrontEndDiagTOD diag)
        {
            // Only the first GlobalStation in list order is used. If the list has none, the diag
            // is dropped with no log and no event.
            Station station = null;

            // The lock covers only the search. The logical informations of the returned station
            // are read and written after the lock is released.
            lock (m_LockStationsList)
            {
                station = m_StationsList.OfType<GlobalStation>().FirstOrDefault();
            }

            if (station != null)
            {
                // Takes the first logical information whose extension is an IPDiag. Other entries
                // on the global station are left untouched.
                LogicalInformation li = ((Station)station).LogicalInformations.FirstOrDefault(x => x.ExtendedInformation is IPDiag);

                if (li != null)
                {
                    // This handler writes Value and TimeStamp itself and raises the event inline.
                    // The Frontal, communication-state and PL-support handlers hand this work to
                    // UpdateAndNotifyInfoDiag instead.
                    li.Value = diag.Value; // Etat
                    li.TimeStamp = diag.Date;

                    // The null check skips raising the event when there are no subscribers.
                    // Subscribers receive the updated logical information itself as the message.
                    if (NewElementArrived != null)
                    {
                        NewElementArrived(this, new GenericEventArgs<IMessage>(li));
                    }
                }
            }
        }

        /// <summary>
        /// Applies a front-end diagnostic to the global station's entry whose Diagnostic function
        /// is FrontEndDiagnostic. Updating and notifying are delegated to UpdateAndNotifyInfoDiag.
        /// </summary>
        private void FrontalDiagManagement(ReceivedFrontEndDiagTOD diag)
        {
            Station station = null;

            lock (m_LockStationsList)
            {
                // Selects the same station as IPDiagManagement, the first GlobalStation, using
                // is/as instead of OfType.
                station = m_StationsList.FirstOrDefault(x => x is GlobalStation) as Station;
            }

            if (station != null)
            {
                // The "is Diagnostic" test is false for a null extension, so the as-cast after &&
                // runs only on Diagnostic instances and cannot yield null there.
                LogicalInformation li = station.LogicalInformations.FirstOrDefault(x => x.ExtendedInformation is Diagnostic
                    && (x.ExtendedInformation as Diagnostic).Function == DiagnosticFunction.FrontEndDiagnostic);

                if (li != null)
                {
                    UpdateAndNotifyInfoDiag(li, diag);
                }
            }
        }

        /// <summary>
        /// Unlike the two global handlers, the PL handlers find their station through the address
        /// carried by the diag.
        /// </summary>
        private void PLDiagManagement(ReceivedFrontEndDiagTOD diag)
        {
            PLStation station = null;

            lock (m_LockStationsList)
            {
                // If several PL stations share one address, only the first in list order receives
                // the diag.
                station = m_StationsList.OfType<PLStation>().FirstOrDefault((PLStation x) => x.Adress == diag.Address);
            }

            if (station != null)
            {
                // Takes the first entry whose extension is a PLDiag.
                LogicalInformation li = ((Station)station).LogicalInformations.FirstOrDefault(x => x.ExtendedInformation != null
                    && x.ExtendedInformation is PLDiag);

                if (li != null)
                {
                    // Only Value is copied here. The entry's TimeStamp is not changed, whereas
                    // IPDiagManagement also copies diag.Date.
                    li.Value = diag.Value;

                    if (NewElementArrived != null)
                    {
                        NewElementArrived(this, new GenericEventArgs<IMessage>(li));
                    }
                }
            }
        }

        /// <summary>
        /// Updates the NSD diagnostic entry of the PL station at the diag address. The station
        /// lookup is identical to PLDiagManagement.
        /// </summary>
        private void CommunicationStateManagement(ReceivedFrontEndDiagTOD diag)
        {
            PLStation station = null;

            lock (m_LockStationsList)
            {
                station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == diag.Address);
            }

            if (station != null)
            {
                LogicalInformation li = station.LogicalInformations.FirstOrDefault(x => x.ExtendedInformation != null
                    && x.ExtendedInformation is Diagnostic && (x.ExtendedInformation as Diagnostic).Function == DiagnosticFunction.NSD);

                if (li != null)
                {
                    UpdateAndNotifyInfoDiag(li, diag);
                }
            }
        }

        /// <summary>
        /// Same as CommunicationStateManagement except that it matches the MainPlSupport diagnostic
        /// function.
        /// </summary>
        private void MainPlSupportManagement(ReceivedFrontEndDiagTOD diag)
        {
            PLStation station = null;

            lock (m_LockStationsList)
            {
                station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == diag.Address);
            }

            if (station != null)
            {
                LogicalInformation li = station.LogicalInformations.FirstOrDefault(x => x.ExtendedInformation != null
                    && x.ExtendedInformation is Diagnostic && (x.ExtendedInformation as Diagnostic).Function == DiagnosticFunction.MainPlSupport);

                if (li != null)
                {
                    UpdateAndNotifyInfoDiag(li, diag);
                }
            }
        }

        /// <summary>
        /// Same as MainPlSupportManagement except that it matches the SecondaryPlSupport diagnostic
        /// function.
        /// </summary>
        private void SecondaryPlSupportManagement(ReceivedFrontEndDiagTOD diag)
        {
            PLStation station = null;

            lock (m_LockStationsList)
            {
                station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == diag.Address);
            }

            if (station != null)
            {
                LogicalInformation li = station.LogicalInformations.FirstOrDefault(x => x.ExtendedInformation != null
                    && x.ExtendedInformation is Diagnostic && (x.ExtendedInformation as Diagnostic).Function == DiagnosticFunction.SecondaryPlSupport);

                if (li != null)
                {
                    UpdateAndNotifyInfoDiag(li, diag);
                }
            }
        }

        /// <summary>
        ///     Manage the received diag and update the concerned station
        /// </summary>
        /// <param name="diag"> object containing informations for the concerned station</param>
        /// <param name="state">Type of what the station is (front-end, PL, modem...)</param>
        private void ManageReceivedDiagInfo(ReceivedFrontEndDiagTOD diag, FrontEndState state)
        {
            // A null diag is ignored whatever the state.
            if (diag != null)
            {
                // Dispatches on the kind of front-end state. For Modem, or for any value not
                // listed here, nothing is updated and nothing is raised.
                if (state == FrontEndState.IP)
                {
                    this.IPDiagManagement(diag);
                }
                else if (state == FrontEndState.Frontal)
                {
                    this.FrontalDiagManagement(diag);
                }
                else if (state == FrontEndState.Modem)
                {
                    // Old Generation Modem is no more managed
                }
                else if (state == FrontEndState.PL)
                {
                    this.PLDiagManagement(diag);
                }
                else if (state == FrontEndState.CommunicationState)
                {
                    this.CommunicationStateManagement(diag);
                }
                else if (state == FrontEndState.MainPlSupport)
                {
                    this.MainPlSupportManagement(diag);
                }
                else if (state == FrontEndState.SecondaryPlSupport)
                {
                    this.SecondaryPlSupportManagement(diag);
                }
            }
        }

        #endregion

        /// <summary>
        ///     Méthode appelé lorsque une current state est reçue.
        /// </summary>
        /// <param name="sender">sender de l'event</param>
        /// <param name="e">paramètre nécessaire pour récupérer les informations</param>
        private void CurrentStatesEventReceived(object sender, GenericEventArgs<ReceivedCurrentStatesEventArgs> e)
        {
            // When the queue is null, the event is discarded without being logged.
            if (m_ReceivedCurrentStates != null)
            {
                // The whole list is enqueued as one item, so the logged Count counts batches, not
                // states. For example, two events of 5 states each that have not yet been consumed
                // give a Count of 2.
                List<ReceivedInformationTOD> infoTODList = e.Data.ReceivedCurrentStatesList;
                m_ReceivedCurrentStates.Enqueue(infoTODList);
                // The handle is set after the enqueue, so a consumer woken by it finds the item
                // already queued.
                m_WaitCurrentStates.Set();

                LogHandler.Write(0, CommunicationManager.MODULEID, string.Format("CurrentStatesEventReceived: {0} event(s) in queue", this.m_ReceivedCurrentStates.Count), "DebugFile", SeverityLevel.Information);
            }
        }

        /// <summary>
        ///     Méthode appelé lorsque les archives sont reçues.
        /// </summary>
        /// <param name="sender">sender de l'event</param>
        /// <param name="e">paramètre nécessaire pour récupérer les informations.</param>
        private void ArchivesEventReceived(object sender, GenericEventArgs<ReceivedArchivesEventArgs> e)
        {
            if (m_ReceivedArchive != null)
            {
                // Archive records are enqueued one by one, so Count here counts records. For
                // example, two events of 3 archives each that have not yet been consumed give a
                // Count of 6.
                foreach (ReceivedInformationTOD info in e.Data.ReceivedArchivesList)
                {
                    m_ReceivedArchive.Enqueue(info);
                }

                // ArchiveEventSet is called once per event, only after all of its records are
                // queued.
                ArchiveEventSet();

                LogHandler.Write(0, CommunicationManager.MODULEID, string.Format("ArchivesEventReceived: {0} event(s) in queue", this.m_ReceivedArchive.Count), "DebugFile", SeverityLevel.Information);
            }
        }

        /// <summary>
        ///     Méthode appelé lorsque les paramètre d'exploitation sont reçue.
        /// </summary>
        /// <param name="sender">sender de l'event</param>
        /// <param name="e">paramètre nécessaire pour récupérer les informations.</param>
        private void ExploitationParameterEventReceived(object sender, GenericEventArgs<ReceivedExploitationParametersEventArgs> e)
        {
            if (m_ReceivedExploitationParameter != null)
            {
                // Each event contributes a single exploitation-parameter item, which is then
                // signalled and logged like the current states.
                m_ReceivedExploitationParameter.Enqueue(e.Data.ExploitationParameter);
                m_WaitExploitationParameter.Set();

                LogHandler.Write(0, CommunicationManager.MODULEID, string.Format("ExploitationParameterEventReceived: {0} event(s) in queue", this.m_ReceivedExploitationParameter.Count), "DebugFile", SeverityLevel.Information);
            }
        }

        /// <summary>
        ///     Method triggered when a new configuration information message is received.
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">object parameter containing the information</param>
        private void ConfigurationEventReceived(object sender, GenericEventArgs<ReceivedConfigurationsEventArgs> e)
        {
            // Configurations and front-end states follow the same enqueue-then-signal pattern, but
            // nothing is logged for them.
            if (m_ReceivedConfiguration != null)
            {
                m_ReceivedConfiguration.Enqueue(e.Data.Configuration);
                m_WaitConfiguration.Set();
            }
        }

        /// <summary>
        ///  Method triggered when a frontEndState information message is received
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">object parameter containing the information</param>
        private void FrontEndStatesEventReceived(object sender, GenericEventArgs<ReceivedFrontEndStatesEventArgs> e)
        {
            if (m_ReceivedFrontEndStates != null)
            {
                m_ReceivedFrontEndStates.Enqueue(e.Data.FrontEndStates);
                m_WaitFrontEndStates.Set();
            }
        }

        /// <summary>
        /// Any frame received from a data logger counts as a sign of correct communication with the
        /// matching PL station.
        /// </summary>
        private void FrameFromDataLoggerReceived(object sender, GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs> e)
        {
            PLStation station = null;

            lock (m_LockStationsList)
            {
                // A communication setting chooses the key used to identify the station: its serial
                // number or its PL address.
                if (this.initComObject.CommunicationParameters.IdentifyBySerialNumber)
                {
                    station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.SerialNumber == e.Data.Station.SerialNumber);
                }
                else
                {
                    station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == e.Data.Station.PlAddress);
                }
            }

            if (station != null)
            {
                // DateTime.Now is read separately for each call, so the two calls can receive
                // slightly different times.
                SetLastCorrectCommunicationTime(station.Label, DateTime.Now);
                ManagePLDefault(station, DateTime.Now, false);
            }
        }

        /// <summary>
        /// Does not change any station data. It only raises ResetConfigurationRead with the
        /// matching data-logger station.
        /// </summary>
        private void ReceivedConfigurationRequestAndSendFromDataLoggerReceived(object sender, GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs> e)
        {
            Station station = null;

            lock (m_LockStationsList)
            {
                // Matches the station's Label against the data logger's Name, restricted to
                // equipment type "DL", and searches stations of every type.
                station = m_StationsList.FirstOrDefault(x => x.EquipmentType == "DL" && x.Label == e.Data.Station.Name);
            }

            if (station != null)
            {
                if (ResetConfigurationRead != null)
                {
                    ResetConfigurationRead(this, station);
                }
            }
        }

        #region Transfer Fonctions

        #region TODs To BO Fonctions

        /// <summary>
        /// Maps each business transmission type to the transfer value of the same name.
        /// </summary>
        private static TransmissionTypeTOD MappingBOToTOD(TransmissionType transTypeBo)
        {
            TransmissionTypeTOD returnValue;

            switch (transTypeBo)
            {
                case TransmissionType.InformationalEvent:
                    returnValue = TransmissionTypeTOD.InformationalEvent;
                    break;
                case TransmissionType.AlarmEvent:
                    returnValue = TransmissionTypeTOD.AlarmEvent;
                    break;
                case TransmissionType.DisturbanceEvent:
                    returnValue = TransmissionTypeTOD.DisturbanceEvent;
                    break;
                case TransmissionType.ComebackEvent:
                    returnValue = TransmissionTypeTOD.ComebackEvent;
                    break;
                case TransmissionType.FallEvent:
                    returnValue = TransmissionTypeTOD.FallEvent;
                    break;
                case TransmissionType.EndOfDisturbanceEvent:
                    returnValue = TransmissionTypeTOD.EndOfDisturbanceEvent;
                    break;
                case TransmissionType.EndOfTechnicalDefault:
                    returnValue = TransmissionTypeTOD.EndOfTechnicalDefault;
                    break;
                case TransmissionType.FloatingAlarmEvent:
                    returnValue = TransmissionTypeTOD.FloatingAlarmEvent;
                    break;
                case TransmissionType.FloatingDisturbanceEvent:
                    returnValue = TransmissionTypeTOD.FloatingDisturbanceEvent;
                    break;
                case TransmissionType.CurrentStateEvent:
                    returnValue = TransmissionTypeTOD.CurrentStateEvent;
                    break;
                case TransmissionType.ResetEvent:
                    returnValue = TransmissionTypeTOD.ResetEvent;
                    break;
                case TransmissionType.ArchiveEvent:
                    returnValue = TransmissionTypeTOD.ArchiveEvent;
                    break;
                case TransmissionType.Attr:
                    returnValue = TransmissionTypeTOD.Attr;
                    break;
                case TransmissionType.Detr:
                    returnValue = TransmissionTypeTOD.Detr;
                    break;
                // Any value without a case, including one added to TransmissionType later, is sent
                // as InformationalEvent.
                default:
                    returnValue = TransmissionTypeTOD.InformationalEvent;
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Fills a transfer object for a binary (Bit) value sent outward with no conversion.
        /// </summary>
        private static void MappingBOToTOD(LogicalInformation li, ref TransmissionInformationTOD infoTod)
        {
            // Informations d'équipements
            infoTod.ConversionType = Framework.CommTransferObjectData.ConversionType.None;
            infoTod.DataType = DataTypeTOD.Bit;
            infoTod.TransferType = InformationDirectionTOD.Out;
            infoTod.Value = li.Value;
            infoTod.PLLock = li.IsPLLocked;
            infoTod.PLLockIHM = li.IsPLLockedIHM;

            // When the extension is not a TransmissionInformation, TransferNumber keeps whatever
            // value infoTod already held.
            TransmissionInformation transInfo = li.ExtendedInformation as TransmissionInformation;

            if (transInfo != null)
            {
                infoTod.TransferNumber = transInfo.TransferNumber;
            }

            // Station-related fields are filled last by MappingStationBOToTOD.
            MappingStationBOToTOD(li, ref infoTod);
        }

        /// <summary>
        /// Fills a transfer object for an analogue value sent outward.
        /// </summary>
        private static void MappingBOToTOD(NumericInformation ni, ref TransmissionInformationTOD infoTod)
        {
            // Informations d'équipements
            infoTod.DataType = DataTypeTOD.Analogue;
            infoTod.TransferType = InformationDirectionTOD.Out;
            infoTod.Value = ni.Value;
            infoTod.PLLock = ni.IsPLLocked;
            infoTod.PLLockIHM = ni.IsPLLockedIHM;

            TransmissionInformation transInfo = ni.ExtendedInformation as TransmissionInformation;

            // Without a TransmissionInformation extension, neither ConversionType nor
            // TransferNumber is set here. The Bit overload, by contrast, always sets
            // ConversionType to None.
            if (transInfo != null)
            {
                // Only the parameters of the chosen conversion are written. For example, Affine
                // sets coefficients A and B and leaves MultiplicationGain as it was, while
                // Durostur sets only the gain.
                switch (transInfo.Conversion)
                {
                    case BusinessObjects.ConversionType.Affine:
                        infoTod.ConversionType = Framework.CommTransferObjectData.ConversionType.Affine;
                        infoTod.AffineCoefficiantA = transInfo.AffineCoefA;
                        infoTod.AffineCoefficiantB = transInfo.AffineCoefB;
                        break;
                    case BusinessObjects.ConversionType.Durostur:
                        infoTod.ConversionType = Framework.CommTransferObjectData.ConversionType.Durostur;
                        infoTod.MultiplicationGain = transInfo.MultiplicationGain;
                        break;
                    case BusinessObjects.ConversionType.None:
                        infoTod.ConversionType = Framework.CommTransferObjectData.ConversionType.None;
                        break;
                }

                infoTod.TransferNumber = transInfo.TransferNumber;
            }

            MappingStationBOToTOD(ni, ref infoTod);
        }

        /// <summary>
        /// Convert a Weekly Period BO object into a Weekly Period TOD object
        /// </summary>
        /// <param name="wp">Weekly Period BO object</param>
        /// <param name="wpTod">Return Weekly Period TOD object</param>
        private static void MappingBOToTOD(WeeklyPeriod wp, ref WPTOD wpTod)
        {
            // Copies the transfer number from the business object's TransfertNumber property.
            wpTod.TransferNumber = wp.TransfertNumber;

            // The station address, site number, serial number and protocol are copied only when
            // the station is a PLStation. Otherwise they keep their previous values.
            PLStation station = wp.Station as PLStation;

            if (station != null)
            {
                wpTod.StationAddress = station.Adress;
                wpTod.StationSiteNumber = station.SiteNumber;
                wpTod.StationSerialNumber = station.SerialNumber;

                // For ProductionP13, or for any protocol not listed, wpTod.Protocol is left
                // unchanged.
                switch (station.Protocol)
                {
                    case BusinessObjects.Protocol.ProductionP13:
                        break;
                    case BusinessObjects.Protocol.AT30:
                        wpTod.Protocol = Framework.LacbusPcMessage.SubProtocol.AT30;
                        break;
                    case BusinessObjects.Protocol.ApplicationUserP13:
                        wpTod.Protocol = Framework.LacbusPcMessage.SubProtocol.ApplicationUserP13;
                        break;
                }
            }

            // A new day list replaces any list already present, so the days of repeated calls do
            // not accumulate.
            wpTod.WPDayList = new List<WPDayTOD>();

            // The day order of the business object is kept, with one WPDayTOD per WPDay, including
            // days that have no time slices.
            foreach (WPDay wpDay in wp.WeeklyPeriodDays)
            {
                WPDayTOD wpDayTOD = new WPDayTOD();
                wpDayTOD.WPDayTimeSlice = new List<WPTimeSliceTOD>();

                foreach (WPTimeSlice timeSlice in wpDay.WeeklyPeriodTimeSlices)
                {
                    WPTimeSliceTOD wpTimeSliceTOD = new WPTimeSliceTOD();
                    // Each time slice carries its parent day's DayOfWeek. For example, a Monday
                    // with two slices becomes one WPDayTOD holding two slices that both say
                    // Monday.
                    wpTimeSliceTOD.DayOfWeek = wpDay.DayOfWeek;
                    wpTimeSliceTOD.StartTime = timeSlice.StartTime;
                    wpTimeSliceTOD.EndTime = timeSlice.EndTime;

                    wpDayTOD.WPDayTimeSlice.Add(wpTimeSliceTOD);
                }

                wpTod.WPDayList.Add(wpDayTOD);
            }
        }
        #endregion

        #endregion

        #endregion
    }
}
