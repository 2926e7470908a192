/*
 * Part of a manager that coordinates communication with stations: it reads a configured cap on
 * direct IP connections, closes its wait handles on disposal, signals the archive wait handle, and
 * merges incoming station lists into shared lists. UpdateStationList is the main path. It folds
 * new stations into m_StationsList by label, then rebuilds PLStationList and one InitComIp per PL
 * site in m_PLIList. It then publishes that list as a fresh m_RegisteredPL bag to the data
 * transfer service. m_UpdateStationListLock keeps the whole merge to one caller at a time.
 * m_LockStationsList guards the station list, and m_RegisteredPLLock guards the swap of the
 * registered bag.
 */
namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    #region using

    using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
    using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
    using Galdabex.Lansario.Framework.Common;
    using Galdabex.Lansario.Framework.Common.Interfaces;
    using Galdabex.Lansario.Framework.Common.Patterns;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    /// Gère la communication en Lacbus et IP
    /// </summary>
    public partial class CommunicationManager : INotify<IMessage>, IDisposable
    {
        #region Properties

        #region MaxIPDirectCnx

        /// <summary>
        /// Nombre maximum de connexions IP Direct
        /// </summary>
        private static int MaxIpDirectCnx
        {
            get
            {
                // The default of 40 is returned when the setting is missing or blank. A failed
                // TryParse writes 0 into max, so the value is reset: "abc" gives 0, then 40. A
                // value that parses, including "0" or a negative number, is returned as it is.
                int max = 40;
                // The setting is read again from the Kernel section on every get, so a change in
                // configuration takes effect the next time the property is read.
                string strCnx = ConfigHelper.GetValue("Kernel", CONFIG_MAX_IPDIRECT_CNX);
                if (!string.IsNullOrWhiteSpace(strCnx))
                {
                    if (!Int32.TryParse(strCnx, out max))
                    {
                        max = 40;
                    }
                }
                return max;
            }
        }
        #endregion

        #endregion Properties

        #region Dispose

        /// <summary>
        /// The handles are closed only when called with disposing true, in this order: emission,
        /// connection, current states, archive, configuration, front end states, exploitation
        /// parameter, IPP. m_Disposed is set after the check whatever the argument, so any later
        /// call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_Disposed == false)
            {
                if (disposing)
                {
                    // Evenement
                    this.m_WaitEmission.Close();

                    this.m_WaitConnection.Close();

                    this.m_WaitCurrentStates.Close();

                    this.ArchiveEventClose();

                    this.m_WaitConfiguration.Close();

                    this.m_WaitFrontEndStates.Close();

                    this.m_WaitExploitationParameter.Close();
                    this.m_WaitIPP.Close();
                }
            }
            this.m_Disposed = true;          
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run through Dispose(true), so the object is taken off the
            // finalization queue.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region AlarmEvent
        private void ArchiveEventSet()
        {
            // The loop bound is fixed at 1, so only m_WaitArchive[0] is signalled. The same bound
            // holds in the reset and close helpers below.
            int NbAutoResetEvent = 1;
            for (int i = 0; i < NbAutoResetEvent; i++)
            {
                m_WaitArchive[i].Set();
            }
        }

        private void ArchiveEventReset()
        {
            int NbAutoResetEvent = 1;
            for (int i = 0; i < NbAutoResetEvent; i++)
            {
                m_WaitArchive[i].Reset();
            }
        }

        /// <summary>
        /// This blocks the calling thread with no timeout until the handle at position is
        /// signalled. position must be a valid index into m_WaitArchive, and with the helpers above
        /// only 0 is ever set.
        /// </summary>
        private void ArchiveEventWait(int position)
        {
            m_WaitArchive[position].WaitOne();
        }

        /// <summary>
        /// This is called from Dispose(true) between the current-states and configuration handles.
        /// Like the set and reset helpers, it closes only index 0.
        /// </summary>
        private void ArchiveEventClose()
        {
            int NbAutoResetEvent = 1;
            for (int i = 0; i < NbAutoResetEvent; i++)
            {
                m_WaitArchive[i].Close();
            }
        }
        #endregion 

        /// <summary>
        /// A null or empty list is ignored entirely: no shared list is touched and m_RegisteredPL
        /// is not republished.
        /// </summary>
        public void UpdateStationList(List<Station> stationlist)
        {
            if (stationlist != null && stationlist.Count > 0)
            {
                lock (m_UpdateStationListLock)
                {
                    // The incoming stations are copied, so the merges below work on this snapshot
                    // rather than on the caller's list.
                    List<Station> newStationList = new List<Station>();
                    newStationList.AddRange(stationlist);

                    lock (m_LockStationsList)
                    {
                        // remove old data, stations already exists
                        foreach (var item in newStationList.ToList())
                        {
                            // For each incoming label, only the first existing station with that
                            // label is removed, and then all incoming stations are appended.
                            // Example: existing [A, B] and incoming [B', C] give [A, B', C].
                            if (m_StationsList.FirstOrDefault(x => x.Label == item.Label) != null)
                                m_StationsList.Remove(m_StationsList.FirstOrDefault(x => x.Label == item.Label));
                        }

                        m_StationsList.AddRange(newStationList);
                    }

                    // The global station is looked up in the merged list, so one delivered by an
                    // earlier call still applies to PL stations added now.
                    GlobalStation GS = null;

                    lock (m_LockStationsList)
                    {
                        //recupération de la station globale
                        if (m_StationsList != null)
                        {
                            GS = m_StationsList.OfType<GlobalStation>().FirstOrDefault();
                        }
                    }


                    //convert station to PL station (exclude Repeater station etc...)
                    // remove old data, PL stations already exists

                    if (newStationList != null)
                    {
                        foreach (var station in newStationList)
                        {
                            // Any incoming station whose label matches removes the old PL entry,
                            // but only stations that really are PLStation are added back. An
                            // incoming non-PL station with the same label therefore drops that PL
                            // entry from PLStationList.
                            if (this.PLStationList.FirstOrDefault(x => x.Label == station.Label) != null)
                            {
                                this.PLStationList.Remove(this.PLStationList.FirstOrDefault(x => x.Label == station.Label));
                            };
                            var PL = station as PLStation;
                            if (PL != null)
                            {
                                this.PLStationList.Add(PL);
                            };
                        }
                    }

                    // Every PL station is walked, not only the new ones, so each call rebuilds the
                    // connection of every PL that has a communication model, at least one support
                    // and a global station with a front end.
                    foreach (var PL in this.PLStationList)
                    {
                        //if pl is filled correctly and global station contain a front end
                        if (PL.CommunicationModel != null && PL.PLSupport != null && GS != null && GS.FrontEnd != null)
                        {
                            //fill as many support as there is data
                            //there are no value if it's equal to 0

                            if (PL.PLSupport.Count > 0)
                            {
                                InitComIp directConn;
                                // When the communication model lists media support types, retry
                                // counts come from the supports. Otherwise both retry counts are
                                // fixed at 3. In both cases a missing second support gives a null
                                // secondary IP and a secondary interval of 0.
                                if (PL.CommunicationModel.MediaSupportTypes.Count > 0)
                                {
                                    directConn = new InitComIp(PL.PLSupport.ToArray()[0].IPAdress, PL.PLSupport.ElementAtOrDefault(1)?.IPAdress, PL.SiteNumber, PL.Label, PL.CommunicationModel.AuthenticationPwd, PL.CommunicationModel.PLIAlarmAcknowledgement, PL.CommunicationModel.Pwd, PL.PLSupport.ToArray()[0].NbRetry, (PL.PLSupport.ElementAtOrDefault(1)?.NbRetry ?? 0), PL.CommunicationModel.NumberPC, PL.CommunicationModel.PLISettingDate, PL.CommunicationModel.AuthenticationChallenge, PL.SerialNumber, PL.ReadConfiguration, PL.NoHistory, initComObject.CommunicationParameters.PortNumber, initComObject.CommunicationParameters.PortNumberSecure, PL.CommunicationModel.SecuredAuthentication, PL.EquipmentType, PL.Adress,PL.NbHistoryToRead, PL.PLSupport.ToArray()[0].MinimumCommunicationInterval, (PL.PLSupport.ElementAtOrDefault(1)?.MinimumCommunicationInterval ?? 0));
                                }
                                else
                                {
                                    directConn = new InitComIp(PL.PLSupport.ToArray()[0].IPAdress, PL.PLSupport.ElementAtOrDefault(1)?.IPAdress, PL.SiteNumber, PL.Label, PL.CommunicationModel.AuthenticationPwd, PL.CommunicationModel.PLIAlarmAcknowledgement, PL.CommunicationModel.Pwd, 3, 3, PL.CommunicationModel.NumberPC, PL.CommunicationModel.PLISettingDate, PL.CommunicationModel.AuthenticationChallenge, PL.SerialNumber, PL.ReadConfiguration, PL.NoHistory, initComObject.CommunicationParameters.PortNumber, initComObject.CommunicationParameters.PortNumberSecure, PL.CommunicationModel.SecuredAuthentication, PL.EquipmentType, PL.Adress, PL.NbHistoryToRead, PL.PLSupport.ToArray()[0].MinimumCommunicationInterval, (PL.PLSupport.ElementAtOrDefault(1)?.MinimumCommunicationInterval ?? 0));
                                }
                               
                                // This keeps at most one InitComIp per site label in m_PLIList:
                                // the entry built last replaces the earlier one.
                                if (m_PLIList.FirstOrDefault(x => x.SiteLabel == PL.Label) != null)
                                {
                                    m_PLIList.Remove(m_PLIList.FirstOrDefault(x => x.SiteLabel == PL.Label));
                                }

                                m_PLIList.Add(directConn);
                                // Each rebuilt connection is also registered with the data
                                // transfer service's delay dictionary, which is why rebuilding all
                                // PL stations re-registers every one of them.
                                m_DataTransfer.AddStationToDelayDictionnary(directConn);
                            }
                        }
                    }

                    lock (m_DataTransfer.m_RegisteredPLLock)
                    {
                        // The whole bag is replaced with a snapshot of m_PLIList under the data
                        // transfer lock, so code reading m_RegisteredPL under that lock sees
                        // either the old set or the complete new one.
                        m_DataTransfer.m_RegisteredPL = new ConcurrentBag<InitComIp>(m_PLIList);
                    }

                    if (newStationList != null)
                    {
                        foreach (PLStation Pl in newStationList.OfType<PLStation>())
                        {
                            // A link record is built only for newly delivered PL stations and kept
                            // only when it lists at least one network station. Records added by
                            // earlier calls for the same station are not removed here.
                            PlStationLinkedToNetworkStation tmpPLstationsLinkedToNetStation = new PlStationLinkedToNetworkStation(Pl);
                            if (tmpPLstationsLinkedToNetStation.NeworkStationList.Count > 0)
                            {
                                m_PlStationLinkedToNetStationList.Add(tmpPLstationsLinkedToNetStation);
                            }
                        }
                    }
                }
            }
        }


        #region manageDefaultDico
        public void UpdateDefaultDictionnary(Dictionary<string, bool[]> defaultDico)
        {
            // This forwards the dictionary unchanged to the data transfer service. A null or empty
            // argument is handled there, not here.
            m_DataTransfer.UpdateDefaultDictionnary(defaultDico);
        }
        #endregion

        /// <summary>
        /// Holds a polling period, the date of the last communication and a list of station
        /// numbers. The constructor stores the list reference it is given, and all properties stay
        /// settable afterwards.
        /// </summary>
        private class PeriodicalInterrogationTimerInformation
        {
            #region properties

            public int Period { get; set; }
            public DateTime LastCommunicationDate { get; set; }
            public List<int> StationList { get; set; }

            #endregion

            #region constructeur
            public PeriodicalInterrogationTimerInformation(int period, DateTime lastCommunicationDate, List<int> stations)
            {
                this.Period = period;
                this.LastCommunicationDate = lastCommunicationDate;
                this.StationList = stations;
            }
            #endregion

        }

        /// <summary>
        /// Stocks the properties for each station
        /// </summary>
        public enum EnumEquipmentProperty
        {
            /// <summary>
            /// Le moment où le PL a été connecté
            /// </summary>
            Connection_Date,

            /// <summary>
            /// Connection is established for current connection
            /// </summary>
            Connection_Established,

            /// <summary>
            /// La tentative de connexion a échouée pour la com en cours
            /// </summary>
            Connection_Failed,

            /// <summary>
            /// La date de connexion du PL
            /// </summary>
            Connection_ConfigurationDate,

            /// <summary>
            /// An error occured for Primary Ip
            /// </summary>
            Connection_FailedPrimary,

            /// <summary>
            /// An error occured for Secondary Ip
            /// </summary>
            Connection_FailedSecondary,

            /// <summary>
            /// Connection to primary Ip is ongoing
            /// </summary>
            Connection_AskedPrimary,

            /// <summary>
            /// Connection to secondary Ip is ongoing
            /// </summary>
            Connection_AskedSecondary,

            /// <summary>
            /// Nous avons atteind le nb max de connexion
            /// </summary>
            Connection_MaxConnection,
        }

        #region Enumerationf

        #region Service Transfer État de la Communication

        /// <summary>
        /// Enumération qui correspond aux états
        /// d'une station auquel le frontal peut se connecter
        /// </summary>
        private enum FrontEndState
        {
            /// <summary>
            /// With no explicit values, the members count from 0 in declaration order: PL is 0,
            /// Modem 1, IP 2, Frontal 3, CommunicationState 4, MainPlSupport 5 and
            /// SecondaryPlSupport 6. Reordering them changes those numbers.
            /// </summary>
            PL,
            Modem,
            IP,
            Frontal,
            CommunicationState,

            /// <summary>
            /// main pl support
            /// </summary>
            MainPlSupport,

            /// <summary>
            /// secondary pl support
            /// </summary>
            SecondaryPlSupport,
        }

        #endregion

        #endregion

    }
}
