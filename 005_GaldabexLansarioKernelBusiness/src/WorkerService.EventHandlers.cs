/*
 * Handles events from the OPC UA worker, the communication manager and the configuration business.
 * Each handler finds its equipment either by serial number or by address, depending on
 * m_Parameters.IdentifyBySerialNumber. Handlers update shared state (m_EquipmentList,
 * m_stationList, m_OpcEquipmentList and the m_EquipmentConfig dictionaries) and pass Information,
 * ExploitationParameter or Action objects to CommManager.Notify for sending. Communication-manager
 * events are reported back to OPC UA clients through OpcUaWorker.NotifyEquipmentState.
 * Configuration changes delete per-equipment CSV files, register the added equipment and request
 * configuration reads for it.
 */
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using PLLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Application.Kernel.Kernel.Business;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Action = Galdabex.Lansario.Application.Cooperate.BusinessObjects.Action;

namespace Galdabex.Lansario.Kernel.Business
{
    public sealed partial class WorkerService
    {
        /// <summary>
        /// Checks the file locked.
        /// </summary>
        private bool IsFileLocked(string path)
        {
            // Tests for a lock by opening the file for reading with FileShare.None. Any
            // IOException counts as locked, and FileNotFoundException derives from IOException, so
            // a missing file also returns true. Other exceptions, such as
            // UnauthorizedAccessException, propagate to the caller.
            System.IO.FileStream stream = null;
            try
            {
                System.IO.FileInfo file = new System.IO.FileInfo(path);
                stream = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            }
            catch (System.IO.IOException)
            {
                //file is in use by someone else
                return true;
            }
            finally
            {
                // The finally block closes the stream on every path, so the check itself does not
                // leave the file held open.
                if (stream != null)
                    stream.Close();
            }
            // Reached only when the exclusive open succeeded.
            return false;
        }

        /// <summary>
        /// Called when the client context is changed 
        /// Notify the equipments to know if they have an history
        /// </summary>
        /// <param name="sender">
        /// The sender 
        /// </param>
        /// <param name="e">
        /// The <see cref="EventArgs" /> instance containing the event data.
        /// </param>
        private void OpcUaWorker_ClientContextChanged(object sender, ClientContextEventArgs e)
        {
            // Passes the client's HistoricRefusal flag straight to the communication manager.
            CommManager.NotifyNoHistory(e.HistoricRefusal);
        }

        /// <summary>
        /// Called when write order is asked
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The <see cref="EventArgs"/> instance containing the event data.
        /// </param>
        private void OpcUaWorker_OrderAsked(object sender, WriteValueEventArgs e)
        {
            // Kind 0 writes a value or lock state to an Information entry. Any other Kind updates
            // an exploitation parameter. Both paths need an equipment that has at least one link.
            var stationAddress = e.Address;
            string serialNumber = e.SerialNumber;
            Equipment equipment;

            // In serial-number mode the string serial numbers are compared; otherwise the
            // addresses are compared. With duplicates, FirstOrDefault takes the first match.
            if (m_Parameters.IdentifyBySerialNumber == true)
            {
                equipment = m_EquipmentList.FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
            else
            {
                equipment = m_EquipmentList.FirstOrDefault(x => x.Address == stationAddress);
            }

            // Only Kind 0 counts as an order; every other value goes to the exploitation-parameter
            // branch further down.
            bool order = (e.Kind == 0);

            // Unknown equipment, and equipment whose Links is null or empty, is ignored without
            // logging.
            if (equipment != null && equipment.Links != null && equipment.Links.Count > 0)
            {
                Information info;

                if (m_Parameters.IdentifyBySerialNumber == true)
                {
                    // Finds the Information by channel index plus either the serial number or the
                    // address, using the same mode as the equipment lookup.
                    info = infoListManager.GetInformationFromSerialNumberAndNumberStation(e.ChanelIndex, e.SerialNumber);
                }
                else
                {
                    info = infoListManager.GetInformationFromAddressAndNumberStation(e.ChanelIndex, e.Address);
                }

                //  Information has been update as been writen by the driver
                if (info != null && order == true)
                {
                    // A null value together with a Locked flag is a lock change only, and the
                    // stored value is left alone. A null value with no Locked flag takes the else
                    // path: SetValue(null) is called and NodeValue becomes empty.
                    if (e.NewValue == null && e.Locked.HasValue)
                    {
                        if (e.Locked.Value)
                        {
                            info.IsPLLocked = PLLockState.Locked;
                        }
                        else
                        {
                            info.IsPLLocked = PLLockState.Unlocked;
                        }
                    }
                    else
                    {
                        info.SetValue(e.NewValue);

                        // After a value write, a Locked state is kept and any other state becomes
                        // Unknown. For example, Unlocked changes to Unknown.
                        if (info.IsPLLocked == PLLockState.Locked)
                        {
                            info.IsPLLocked = PLLockState.Locked;
                        }
                        else
                        {
                            info.IsPLLocked = PLLockState.Unknown;
                        }
                    }
                    // Only extended information of type TransmissionInformation is marked
                    // ToBeSend; other kinds keep their routing state.
                    TransmissionInformation transmissionInformation = info.ExtendedInformation as TransmissionInformation;
                    if (transmissionInformation != null)
                    {
                        transmissionInformation.RoutingState = RoutingState.ToBeSend;
                    }
                    // update node name 
                    info.NodeName = e.NodeName;

                    // update node value 
                    info.NodeValue = e.NewValue == null ? string.Empty : e.NewValue.ToString();


                    // Notify the send thread for the communication manager
                    CommManager.Notify(info);
                }

                // The lookup runs for every Kind, but its result is only used when the request is
                // not an order.
                ExploitationParameter exploitationParameter;

                // manage of exploitation parameters
                if (m_Parameters.IdentifyBySerialNumber == true)
                {
                    // The match runs ulong.Parse on the serial number only for entries whose
                    // NumberInStation matches, because && short-circuits. A non-numeric serial
                    // throws FormatException at that point.
                    exploitationParameter = m_ExpParamList.FirstOrDefault(x => x.NumberInStation == e.ChanelIndex && x.Station.SerialNumber == ulong.Parse(e.SerialNumber));
                }
                else
                {
                    exploitationParameter = m_ExpParamList.FirstOrDefault(x => x.NumberInStation == e.ChanelIndex && x.Station.Adress == e.Address);
                }

                // Kind 0 never changes exploitation parameters. An entry that is not a
                // WeeklyPeriod or an AnnualPeriod is left untouched.
                if (exploitationParameter != null && !order)
                {
                    if (exploitationParameter is WeeklyPeriod)
                    {
                        //Check the value coherence
                        WPDay[] newWeeklyPeriodDays = ToWPDay(e.NewValue.ToString());
                        List<WPDay> weeklyPeriodDays = new List<WPDay>();
                        // A null parse result leaves the list empty, which leads to the
                        // format-problem log below.
                        if (newWeeklyPeriodDays != null)
                        {
                            weeklyPeriodDays = newWeeklyPeriodDays.ToList();
                        }
                        // An empty parse is logged rather than applied, so the stored schedule
                        // stays as it was.
                        if (weeklyPeriodDays != null && weeklyPeriodDays.Count > 0)
                        {
                            // Indexes days 0 to 6 in both the stored and the parsed arrays, so
                            // both must hold at least seven days. Each stored day is cleared and
                            // then refilled from the parsed slices, which replaces its slices
                            // rather than merging them.
                            for (int i = 0; i < 7; i++)
                            {
                                ((WeeklyPeriod)exploitationParameter).WeeklyPeriodDays[i].RemoveAllWeeklyPeriodTimeSlices();
                                foreach (var newTimeSlice in weeklyPeriodDays[i].WeeklyPeriodTimeSlices)
                                {
                                    ((WeeklyPeriod)exploitationParameter).WeeklyPeriodDays[i].AddWeeklyPeriodTimeSlices(newTimeSlice);
                                }

                            }
                            // The change is only routed when the station is in m_stationList.
                            // Otherwise the in-memory schedule is updated but nothing is sent.
                            if (m_Parameters.IdentifyBySerialNumber == true)
                            {
                                if (m_stationList.Any(s => s.SerialNumber == ulong.Parse(e.SerialNumber)))
                                {
                                    // Only Accepted or Updated move to ToBeSend; any other state
                                    // is kept as is. Notify is called in both cases.
                                    if (exploitationParameter.RoutingState == RoutingState.Accepted || exploitationParameter.RoutingState == RoutingState.Updated)
                                    {
                                        exploitationParameter.RoutingState = RoutingState.ToBeSend;
                                    }
                                    CommManager.Notify(exploitationParameter);
                                }
                            }
                            else
                            {
                                if (m_stationList.Any(s => s.Adress == e.Address))
                                {
                                    if (exploitationParameter.RoutingState == RoutingState.Accepted || exploitationParameter.RoutingState == RoutingState.Updated)
                                    {
                                        exploitationParameter.RoutingState = RoutingState.ToBeSend;
                                    }
                                    CommManager.Notify(exploitationParameter);
                                }
                            }

                        }
                        else
                        {
                            // Logs the address and channel index so the rejected write can be
                            // traced.
                            LogHandler.Write(0, LOGID,
                              string.Format("{0}\tImpossible to update the operating parameter {1} because of a format problem", e.Address, e.ChanelIndex), "DebugFile");
                        }
                    }
                    else if (exploitationParameter is AnnualPeriod)
                    {
                        //Check the value coherence
                        AnnualPeriod newAnnualPeriod = ToAnnualPeriod(e.NewValue.ToString());
                        // Copies the eight start and stop fields into the existing AnnualPeriod
                        // instance, so the stored object is updated rather than replaced.
                        if (newAnnualPeriod != null)
                        {
                            (exploitationParameter as AnnualPeriod).StartDay = newAnnualPeriod.StartDay;
                            (exploitationParameter as AnnualPeriod).StartMonth = newAnnualPeriod.StartMonth;
                            (exploitationParameter as AnnualPeriod).StartHour = newAnnualPeriod.StartHour;
                            (exploitationParameter as AnnualPeriod).StartMinute = newAnnualPeriod.StartMinute;
                            (exploitationParameter as AnnualPeriod).StopDay = newAnnualPeriod.StopDay;
                            (exploitationParameter as AnnualPeriod).StopMonth = newAnnualPeriod.StopMonth;
                            (exploitationParameter as AnnualPeriod).StopHour = newAnnualPeriod.StopHour;
                            (exploitationParameter as AnnualPeriod).StopMinute = newAnnualPeriod.StopMinute;
                            // Applies the same station check and routing-state rules as the weekly
                            // branch.
                            if (m_Parameters.IdentifyBySerialNumber == true)
                            {
                                if (m_stationList.Any(s => s.SerialNumber == ulong.Parse(e.SerialNumber)))
                                {
                                    if (exploitationParameter.RoutingState == RoutingState.Accepted || exploitationParameter.RoutingState == RoutingState.Updated)
                                    {
                                        exploitationParameter.RoutingState = RoutingState.ToBeSend;
                                    }
                                    CommManager.Notify(exploitationParameter);
                                }
                            }
                            else
                            {
                                if (m_stationList.Any(s => s.Adress == e.Address))
                                {
                                    if (exploitationParameter.RoutingState == RoutingState.Accepted || exploitationParameter.RoutingState == RoutingState.Updated)
                                    {
                                        exploitationParameter.RoutingState = RoutingState.ToBeSend;
                                    }
                                    CommManager.Notify(exploitationParameter);
                                }
                            }
                        }
                        else
                        {
                            LogHandler.Write(0, LOGID,
                                string.Format("{0}\tImpossible to update the operating parameter {1} because of a format problem", e.Address, e.ChanelIndex), "DebugFile");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when archives treatment is finished
        /// </summary>
        private void CommManager_ArchivesTreatmentFinished(object sender, bool e)
        {
            // Signals the static archiveEvent on OpcUaWorker, which releases anything waiting on
            // it. The bool argument is not used.
            var archiveEvent = Application.Cooperate.OpcUaManager.OpcUaWorker.archiveEvent;
            if (archiveEvent != null)
                archiveEvent.Set();
        }

        /// <summary>
        /// Called when interrogation delay not good
        /// </summary>
        private void CommManager_InterrogationDelayNotGood(object sender, ComIpTransfertObject e)
        {
            // Null arguments are ignored. Both ConnexionAllowed and RequestConnection are reported
            // false, stamped with the current UTC time.
            if (e != null)
            {
                OpcUaWorker.NotifyEquipmentState(e.PLinfos.SiteLabel, e.PLinfos.Address, EnumEquipmentProperty.ConnexionAllowed, false, DateTime.UtcNow, e.PLinfos.SerialNumber.ToString());
                OpcUaWorker.NotifyEquipmentState(e.PLinfos.SiteLabel, e.PLinfos.Address, EnumEquipmentProperty.RequestConnection, false, DateTime.UtcNow, e.PLinfos.SerialNumber.ToString());
            }
        }

        /// <summary>
        /// Called when reset configuration read
        /// </summary>
        private void CommManager_ResetConfigurationRead(object sender, Station e)
        {
            // The station is matched by Label, and the OPC equipment by Name equal to that label.
            // Each flag that is found is cleared. The OPC state is notified even when neither was
            // found.
            if (e != null)
            {
                //Change this in the manager
                var station = m_stationList.FirstOrDefault(x => x.Label == e.Label);
                if (station != null)
                {
                    station.ReadConfiguration = false;
                }

                //Only for STA6000+
                var opcEquipment = m_OpcEquipmentList.FirstOrDefault(x => x.Name == e.Label);
                if (opcEquipment != null)
                {
                    opcEquipment.Connection_ConfigurationRead = false;
                }
                OpcUaWorker.NotifyEquipmentState(e.Label, e.Adress, EnumEquipmentProperty.ConfigurationRead, false, DateTime.UtcNow, e.SerialNumber.ToString());
            }
        }

        /// <summary>
        /// Called when configuration changed
        /// </summary>
        /// <param name="sender">
        /// The sender
        /// </param>
        /// <param name="e">
        /// The <see cref="EventArgs"/> instance containing the event data.
        /// </param>
        private void ConfigurationBusiness_ConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            // The steps run in order: log the counts, record deletions, delete the CSV files of
            // deleted equipment, then register each added equipment.
            LogHandler.Write(0, LOGID, string.Format("Modified configuration: {0} added equipments, {1} modified equipments, {2} deleted equipments", e.AddedEquipments.Count, e.ModifiedEquipments.Count, e.DeletedEquipments.Count), "DebugFile", SeverityLevel.INFO);

            // Passes only the names of the deleted equipment.
            UpdateEquipmentDeletionFile(e.DeletedEquipments.Select(eqp => eqp.Name).ToList());

            // Remove listnr file new devices
            string[] listNR = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\Equipments\");
            // Matching files are collected first and deleted only after the directory scan is
            // complete.
            List<string> delete_nr_files = new List<string>();
            foreach (var file in listNR)
            {
                // The extension test is case-sensitive, so a file ending in ".CSV" is not matched.
                if (System.IO.Path.GetExtension(file) == ".csv" && System.IO.File.Exists(file))
                {
                    foreach (var deleteEqt in e.DeletedEquipments)
                    {
                        // Matching is by the "<name>_" prefix, so deleting equipment "ST1" leaves
                        // "ST12_1.csv". A file matched by several deleted equipments is
                        // listed more than once; File.Delete does not throw for a file already
                        // gone.
                        if (System.IO.Path.GetFileName(file).StartsWith(deleteEqt.Name.ToString() + "_"))
                        {
                            delete_nr_files.Add(file);
                        }

                    }
                }

            }

            foreach (var del_file in delete_nr_files)
            {
                // An exception here, for example from a file in use, stops the handler before any
                // added equipment is registered.
                System.IO.File.Delete(del_file);
            }


            foreach (var eqp in e.AddedEquipments)
            {
                // Each added equipment goes into both m_OpcEquipmentList and m_EquipmentList
                // before the per-equipment steps below.
                OpcEquipment newOpcEquipment = Application.Kernel.Kernel.Business.Converter.EquipmentToOPCEquipment(eqp);
                m_OpcEquipmentList.Add(newOpcEquipment);

                //Add equipement link pour retrouver l'information à partie de l'adresse et du canal
                m_EquipmentList.Add(eqp);

                // Runs once for each added equipment, after that equipment has been appended to
                // both lists.
                InitConfigurationFirstStart(false);


                // NRTCP equipment is marked as already configured on both the OPC equipment and
                // its station, and gets no read request. Every other type gets an immediate
                // configuration-read request carrying its address and serial number.
                if(eqp.Type == EnumEquipmentType.NRTCP)
                {
                    newOpcEquipment.Connection_ConfigurationRead = true;
                    var station = m_stationList.FirstOrDefault(x => x.Label == eqp.Name);
                    if (station != null)
                    {
                        station.ReadConfiguration = true;
                    }
                }
                else
                {

                    OpcUaWorker_ConfigurationReadAsked(this, new ConnexionAskedEventArgs() { StationAddress = eqp.Address, SerialNumber = eqp.SerialNumber });
                }

              


                // UpdateEquipments is only reached when every added equipment is NRTCP, and it is
                // then called once per equipment. A mixed batch never calls it.
                if (e.AddedEquipments.All(x => x.Type == EnumEquipmentType.NRTCP))
                {
                    Application.Cooperate.OpcUaManager.OpcUaWorker.UpdateEquipments(newOpcEquipment);
                }


                // For non-NRTCP equipment, the configured flag is reset to false under
                // m_EquipmentConfigLock and the date is reset to null. A name that already exists
                // is overwritten rather than duplicated.
                if (eqp.Type != EnumEquipmentType.NRTCP)
                {
                    lock (m_EquipmentConfigLock)
                    {
                        if (!m_EquipmentConfig.ContainsKey(eqp.Name))
                        {
                            m_EquipmentConfig.Add(eqp.Name, false);
                        }
                        else
                        {
                            m_EquipmentConfig[eqp.Name] = false;
                        }
                    }

                    if (!m_EquipmentConfigDate.ContainsKey(eqp.Name))
                    {
                        m_EquipmentConfigDate.Add(eqp.Name, null);
                    }
                    else
                    {
                        m_EquipmentConfigDate[eqp.Name] = null;
                    }
                }
            }

            if (e.AddedEquipments.Count > 0)
            {
                // The station list is pushed once, after the loop, and only when something was
                // added.
                CommManager.UpdateStationList(m_stationList);
            }

            if (e.AddedEquipments.Count(x => x.Type != EnumEquipmentType.NRTCP) > 0)
            {
                // An update is requested only when at least one added equipment is not NRTCP.
                m_UpdateAsked = true;
            }

        }
        /// <summary>
        /// Called when OPC Unified Architecture worker connexion is asked
        /// </summary>
        /// <param name="sender">
        /// The sender
        /// </param>
        /// <param name="e">
        /// The <see cref="EventArgs"/> instance containing the event data.
        /// </param>
        private void OpcUaWorker_ConnexionAsked(object sender, ConnexionAskedEventArgs e)
        {
            // Finds the equipment the same way as OpcUaWorker_OrderAsked, then builds a start or
            // stop Action for the communication manager.
            var StationAddress = e.StationAddress;
            string serialNumber = e.SerialNumber;
            Equipment equipment;

            if (m_Parameters.IdentifyBySerialNumber == true)
            {
                equipment = m_EquipmentList.FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
            else
            {
                equipment = m_EquipmentList.FirstOrDefault(x => x.Address == StationAddress);
            }

            if (equipment != null && equipment.Links != null && equipment.Links.Count > 0)
            {
                // LinkNumber counts from zero, so 1 means the second link. With a single link that
                // request is refused by sending RequestConnection false and ConnexionRefused true.
                // Other out-of-range link numbers are not checked here.
                if (equipment.Links.Count == 1 && e.LinkNumber == 1)
                {
                    LogHandler.Write(0, LOGID,
                        string.Format("{0}\tCan't call {0} on the second link, the link doesn't exist", e.StationAddress), "DebugFile", SeverityLevel.WARN);
                    OpcUaWorker.NotifyEquipmentState(equipment.Name, equipment.Address, EnumEquipmentProperty.RequestConnection, false, DateTime.UtcNow, equipment.SerialNumber);
                    OpcUaWorker.NotifyEquipmentState(equipment.Name, equipment.Address, EnumEquipmentProperty.ConnexionRefused, true, DateTime.UtcNow, equipment.SerialNumber);
                    return;
                }

                // StopConnexion selects STOP_INTERROGATION and reports ConnexionAllowed false.
                // Otherwise a Duration of 0 or less selects START_CALL, and a positive value
                // selects START_KEEPS_CALLING. For example, Duration 30 gives START_KEEPS_CALLING
                // with a Duration parameter of 30.
                Action action = new Action();

                if (e.StopConnexion == false)
                {
                    if (e.Duration <= 0)
                    {
                        action.MethodName = START_CALL;
                    }
                    else
                    {
                        action.MethodName = START_KEEPS_CALLING;
                    }
                }
                else
                {
                    action.MethodName = STOP_INTERROGATION;
                    //Equipment decoding if is the connexion is allowed false
                    OpcUaWorker.NotifyEquipmentState(equipment.Name, equipment.Address, EnumEquipmentProperty.ConnexionAllowed, false, DateTime.UtcNow, equipment.SerialNumber);
                }

                LogHandler.Write(0, LOGID,
                    string.Format("{0}\tRequest to connect to the equipment {0} on the link {1}", e.StationAddress, e.LinkNumber), "DebugFile", SeverityLevel.WARN);

                // Parameters are added in this order: Label, then Duration for keep-calling only,
                // then Link.
                action.AddParameters(new ActionParameter() { Label = "Label", Value = equipment.Name });

                if (action.MethodName == START_KEEPS_CALLING)
                {
                    action.AddParameters(new ActionParameter() { Label = "Duration", Value = e.Duration });
                }

                action.AddParameters(new ActionParameter() { Label = "Link", Value = e.LinkNumber });

                // Tell to STA-Wcf connexion is asked

                if (action.MethodName == START_KEEPS_CALLING)
                {
                    // Only keep-calling reports ConnexionAllowed true; a START_CALL sends no state
                    // change from this handler.
                    OpcUaWorker.NotifyEquipmentState(equipment.Name, equipment.Address, EnumEquipmentProperty.ConnexionAllowed, true, DateTime.UtcNow, equipment.SerialNumber);
                }

                // The action is queued even for a stop request, after the ConnexionAllowed false
                // notification.
                CommManager.Notify(action);
            }
        }

        /// <summary>
        /// Called when  writeorder is asked
        /// </summary>
        /// <param name="sender">
        /// The sender
        /// </param>
        /// <param name="e">
        /// The <see cref="EventArgs"/> instance containing the event data.
        /// </param>
        private void OpcUaWorker_ExploitationParametersAsked(object sender, ConnexionAskedEventArgs e)
        {
            // Uses the same equipment lookup as the connection handler and sends a
            // RequestExploitationParameters action with Link and Label parameters. The link number
            // is not range-checked here.
            var StationAddress = e.StationAddress;
            string serialNumber = e.SerialNumber;
            Equipment equipment;

            if (m_Parameters.IdentifyBySerialNumber == true)
            {
                equipment = m_EquipmentList.FirstOrDefault(x => x.SerialNumber == serialNumber);
            }
            else
            {
                equipment = m_EquipmentList.FirstOrDefault(x => x.Address == StationAddress);
            }

            if (equipment != null && equipment.Links != null && equipment.Links.Count > 0)
            {
                Action action = new Action();
                action.MethodName = "RequestExploitationParameters";

                LogHandler.Write(0, LOGID,
                    string.Format("{0}\tRequest to read operating parameters from equipment {0}", e.StationAddress), "DebugFile", SeverityLevel.WARN);

                action.AddParameters(new ActionParameter() { Label = "Link", Value = e.LinkNumber });
                action.AddParameters(new ActionParameter() { Label = "Label", Value = equipment.Name });

                CommManager.Notify(action);
            }
        }
    }
}
