/*
 * Shuts the worker down and exposes a few read-only values, alongside a background date check and
 * a file-based list of equipment to delete. Stop sets WorkerState to Stopping, detaches this
 * worker's handlers from configuration watching, the communication manager and the OPC UA worker,
 * and stops each of them. It then clears the station, equipment, parameter and context data,
 * releases the waits of the background loops through their events, and sets WorkerState to
 * Stopped. DoWork_DateVerification checks the maximum date every six hours and runs InternalStop
 * once it has passed. UpdateEquipmentDeletionFile writes names that LoadEquipmentDeletionFile
 * later reads back to delete their .ctx files.
 */
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Galdabex.Lansario.Application.Kernel.Kernel.Business;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Galdabex.Lansario.Application.Cooperate.CommunicationManager;
using Galdabex.Lansario.Framework.Common.Interfaces;
using Galdabex.Lansario.Framework.Common.Events;

namespace Galdabex.Lansario.Kernel.Business
{
    public sealed partial class WorkerService
    {
        /// <summary>
        /// Maps the flag to a stop mode: true gives OutOfOrder, so StateService.Stop(true) is
        /// called; false gives Anonymous, so no user-request log line is written.
        /// </summary>
        private void InternalStop(bool outOfOrder)
        {
            if (outOfOrder == true)
            {
                this.Stop(EnumWorkerStopMode.OutOfOrder);
            }
            else
            {
                this.Stop(EnumWorkerStopMode.Anonymous);
            }

            // Subscribers are notified only after Stop returns, even when Stop swallowed an
            // exception partway through.
            if (Stopping != null)
            {
                Stopping(this, new System.EventArgs());
            }

        }
        public void Stop(EnumWorkerStopMode stopMode)
        {
            // Any exception ends the sequence silently, so the remaining steps are skipped and
            // WorkerState stays Stopping instead of reaching Stopped.
            try
            {
                // Setting Stopping first is what ends the loop in DoWork_DateVerification once its
                // wait is released further down.
                this.WorkerState = EnumWorkerState.Stopping;

                // Stop watching configuration file.
                ConfigurationBusiness.m_ConfigDeleted -= new System.EventHandler(this.Configuration_Changed);
                ConfigurationBusiness.ConfigurationChanged -= new System.EventHandler<ConfigurationChangedEventArgs>(this.ConfigurationBusiness_ConfigurationChanged);
                ConfigurationBusiness.StopWatching();
                // The DL configuration watch is stopped separately, after its handler has been
                // detached.
                ConfigurationBusiness.AvailableConfiguration -= new System.EventHandler<AvailableConfigurationEventArgs>(this.ConfigurationBusiness_AvailableConfiguration);
                ConfigurationBusiness.StopConfigurationDLWatching();
                // Only OutOfOrder passes true; BySystray and Anonymous both pass false.
                if (stopMode == EnumWorkerStopMode.OutOfOrder)
                {
                    StateService.Stop(true);
                }
                else StateService.Stop(false);

                // Log kernel exit.
                if (stopMode == EnumWorkerStopMode.BySystray)
                {
                    // Only a systray stop writes this user-request line to the supervisor log.
                    LogHandler.Write(0, LOGID, "All\tStop on user request. ", "Superviseur", SeverityLevel.Information);
                }

                // Stop interrogation
                if (this.CommManager != null)
                {
                    //Arret du thread de lecture des fichiers de config
                    ConfigurationBusiness.StopWatching();
                    // All four handlers are removed before Stop(false) and Dispose, so events
                    // raised during teardown are no longer handled by this worker.
                    this.CommManager.NewElementArrived -= new EventHandler<Galdabex.Lansario.Framework.Common.Events.GenericEventArgs<IMessage>>(CommManager_NewElementArrived);
                    this.CommManager.ArchivesTreatmentFinished -= new System.EventHandler<bool>(this.CommManager_ArchivesTreatmentFinished);
                    this.CommManager.NoInterrogationDelay -= new System.EventHandler<ComIpTransfertObject>(this.CommManager_InterrogationDelayNotGood);
                    this.CommManager.ResetConfigurationRead -= new System.EventHandler<Station>(this.CommManager_ResetConfigurationRead);
                    this.CommManager.Stop(false);
                    LogHandler.Write(0, LOGID, "CommunicationManager stopped... ", "DebugFile", SeverityLevel.Warning);
                    this.CommManager.Dispose();
                    // Clearing the reference makes a second Stop skip this whole block.
                    this.CommManager = null;
                }

                // Stop the OpcUa server.
                OpcUaWorker.ConnexionAsked -= new System.EventHandler<ConnexionAskedEventArgs>(this.OpcUaWorker_ConnexionAsked);
                OpcUaWorker.ExploitationParametersAsked -= new System.EventHandler<ConnexionAskedEventArgs>(this.OpcUaWorker_ExploitationParametersAsked);
                OpcUaWorker.ConfigurationReadAsked -= new System.EventHandler<ConnexionAskedEventArgs>(this.OpcUaWorker_ConfigurationReadAsked);
                OpcUaWorker.ClientContextChanged -= new System.EventHandler<ClientContextEventArgs>(this.OpcUaWorker_ClientContextChanged);
                OpcUaWorker.OrderAsked -= new System.EventHandler<WriteValueEventArgs>(this.OpcUaWorker_OrderAsked);
                // Handlers are detached first, so the OPC UA worker stops with no subscriptions
                // back into this object.
                OpcUaWorker.Stop();
                LogHandler.Write(0, LOGID, "OpcUaWorker stopped...  ", "DebugFile", SeverityLevel.Warning); 

                this.m_stationList.Clear();

                this.m_Parameters = null;

                // Only the equipment list is null-checked; a null in the other lists throws and is
                // caught.
                if (this.m_EquipmentList != null)
                {
                    this.m_EquipmentList.Clear();
                }

                this.infoListManager.ClearList();

                this.m_ExpParamList.Clear();

                // Releases the six-hour WaitOne so the date loop re-reads WorkerState, sees
                // Stopping and exits; the thread is not joined.
                this.m_DateVerificationEvent.Set();
                this.m_WorkerDateVerification = null;

                // Signals the internet-check event before dropping the thread reference; this
                // thread is not joined either.
                this.m_InternetVerificationEvent.Set();
                this.m_InternetVerificationThread = null;

                ContextManager.Clear();

                // Reached only when every step above succeeded.
                this.WorkerState = EnumWorkerState.Stopped;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This accessor and the three below return an empty string while m_InfoManager is null,
        /// rather than throwing.
        /// </summary>
        public string GetExpiryDate()
        {
            string expiryDate = string.Empty;
            if (m_InfoManager != null)
            {
                expiryDate = m_InfoManager.GetMaxDateString();
            }
            return expiryDate;
        }

        public string GetMaxPLNumber()
        {
            string maxPL = string.Empty;
            if (m_InfoManager != null)
            {
                maxPL = m_InfoManager.GetMaxPL();
            }
            return maxPL;
        }

        public string GetMaxDLNumer()
        {
            string maxDL = string.Empty;
            if (m_InfoManager != null)
            {
                maxDL = m_InfoManager.GetMaxDL();
            }
            return maxDL;
        }

        public string GetMaxVersion()
        {
            string version = string.Empty;
            if (m_InfoManager != null)
            {
                version = m_InfoManager.GetMaxVersion();
            }
            return version;
        }

        public string GetConfigurationOption()
        {
            // Returns the static UploadDLConfiguration setting as text.
            return Galdabex.Lansario.Application.Cooperate.ConfigurationManager.ConfigurationBusiness.UploadDLConfiguration.ToString();
        }

        private void DoWork_DateVerification()
        {
            // The loop runs while the worker is Starting or Started and ends once Stop has changed
            // the state.
            while (this.WorkerState == EnumWorkerState.Started || this.WorkerState == EnumWorkerState.Starting)
            {
                //Verification de la DL
                DateTime dt = m_InfoManager.GetMaxDate();
                // A positive result means the current time is after the maximum date; for example,
                // a date of 12:00:00 checked at 12:00:01 stops the worker, while an exactly equal
                // time does not.
                if (DateTime.Compare(DateTime.Now, dt) > 0)
                {
                    LogHandler.Write(0, LOGID, "All\tStop on expired date.", "Superviseur", SeverityLevel.Verbose);
                    // Only an expired date runs the stop sequence; a stop from elsewhere just ends
                    // the loop.
                    StateService.Stop(true);
                    // Passing false means Anonymous mode, so StateService.Stop is called a second
                    // time with false inside Stop.
                    this.InternalStop(false);
                    // Leaves the loop immediately instead of waiting another six hours.
                    break;
                }

                // Waits up to six hours, or returns early when Stop sets the event.
                m_DateVerificationEvent.WaitOne(new TimeSpan(6, 0, 0));
            }
        }

        /// <summary>
        /// Suppression -eventuelle- des fichiers des equipemnts demandé(s) au redemarrage du superviseur
        /// </summary>
        private void LoadEquipmentDeletionFile()
        {
            // The relative path resolves against the process's current directory.
            if (File.Exists(@".\EqpToDelete.dat"))
            {
                using (StreamReader sr = new StreamReader(@".\EqpToDelete.dat"))
                {
                    // Only the first line is read, in the semicolon-separated form written by
                    // UpdateEquipmentDeletionFile; for example, "PumpA;PumpB" deletes PumpA.ctx
                    // and PumpB.ctx under CONTEXT_FULLFILEPATH.
                    string fileContent = sr.ReadLine();
                    if (!(string.IsNullOrEmpty(fileContent)))
                    {
                        string[] listOfEquipToDelete = fileContent.Split(';');
                        foreach (string equipmentName in listOfEquipToDelete)
                        {
                            // File.Delete does not throw for a missing file, so the log line is
                            // written whether or not a .ctx file existed.
                            File.Delete(ContextManager.CONTEXT_FULLFILEPATH + string.Format("\\{0}.ctx", equipmentName));
                            LogHandler.Write(0, LOGID, string.Format("{0}\tThis device and its data have been deleted.",
                                equipmentName), "Configuration", SeverityLevel.Information);
                        }
                    }
                }
                // Runs after the reader is disposed, so the file is no longer held open; an empty
                // file is removed the same way.
                File.Delete(@".\EqpToDelete.dat");
            }
        }

        /// <summary>
        /// MAJ du fichier texte contenant la liste des eqp a supprimer
        /// </summary>
        /// <param name="p_EquipmentNames">Liste des equipements </param>
        private void UpdateEquipmentDeletionFile(List<string> p_EquipmentNames)
        {
            // The StreamWriter overwrites any earlier list, and an empty list leaves an empty file
            // that LoadEquipmentDeletionFile treats as nothing to delete.
            using (StreamWriter sw = new StreamWriter(@".\EqpToDelete.dat"))
            {
                sw.Write(string.Join(";", p_EquipmentNames));
                sw.Close();
            }
        }
    }
}
