/*
 * Runs two background worker loops for the communication manager. Each loop blocks on a wait
 * handle and drains its queue while State stays Running. The configuration loop matches each
 * received configuration to a station, decodes it and writes one semicolon-separated CSV file per
 * configuration part into an Equipments folder beside the executing assembly. After the last part
 * it records the communication time, updates the station status and raises the new-configuration
 * flag. The front-end loop passes each diagnosis entry whose Number is not -1 to
 * ManageReceivedDiagInfo. Changed informations are published through NewElementArrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.DateHelper;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Patterns;
using Galdabex.Lansario.Framework.Common.Queue;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using System.Reflection;

namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    public partial class CommunicationManager : INotify<IMessage>, IDisposable
    {
        #region Private methods

        /// <summary>
        /// Thread method of reception of the configurations
        /// </summary>
        private void ReceivedConfigurationThread()
        {
            LogHandler.Write(0, MODULEID, "Starting the receiving thread of the configurations",
            "DebugFile", SeverityLevel.Log);

            // The try sits inside the loop. An exception that HandleException does not ask to
            // rethrow therefore only abandons the current batch, and the thread goes back to
            // waiting for the next signal.
            while (State == AutomateState.Running)
            {
                try
                {
                    if (m_WaitConfiguration != null)
                    {
                        // Blocks until a producer signals the handle. State is checked again after
                        // waking, so a signal sent for shutdown exits the loop without draining
                        // the queue.
                        m_WaitConfiguration.WaitOne();
                        if (State != AutomateState.Running) break;

                        // Captured once per wake-up, so every configuration drained in this batch
                        // reports the same diagnosis time.
                        var diagDate = DateTime.Now;

                        // store the decoded configuration in the table of the configurations
                        while (m_ReceivedConfiguration.Count > 0)
                        {
                            // Null entries in the queue are skipped without any other effect.
                            ReceivedConfigurationTOD currentConfiguration = m_ReceivedConfiguration.Dequeue();
                            if (currentConfiguration != null)
                            {
                                PLStation matchingStation;

                                lock (m_LockStationsList)
                                {
                                    // IdentifyBySerialNumber picks the matching key, either serial
                                    // number or address. The list is searched only while
                                    // m_LockStationsList is held, and the matched reference is
                                    // used after the lock is released.
                                    if (initComObject.CommunicationParameters.IdentifyBySerialNumber)
                                    {
                                        matchingStation = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.SerialNumber == currentConfiguration.StationSerialNumber);
                                    }
                                    else
                                    {
                                        matchingStation = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Adress == currentConfiguration.StationAdress);
                                    }
                                }

                                // Generates diagnosis table based on configuration transfer object.
                                int currentUiCount;
                                // Decoding happens before the station check, so configurations for
                                // unknown stations are still decoded. Later steps read UiCount
                                // from the returned object; the out value currentUiCount is not
                                // read again.
                                currentConfiguration = m_DataTransfer.DecodeConfiguration(currentConfiguration, out currentUiCount);

                                // A configuration with no matching station is dropped here: no
                                // file is written and no status changes.
                                if (matchingStation == null)
                                    continue;

                                // The target folder is "<assembly directory>\Equipments\", joined
                                // with a literal backslash, and is created on first use.
                                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                path += "\\Equipments\\";

                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }

                                // The listing is taken before the part number is checked and is
                                // only used when the part is 1.
                                string[] files = Directory.GetFiles(path);
                                // Part 1 starts a new configuration set, so every
                                // "<Label>_<part>.csv" file of the station is removed first.
                                if(currentConfiguration.CurrentConfigurationUi == 1)
                                {
                                    foreach (var f in files)
                                    {
                                        // This is a plain prefix test. With label "P1" it removes
                                        // "P1_3.csv", and also any other file whose name starts
                                        // with "P1_".
                                        if(Path.GetFileName(f).StartsWith(matchingStation.Label + "_"))
                                        {
                                            File.Delete(f);
                                        }
                                    }
                                }
                                // Kept outside the writer block for the completion check made
                                // after the file is written.
                                var uiCount = currentConfiguration.UiCount;
                                // Builds a single file name from the label and part number, for
                                // example label "P1" and part 2 give "<path>P1_2.csv". Opening
                                // with append false replaces an existing file of the same part.
                                files = new string[] { path + matchingStation.Label + "_" + currentConfiguration.CurrentConfigurationUi + ".csv"};
                                foreach (var file in files)
                                {
                                    using (StreamWriter sw = new StreamWriter(file, false))
                                    {
                                        // The header row is address;serial;UiCount;part. The two
                                        // WriteLine calls end that row and leave a blank line
                                        // before the data rows.
                                        sw.Write(currentConfiguration.StationAdress + ";" + currentConfiguration.StationSerialNumber + ";"
                                            + currentConfiguration.UiCount + ";" + currentConfiguration.CurrentConfigurationUi);
                                        sw.WriteLine();
                                        sw.WriteLine();
                                        List<UiConfigurationInformationMsgTOD> list = new List<UiConfigurationInformationMsgTOD>();
                                        //COMMANDS
                                        foreach (UiConfigurationInformationMsgTOD info in currentConfiguration.UiConfigurationInformationMsgList
                                            .Where(x => x.IsLogical && x.RtuExploitationParameter != 1 && x.RtuExploitationParameter != 2).ToList())
                                        {
                                            // Command rows cover logical informations whose
                                            // RtuExploitationParameter is neither 1 nor 2. Ack is
                                            // true for inputs and false for outputs.
                                            bool ack = (info.IsOutput == true) ? false : true;
                                            bool historical = (info.IsRtuArchivingByPL == true) ? true : false;
                                            // Row layout: label; number; initial value false;
                                            // DateTime.MinValue as timestamp; ack; historical.
                                            // Semicolons in labels become colons so the separator
                                            // keeps its meaning. The booleans and the date are
                                            // written in their default string form.
                                            sw.Write(info.Label.Replace(";", ":") + ";" + info.Number + ";" + false + ";" + DateTime.MinValue + ";" + ack + ";" + historical);
                                            sw.WriteLine();
                                        }

                                        //ALARM
                                        list = new List<UiConfigurationInformationMsgTOD>();
                                        // Alarm rows (parameter 1) follow the commands with no
                                        // blank line between them, and their ack column is always
                                        // true.
                                        list = currentConfiguration.UiConfigurationInformationMsgList
                                            .Where(x => x.IsLogical && x.RtuExploitationParameter == 1).ToList();
                                        foreach (UiConfigurationInformationMsgTOD info in list)
                                        {
                                            bool historical = (info.IsRtuArchivingByPL == true) ? true : false;
                                            sw.Write(info.Label.Replace(";", ":") + ";" + info.Number + ";" + false + ";" + DateTime.MinValue + ";" + true + ";" + historical);
                                            sw.WriteLine();
                                        }
                                        list.Clear();

                                        //EVENT
                                        list = currentConfiguration.UiConfigurationInformationMsgList
                                            .Where(x => x.IsLogical && x.RtuExploitationParameter == 2).ToList();
                                        foreach (UiConfigurationInformationMsgTOD info in list)
                                        {
                                            bool historical = (info.IsRtuArchivingByPL == true) ? true : false;
                                            // Event rows (parameter 2) also have ack always true.
                                            // Commands, alarms and events together form the first
                                            // logical block.
                                            sw.Write(info.Label.Replace(";", ":") + ";" + info.Number + ";" + false + ";" + DateTime.MinValue + ";" + true + ";" + historical);
                                            sw.WriteLine();
                                        }
                                        // This blank line closes the first logical block.
                                        sw.WriteLine();
                                        //TELECOM
                                        foreach (UiConfigurationInformationMsgTOD info in currentConfiguration.UiConfigurationInformationMsgList.Where(x => x.IsNumerical).ToList()
                                            )
                                        {
                                            // Numeric rows use 0 as the initial value. The
                                            // acquisition column is true for inputs.
                                            bool acquisition = (info.IsOutput == true) ? false : true;
                                            bool historical = (info.IsRtuArchivingByPL == true) ? true : false;
                                            sw.Write(info.Label.Replace(";", ":") + ";" + info.Number + ";" + 0 + ";" + DateTime.MinValue + ";" + acquisition + ";" + historical);
                                            sw.WriteLine();
                                        }
                                        sw.WriteLine();

                                        // Alarms and events are written a second time, each in its
                                        // own blank-line-terminated block. Here ack comes from
                                        // IsOutput, so a logical information with parameter 1 or 2
                                        // appears twice in the file.
                                        list.Clear();
                                        //ALARM
                                        list = currentConfiguration.UiConfigurationInformationMsgList
                                            .Where(x => x.IsLogical && x.RtuExploitationParameter == 1).ToList();
                                        foreach (UiConfigurationInformationMsgTOD info in list)
                                        {
                                            bool ack = (info.IsOutput == true) ? false : true;
                                            bool historical = (info.IsRtuArchivingByPL == true) ? true : false;
                                            sw.Write(info.Label.Replace(";", ":") + ";" + info.Number + ";" + false + ";" + DateTime.MinValue + ";" + ack + ";" + historical);
                                            sw.WriteLine();
                                        }
                                        sw.WriteLine();
                                        list.Clear();

                                        //EVENT
                                        list = currentConfiguration.UiConfigurationInformationMsgList
                                            .Where(x => x.IsLogical && x.RtuExploitationParameter == 2).ToList();
                                        foreach (UiConfigurationInformationMsgTOD info in list)
                                        {
                                            bool ack = (info.IsOutput == true) ? false : true;
                                            bool historical = (info.IsRtuArchivingByPL == true) ? true : false;
                                            sw.Write(info.Label.Replace(";", ":") + ";" + info.Number + ";" + false + ";" + DateTime.MinValue + ";" + ack + ";" + historical);
                                            sw.WriteLine();
                                        }
                                        sw.WriteLine();
                                    }

                                }

                                // The status updates run only when the part just written is the
                                // last one, that is when UiCount equals CurrentConfigurationUi.
                                // For example, with UiCount 3, parts 1 and 2 only write files, and
                                // part 3 also updates the communication time, the station default
                                // and the configuration flag.
                                if (matchingStation != null)
                                {
                                    ///The station is being waited for the UI with the latest config index=this UI
                                    if (uiCount == currentConfiguration.CurrentConfigurationUi)
                                    {
                                        // we can note that a correct message has been received
                                        SetLastCorrectCommunicationTime(matchingStation.Label, diagDate);

                                        // Manage status of PLStation.
                                        ManagePLDefault(matchingStation, diagDate, false);

                                        // Manage status of new configuration.
                                        SetNewConfigFlag(matchingStation);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the stack trace.
                    LogHandler.Write(0, MODULEID,
                        "Exception in the receiving thread of the configurations: " + ex.Message + "",
                        "DebugFile", SeverityLevel.Log);

                    // A true result rethrows the exception out of the while loop, which ends the
                    // thread. A false result lets the loop continue.
                    if (ExceptionHandler.HandleException(ex))
                    {
                        throw;
                    }
                }
            }

            // Reached when State leaves Running, or when the break after a wake-up is taken.
            LogHandler.Write(0, MODULEID, "Stopping the receiving thread of the configurations",
            "DebugFile", SeverityLevel.Log);
        }

        /// <summary>
        /// Set the last correct communication time of a station
        /// </summary>
        /// <param name="StationSiteLabel"></param>
        /// <param name="Time"></param>
        private void SetLastCorrectCommunicationTime(string StationSiteLabel, DateTime Time)
        {
            // m_DiagLock is held for the whole method, including the nested m_LockStationsList
            // lookup and the event invocation. The lock order is therefore m_DiagLock first, then
            // m_LockStationsList.
            lock (m_DiagLock)
            {
                if (m_LastCommDateStationDico.ContainsKey(StationSiteLabel))
                {
                    // Don't update if difference is less than a second -> save time ! (except is seconds are different)
                    if ((Time - m_LastCommDateStationDico[StationSiteLabel]).TotalSeconds < 1)
                    {
                        // An update returns early only when it is less than a second after the
                        // stored time and has the same Second field. Stored 10:00:05.200 and new
                        // 10:00:05.900 is skipped. New 10:00:06.100 is stored even though only 0.9
                        // s apart. An earlier time that falls in a different second also
                        // overwrites the entry.
                        if (Time.Second == m_LastCommDateStationDico[StationSiteLabel].Second)
                            return;
                    }
                    // update the dictionnary
                    m_LastCommDateStationDico[StationSiteLabel] = Time;
                }
                else
                {
                    // The first time a label is reported it is always stored and notified.
                    m_LastCommDateStationDico.Add(StationSiteLabel, Time);
                }

                // Notify new diag Time
                PLStation station = null;

                lock (m_LockStationsList)
                {
                    // Here the station is looked up by Label, not by serial number or address.
                    station = m_StationsList.OfType<PLStation>().FirstOrDefault(x => x.Label == StationSiteLabel);
                }

                if (station != null)
                {
                    if (station.NumericInformations != null)
                    {
                        NumericInformation diagInfo;

                        // Targets the numeric Connection_Date information in the RtuConnection
                        // category. If the station has none, nothing is notified.
                        diagInfo = station.NumericInformations.FirstOrDefault(x => x.Category == Category.RtuConnection
                            && x.Label == EnumEquipmentProperty.Connection_Date.ToString());

                        // Notify elementary
                        if (diagInfo != null && diagInfo.TimeStamp < Time)
                        {
                            // The update is applied only when the new time is later than the
                            // stored TimeStamp, so the published date never moves backwards.
                            diagInfo.TimeStamp = Time;
                            // The value is the date converted to a double through
                            // DateHelper.DateTimeToDouble.
                            diagInfo.Value = DateHelper.DateTimeToDouble(Time);

                            // Subscribers run synchronously while m_DiagLock is still held.
                            if (NewElementArrived != null)
                                this.NewElementArrived(this, new GenericEventArgs<IMessage>(diagInfo));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Update the flag in db for the new configuration
        /// </summary>
        private void SetNewConfigFlag(Station station)
        {
            // Convenience overload that passes true.
            SetNewConfigFlag(station, true);
        }

        private void SetNewConfigFlag(Station station, bool value)
        {
            if ((station != null) && (station.LogicalInformations != null))
            {
                // Looks for the logical Connection_ConfigurationDate information in the
                // RtuConnection category. A null station, a null list or a missing entry leaves
                // the method without effect.
                LogicalInformation newConfigInfo = station.LogicalInformations.FirstOrDefault(x => x.Category == Category.RtuConnection
                                                                                                    && x.Label == EnumEquipmentProperty.Connection_ConfigurationDate.ToString());
                if (newConfigInfo != null)
                {
                    // The value written here is always true, and the change is then notified to
                    // subscribers.
                    newConfigInfo.Value = true;

                    // Notify elementary
                    if (NewElementArrived != null)
                        this.NewElementArrived(this, new GenericEventArgs<IMessage>(newConfigInfo));
                }
            }
        }

        /// <summary>
        /// Thread method of reception of the front end states
        /// </summary>
        private void ReceivedFrontEndStatesThread()
        {
            // Unlike the configuration thread, the try wraps the whole loop. Any exception
            // therefore ends this thread after logging, whether or not it is rethrown.
            try
            {
                LogHandler.Write(0, MODULEID, "Starting the processing thread of the current values of the frontend",
                    "DebugFile", SeverityLevel.Log);

                while (State == AutomateState.Running)
                {
                    if (m_WaitFrontEndStates != null)
                    {
                        // State is checked again after waking so that a shutdown signal does not
                        // process queued states.
                        m_WaitFrontEndStates.WaitOne();
                        if (State != AutomateState.Running) break;

                        while (m_ReceivedFrontEndStates.Count > 0)
                        {
                            ReceivedFrontEndStatesTOD received = m_ReceivedFrontEndStates.Dequeue();
                            if (received != null)
                            {
                                // Entries with Number -1 are skipped. The IP and frontal diagnoses
                                // are single entries, and the tables below are handled in a fixed
                                // order: modems, PL, communication state, main support, secondary
                                // support.
                                if (received.IPDiag.Number != -1)
                                    ManageReceivedDiagInfo(received.IPDiag, FrontEndState.IP);

                                if (received.FrontalDiag.Number != -1)
                                    ManageReceivedDiagInfo(received.FrontalDiag, FrontEndState.Frontal);

                                // Modems
                                if (received.ModemDiagTable.Count() > 0)
                                {
                                    foreach (ReceivedFrontEndDiagTOD diag in received.ModemDiagTable)
                                        if (diag.Number != -1)
                                            ManageReceivedDiagInfo(diag, FrontEndState.Modem);
                                }

                                // PL
                                if (received.PLDiagTable.Count() > 0)
                                {
                                    foreach (ReceivedFrontEndDiagTOD diag in received.PLDiagTable)
                                        if (diag.Number != -1)
                                            ManageReceivedDiagInfo(diag, FrontEndState.PL);
                                }

                                // Communication state
                                if (received.CommunicationStatePLTable.Count() > 0)
                                {
                                    // if the value is -1, it means that message is for all PL -> don't manage it
                                    foreach (ReceivedFrontEndDiagTOD diag in received.CommunicationStatePLTable)
                                        if (diag.Number != -1)
                                            ManageReceivedDiagInfo(diag, FrontEndState.CommunicationState);
                                }

                                // MainPLSupport
                                if (received.MainPLSupportDiagTable.Count() > 0)
                                {
                                    foreach (ReceivedFrontEndDiagTOD diag in received.MainPLSupportDiagTable)
                                        if (diag.Number != -1)
                                            ManageReceivedDiagInfo(diag, FrontEndState.MainPlSupport);
                                }

                                // SecondaryPLSupport
                                if (received.SecondaryPLSupportDiagTable.Count() > 0)
                                {
                                    foreach (ReceivedFrontEndDiagTOD diag in received.SecondaryPLSupportDiagTable)
                                        if (diag.Number != -1)
                                            ManageReceivedDiagInfo(diag, FrontEndState.SecondaryPlSupport);
                                }
                            }
                        }
                    }
                }

                LogHandler.Write(0, MODULEID, "Stopping the processing thread of the current values of the frontend",
                    "DebugFile", SeverityLevel.Log);
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, MODULEID,
                    "Exception in the processing thread of the current values of the frontend: " + ex.Message + "",
                    "DebugFile", SeverityLevel.Log);
                if (ExceptionHandler.HandleException(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Update last value and notify the change for a diagnosis information
        /// </summary>
        /// <param name="infoDiag"></param>
        /// <param name="diag"></param>
        private void UpdateAndNotifyInfoDiag(LogicalInformation infoDiag, ReceivedFrontEndDiagTOD diag)
        {
            // Returns early only when both arguments are null. The update itself also requires
            // infoDiag to be non-null and not locked.
            if (infoDiag == null && diag == null)
                return;

            LogicalInformation info = infoDiag;

            // Only update if information is not locked
            if (info != null && !info.IsLocked)
            {
                // A locked information keeps its old value and is not notified. The timestamp is
                // the local reception time, not a time carried by the diagnosis.
                info.Value = diag.Value;
                info.TimeStamp = DateTime.Now;

                // update parameters
                infoDiag.Value = info.Value;
                // info and infoDiag refer to the same object, so these assignments leave the
                // values as they were just set.
                infoDiag.TimeStamp = info.TimeStamp;

                // Notify elementary
                if (NewElementArrived != null)
                    this.NewElementArrived(this, new GenericEventArgs<IMessage>(infoDiag));
            }
        }

        #endregion Private methods
    }
}
