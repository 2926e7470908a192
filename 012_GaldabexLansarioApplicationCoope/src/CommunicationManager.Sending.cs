/*
 * Runs the communication manager's worker loops for outgoing and incoming data, each looping while
 * State is Running. The sending loop waits for a connection, drains the outgoing queue, groups the
 * transmission objects by station address and hands each group to the data-transfer service,
 * logging refused groups. A timer-style callback sets the emission signal that wakes that loop for
 * its next drain. Two receiving loops each wait on their own signal and drain their own queue of
 * operating parameters or current values. They resolve every item to a known station under the
 * station-list lock, refresh that station's communication time and default handling, copy the
 * received data into the matching business objects and raise NewElementArrived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Patterns;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;


namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    /// <summary>
    /// gestionnaire de communication
    /// </summary>
    public partial class CommunicationManager : INotify<IMessage>, IDisposable
    {
        #region methods
        #region private Methods


        /// <summary>
        /// méthode du thread d'envoi du CM
        /// </summary>
        private void SendingThread()
        {
            // Any exception that escapes the loop is logged and ends the thread; it is rethrown
            // only when ExceptionHandler.HandleException returns true.
            try
            {
                LogHandler.Write(0, MODULEID, "Starting the sending thread", "DebugFile", SeverityLevel.Information);

                // State is read on every pass, so a stop request takes effect before the next
                // drain rather than in the middle of one.
                while (State == AutomateState.Running)
                {
                    if (State != AutomateState.Running) break;
                    // While there is no connection, the loop waits up to 500 ms on
                    // m_WaitConnection and checks again. Queued items stay in m_SendingData until
                    // a connection exists.
                    if (!m_IsConnectionEstablished)
                    {
                        m_WaitConnection.WaitOne(500);
                        if (!m_IsConnectionEstablished) continue;
                    }

                    bool found;
                    TransmissionTOD item;
                    // Holds one list per station address and is rebuilt on every pass, so groups
                    // never carry over between drains.
                    List<List<TransmissionTOD>> tods = new List<List<TransmissionTOD>>();

                    // Drains the whole queue and groups items by address, comparing each against
                    // the first element of each group with the default culture-sensitive
                    // string.Compare. For example, a queue of A1, B1, A2 gives the groups [A1, A2]
                    // and [B1], keeping arrival order inside each group.
                    while (m_SendingData.Count > 0)
                    {
                        found = false;
                        item = m_SendingData.Dequeue();
                        // A group is created only when no existing group matches, so at most one
                        // group shares an address and each item is added exactly once.
                        foreach (List<TransmissionTOD> tod in tods)
                        {
                            if (tod.Count > 0 && string.Compare(tod[0].StationAddress, item.StationAddress) == 0)
                            {
                                found = true;
                                tod.Add(item);
                            }
                        }
                        
                        if (!found)
                        {
                            List<TransmissionTOD> itemTransmissionsTODs = new List<TransmissionTOD>(); 
                            itemTransmissionsTODs.Add(item);
                            tods.Add(itemTransmissionsTODs);
                        }
                        
                    }

                    // Receives the error code written by SetTransmissionTOD. It is reset before
                    // each call so that a log entry never shows a previous group's code.
                    int setTransmissionError = 0;
                    foreach (List<TransmissionTOD> item2 in tods)
                    {
                        try
                        {
                            setTransmissionError = 0;
                            // Makes one call per station group. A false return logs the site
                            // number, protocol and transfer number of the group's first item with
                            // the error code. Every group holds at least one item, so index 0 is
                            // always valid.
                            if (!m_DataTransfer.SetTransmissionTOD(item2, out setTransmissionError))
                            {
                                EventLogComplements logEvent = new EventLogComplements();
                                logEvent.StationNumber = item2[0].StationSiteNumber.ToString();
                                string message = string.Format(CultureInfo.InvariantCulture, DTSETTRANSMISSIONTODERRORMESSAGE, item2[0].StationSiteNumber, item2[0].Protocol, item2[0].TransferNumber, setTransmissionError);
                                LogHandler.Write(0, MODULEID, message, "DebugFile", SeverityLevel.Information, logEvent);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one group is logged, and unless the handler asks for a
                            // rethrow, the remaining groups are still sent.
                            LogHandler.Write(0, MODULEID, "Exception in the sending thread: " + ex.Message, "DebugFile", SeverityLevel.Information);
                            if (ExceptionHandler.HandleException(ex))
                            {
                                throw;
                            }
                        }
                    }
                    // Blocks with no timeout until m_WaitEmission is signalled, for example by
                    // SendingTimerCallback. Items enqueued in the meantime wait for that signal,
                    // and a stop request is seen only after it arrives.
                    m_WaitEmission.WaitOne();
                }

                LogHandler.Write(0, MODULEID, "Stopping the sending thread", "DebugFile", SeverityLevel.Information);
            }
            catch (Exception ex)
            {
                // Reached when an exception leaves the loop, including one rethrown from the
                // per-group catch; the thread ends here.
                LogHandler.Write(0, MODULEID, "Exception in the sending thread: " + ex.Message, "DebugFile", SeverityLevel.Information);
                if (ExceptionHandler.HandleException(ex))
                {
                    throw;
                }
            }
        }

        private void SendingTimerCallback(Object state)
        {
            // Releases the sending loop's wait so that it drains the outgoing queue again.
            m_WaitEmission.Set();
        }


        private void ReceivedExploitationParameterThread()
        {
            // The start message below sits inside the loop, so it is written once per pass rather
            // than once per thread.
            while (State == AutomateState.Running)
            {
                try
                {
                    LogHandler.Write(0, MODULEID, "Starting the receiving thread of the operating parameters", "DebugFile", SeverityLevel.Information);
                    // Work happens only while the wait handle exists.
                    if (m_WaitExploitationParameter != null)
                    {
                        // Waits with no timeout, then checks State so that a signal sent during
                        // shutdown exits before any queued parameters are processed.
                        m_WaitExploitationParameter.WaitOne();
                        if (State != AutomateState.Running) break;
                        // A single timestamp is shared by every batch drained in this wake-up and
                        // is used as the station's last correct communication time.
                        DateTime when = DateTime.Now;
                        while (m_ReceivedExploitationParameter.Count > 0)
                        {
                            // Each queued element is a collection of parameter objects. ToList
                            // materialises it so that the first item can be read by index.
                            List<TransmissionExploitationParameterTOD> exploitationParameters = m_ReceivedExploitationParameter.Dequeue().ToList();
                            if (exploitationParameters.Count() > 0)
                            {
                                LogHandler.Write(0, MODULEID, string.Format("Processing of an operating parameter with {0} param(s), there remains {1} operating parameter(s) to process", exploitationParameters.Count(), m_ReceivedExploitationParameter.Count), "DebugFile", SeverityLevel.Information);
                                // The first parameter decides which station has its communication
                                // time and default state refreshed. If that station is unknown,
                                // the whole batch is skipped by the continue below.
                                TransmissionExploitationParameterTOD firstTod = exploitationParameters[0];
                                PLStation station = null;

                                lock (m_LockStationsList)
                                {
                                    // IdentifyBySerialNumber chooses whether stations are matched
                                    // on SerialNumber or on Adress. The first match in the list
                                    // wins.
                                    if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                                    {
                                        station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.SerialNumber == firstTod.StationSerialNumber);
                                    }
                                    else
                                    {
                                        station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == firstTod.StationAddress);
                                    }

                                }

                                if (station == null) continue;

                                SetLastCorrectCommunicationTime(station.Label, when);
                                ManagePLDefault(station, when, false);



                                // Each parameter resolves its own station again, so one batch can
                                // hold parameters for several stations. Parameters whose station
                                // is not found are skipped without a log entry.
                                foreach (TransmissionExploitationParameterTOD paramTOD in exploitationParameters)
                                {
                                    PLStation oStat = null;
                                    lock (m_LockStationsList)
                                    {
                                        if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                                        {
                                            oStat = (PLStation)m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.SerialNumber == paramTOD.StationSerialNumber);                                            
                                        }
                                        else
                                        {
                                            oStat = (PLStation)m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == paramTOD.StationAddress);
                                        }
                                    }

                                    if (oStat != null)
                                    {

                                        // A parameter is matched by transfer number and kind (weekly
                                        // and annual periods are numbered apart) within the station;
                                        // unknown transfer numbers are ignored.
                                        ExploitationParameter oExploitationParam = ((ExploitableStation)oStat).ExploitationParameters.FirstOrDefault(x => x.TransfertNumber == paramTOD.TransferNumber && (x is AnnualPeriod) == (paramTOD is APTOD));
                                        if (oExploitationParam != null)
                                        {
                                            ExploitationParameter ParameterTOTreat = oExploitationParam;
                                            // Attaches the resolved station to the matched
                                            // parameter before it is updated and published.
                                            ParameterTOTreat.Station = (ExploitableStation)oStat;
                                            WeeklyPeriod wp = ParameterTOTreat as WeeklyPeriod;
                                            AnnualPeriod ap = ParameterTOTreat as AnnualPeriod;
                                            // The timestamp comes from the received object's date.
                                            // Receiving any weekly or annual period for a station
                                            // flagged IsNewPL clears that flag.
                                            if (wp != null)
                                            {
                                                wp.TimeStamp = paramTOD.Date;
                                                if (wp.Station is PLStation && ((PLStation)wp.Station).IsNewPL) ((PLStation)wp.Station).IsNewPL = false;
                                            }
                                            else if (ap != null)
                                            {
                                                ap.TimeStamp = paramTOD.Date;
                                                if (ap.Station is PLStation && ((PLStation)ap.Station).IsNewPL) ((PLStation)ap.Station).IsNewPL = false;
                                            }
                                            // Received days are matched to the parameter's days by
                                            // DayOfWeek, and days the parameter does not have are
                                            // ignored.
                                            if (paramTOD is WPTOD && wp != null)
                                            {
                                                foreach (WPDayTOD wpdaytod in ((WPTOD)paramTOD).WPDayList)
                                                {
                                                    WPDay wpday = wp.WeeklyPeriodDays.FirstOrDefault(x => x.DayOfWeek == wpdaytod.DayOfWeek);
                                                    if (wpday != null)
                                                    {
                                                        // Slices are copied by position: an existing slice
                                                        // at index i is overwritten. Beyond the existing
                                                        // count, a new slice is appended only when the
                                                        // received end time is non-zero in ticks. Existing
                                                        // slices beyond the received count are kept
                                                        // unchanged. For example, with 2 stored slices and 3
                                                        // received ones whose third ends at a non-zero time,
                                                        // the first two are overwritten and the third is
                                                        // appended. Because a skipped slice adds nothing, a
                                                        // later slice is appended at the next free position,
                                                        // not at its own index.
                                                        for (int i = 0; i < wpdaytod.WPDayTimeSlice.Count(); i++)
                                                        {
                                                            WPTimeSliceTOD tod = wpdaytod.WPDayTimeSlice[i];
                                                            WPTimeSlice s = null;
                                                            if (i < wpday.WeeklyPeriodTimeSlices.Count()) s = wpday.WeeklyPeriodTimeSlices[i];
                                                            else
                                                                if (tod.EndTime.Ticks != 0)
                                                                {
                                                                    s = new WPTimeSlice();
                                                                    wpday.AddWeeklyPeriodTimeSlices(s);
                                                                }
                                                            if (s != null)
                                                            {
                                                                s.StartTime = tod.StartTime;
                                                                s.EndTime = tod.EndTime;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else if (paramTOD is APTOD && ap != null)
                                            {
                                                // An annual period takes its start and stop day,
                                                // month, hour and minute straight from the received
                                                // object.
                                                APTOD apTOD = (APTOD)paramTOD;
                                                ap.StartDay = apTOD.StartDay;
                                                ap.StartMonth = apTOD.StartMonth;
                                                ap.StartHour = apTOD.StartHour;
                                                ap.StartMinute = apTOD.StartMinute;
                                                ap.StopDay = apTOD.StopDay;
                                                ap.StopMonth = apTOD.StopMonth;
                                                ap.StopHour = apTOD.StopHour;
                                                ap.StopMinute = apTOD.StopMinute;
                                            }


                                            // Only station-category parameters are published, and
                                            // only when routing is not Forbidden. They are then
                                            // marked Acquired and sent through NewElementArrived.
                                            // Parameters of other categories are updated without
                                            // any event.
                                            if (ParameterTOTreat.Category == ParamExploitationCategory.StationParameter)
                                            {
                                                if (ParameterTOTreat.RoutingState != RoutingState.Forbidden)
                                                {
                                                    ParameterTOTreat.RoutingState = RoutingState.Acquired;
                                                    if (NewElementArrived != null) NewElementArrived(this, new GenericEventArgs<IMessage>(ParameterTOTreat));
                                                }
                                            }
                                        }
                                    }
                                }


                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged, and the loop carries on with the next wait unless
                    // the handler asks for a rethrow, which ends the thread.
                    LogHandler.Write(0, MODULEID, "Exception in the receiving thread of the operating parameters: " + ex.Message, "DebugFile", SeverityLevel.Information);
                    if (ExceptionHandler.HandleException(ex))
                    {
                        throw;
                    }
                }

            }
            LogHandler.Write(0, MODULEID, "Stopping the receiving thread of the operating parameters", "DebugFile", SeverityLevel.Information);
        }

        /// <summary>
        /// Returns the station's transmission information whose transfer number equals the received
        /// one and whose TransmissionType, mapped through MappingBOToTOD, equals the received type.
        /// It returns null when the argument is not a ReceivedInformationTOD or when nothing
        /// matches.
        /// </summary>
        private TransmissionInformation GetTransInformationFromTOD<T>(PLStation plStation, T DataTod)
        {
            TransmissionInformation returnValue = null;
            Information info = null;
            // Keeps only the station's informations that carry a TransmissionInformation
            // extension. The Where is lazy and is enumerated by the FirstOrDefault below.
            IEnumerable<Information> oInfos = plStation.ConcatInformations().Where(x => x.ExtendedInformation != null && x.ExtendedInformation is TransmissionInformation);

            ReceivedInformationTOD recInfoTod = DataTod as ReceivedInformationTOD;
            if (recInfoTod != null)
            {
                info = oInfos.FirstOrDefault(x => x.ExtendedInformation is TransmissionInformation && ((TransmissionInformation)x.ExtendedInformation).TransferNumber == recInfoTod.TransferNumber && MappingBOToTOD(((TransmissionInformation)x.ExtendedInformation).TransmissionType) == recInfoTod.Type);

                if (info != null)
                {
                    returnValue = info.ExtendedInformation as TransmissionInformation;
                }
            }

            return returnValue;

        }





        /// <summary>
        /// Applies received current values to the known stations' informations and publishes the
        /// accepted ones through NewElementArrived.
        /// </summary>
        private void ReceivedCurrentStatesThread()
        {
            // Tracks the addresses whose communication time was already refreshed in the current
            // batch, so that each station is refreshed once per batch. It is cleared for every
            // dequeued batch.
            List<string> changedStations = new List<string>();

            LogHandler.Write(0, MODULEID, "Starting the receiving thread of the current values", "DebugFile", SeverityLevel.Information);

            while (State == AutomateState.Running)
            {
                try
                {
                    if (m_WaitCurrentStates != null)
                    {
                        LogHandler.Write(0, MODULEID, "Waiting for a current value", "DebugFile", SeverityLevel.Information);
                        m_WaitCurrentStates.WaitOne();

                        if (State != AutomateState.Running) break;
                        // The counter and start time cover every batch drained in one wake-up and
                        // feed the summary log written after the drain.
                        int nbInfoProcessed = 0;
                        DateTime time11 = DateTime.Now;

                        while (m_ReceivedCurrentStates.Count > 0)
                        {
                            List<ReceivedInformationTOD> currentstates = m_ReceivedCurrentStates.Dequeue();
                            List<string> adresses = currentstates.Select(x => x.StationAdress).Distinct().ToList();

                            DateTime time1 = DateTime.Now;
                            changedStations.Clear();
                            // The resolved station is cached across the batch, and a lookup is
                            // repeated only when an item's serial number or address differs from
                            // the cached one. For example, items for stations A, A, B, A cause
                            // three lookups.
                            PLStation station = null;
                            if (currentstates.Count() > 0)
                            {
                                nbInfoProcessed += currentstates.Count();
                                LogHandler.Write(0, MODULEID, string.Format("Processing a current value for {0} informations, there are {1} current values to process", currentstates.Count(), m_ReceivedCurrentStates.Count), "DebugFile", SeverityLevel.Information);
                            }
                            foreach (ReceivedInformationTOD infoTOD in currentstates)
                            {
                                if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                                {
                                    if (station == null || infoTOD.StationSerialNumber != station.SerialNumber)
                                    {
                                        lock (m_LockStationsList)
                                        {
                                            station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.SerialNumber == infoTOD.StationSerialNumber);                                         
                                        }
                                    }
                                }
                                else
                                {
                                    if (station == null || infoTOD.StationAdress != station.Adress)
                                    {
                                        lock (m_LockStationsList)
                                        {
                                            station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == infoTOD.StationAdress);
                                        }
                                    }
                                }


                                // An item for an unknown station is logged and skipped. The cache
                                // is then null, so the next item triggers a fresh lookup.
                                if (station == null)
                                {
                                    LogHandler.Write(0, MODULEID, string.Format(" infoTOD (transfer number{0}, site number {1}) with unknown equipment ", infoTOD.TransferNumber, infoTOD.StationSiteNumber), "DebugFile", SeverityLevel.Information);
                                    continue;
                                }
                                // Overwrites the station's serial number and address with the
                                // received values, so the identifier not used for matching follows
                                // what the equipment reports.
                                station.SerialNumber = infoTOD.StationSerialNumber;
                                station.Adress = infoTOD.StationAdress;



                                // The once-per-batch refresh is keyed by address even when
                                // stations are identified by serial number.
                                if (!changedStations.Contains(infoTOD.StationAdress))
                                {
                                    SetLastCorrectCommunicationTime(station.Label, time1);
                                    ManagePLDefault(station, time1, false);
                                    changedStations.Add(infoTOD.StationAdress);
                                }

                                TransmissionInformation transInformation = this.GetTransInformationFromTOD(station, infoTOD);
                                if (transInformation != null)
                                {
                                    Information info = transInformation.Information;

                                    TransmissionInformation oTransInfo = info.ExtendedInformation as TransmissionInformation;
                                    // A value is accepted for a Request-direction information that
                                    // is not locked, or for an Acquisition-direction information
                                    // whose routing is not Forbidden. Any other value is dropped
                                    // without a log entry.
                                    if ((oTransInfo.TransferDirection == TransferDirection.Request && !info.IsLocked) || (oTransInfo.TransferDirection == TransferDirection.Acquisition && oTransInfo.RoutingState != RoutingState.Forbidden))
                                    {

                                        Information MsgInformation = transInformation.Information;
                                        // Copies the value, timestamp and lock flag, and marks
                                        // routing Acquired before the event, so that subscribers
                                        // see the updated object.
                                        MsgInformation.SetValue(infoTOD.Value);
                                        MsgInformation.TimeStamp = infoTOD.Date;
                                        MsgInformation.IsPLLocked = infoTOD.IsPlLocked;
                                        (MsgInformation.ExtendedInformation as TransmissionInformation).RoutingState = RoutingState.Acquired;
                                        if (NewElementArrived != null) NewElementArrived(this, new GenericEventArgs<IMessage>(MsgInformation));
                                    }
                                }
                                else
                                {
                                    LogHandler.Write(0, MODULEID, string.Format("inexistent transmission information, (infoTOD transmission number {0}, site number {1})", infoTOD.TransferNumber, infoTOD.StationSiteNumber), "DebugFile", SeverityLevel.Information);
                                }

                            }
                        }
                        // The summary is written only when at least one information was dequeued
                        // during this wake-up.
                        if (nbInfoProcessed != 0)
                        {
                            var timeProcessing = DateTime.Now;
                            var message = string.Format("{1} informations of the equipment processed in {0}", timeProcessing - time11, nbInfoProcessed);
                            LogHandler.Write(0, MODULEID, message, "DebugFile", SeverityLevel.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged only when the handler asks for a rethrow. Otherwise
                    // it is ignored and the loop waits again.
                    if (ExceptionHandler.HandleException(ex))
                    {
                        LogHandler.Write(0, 0, string.Format("Unhandled exception: {0}", ex), "DebugFile", SeverityLevel.Important);
                        throw;
                    }
                }
            }
            // Reached when State leaves Running or after the wait returns during shutdown.
            LogHandler.Write(0, MODULEID, "Stopping the receiving thread of the current values", "DebugFile", SeverityLevel.Information);
        }
        #endregion


        #endregion
    }
}
