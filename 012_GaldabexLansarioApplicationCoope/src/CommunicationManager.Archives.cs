/*
 * Processes time-stamped (archived) values received from stations and a per-station PL diagnostic
 * state, and publishes the results through NewElementArrived. Worker threads, each started with a
 * position index, wait in ArchiveEventWait, reset their own entry in m_ArchiveTerminatedEvents,
 * drain the shared m_ReceivedArchive queue through ArchivesTreatment, and set the entry again when
 * done. A separate notify thread waits until every entry is set and then raises
 * ArchivesTreatmentFinished. All these threads loop only while State is AutomateState.Started.
 * ManagePLDefault stands apart and publishes a station's PLDiag value only when it differs from
 * the last one recorded for that station label.
 */
namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    using Galdabex.Lansario.Application.Cooperate;
    using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
    using Galdabex.Lansario.Framework.Common;
    using Galdabex.Lansario.Framework.Common.Events;
    using Galdabex.Lansario.Framework.Common.Interfaces;
    using Galdabex.Lansario.Framework.Common.Patterns;
    using Galdabex.Lansario.Framework.Common.Queue;
    using Galdabex.Lansario.Framework.CommTransferObjectData;
    using Galdabex.Lansario.Framework.ExceptionHandling;
    using Galdabex.Lansario.Framework.Logger;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    public partial class CommunicationManager :
        INotify<IMessage>,
        IDisposable
    {
        /// <summary>
        /// Publishes the PL diagnostic value of a station, skipping repeats: m_DefautPLStationDico
        /// remembers the last value per station label, so calling with true, true, false raises the
        /// event twice (true, then false).
        /// </summary>
        private void ManagePLDefault(PLStation plStation, DateTime timeStamp, bool value)
        {            
            lock (m_DiagLock)
            {
                // Stations with no LogicalInformation carrying a PLDiag extension are ignored
                // entirely, and nothing is recorded in the dictionary for them.
                if (
                        ((LogicalInformation)((Station)plStation).LogicalInformations.FirstOrDefault(
                                                                                                           delegate (LogicalInformation x)
                                                                                                           {
                                                                                                               return (x).ExtendedInformation is PLDiag;
                                                                                                           }
                                                                                                     )
                        ) == null
                    )
                {
                    return;
                }

                // The dictionary has its own lock, taken inside m_DiagLock, so any other code
                // taking both must take them in this order.
                lock (m_LockDefautPL)
                {
                    if (m_DefautPLStationDico.ContainsKey(((Station)plStation).Label))
                    {
                        // An unchanged value ends the call here, so the information's TimeStamp is
                        // not refreshed either.
                        if (m_DefautPLStationDico[((Station)plStation).Label] == value)
                        {
                            return;
                        }

                        m_DefautPLStationDico[((Station)plStation).Label] = value;
                    }
                    else
                    {
                        // The first value seen for a label is always published, whether true or
                        // false.
                        m_DefautPLStationDico.Add(((Station)plStation).Label, value);
                    }
                }

                // The same lookup is repeated; the check above, made while holding the same
                // m_DiagLock, is what this relies on to find a non-null object.
                LogicalInformation plDiagInformationOBJ = (LogicalInformation)((Station)plStation).LogicalInformations.FirstOrDefault(
                                                                                                                                          delegate (LogicalInformation x)
                                                                                                                                          {
                                                                                                                                              return (x).ExtendedInformation is PLDiag;
                                                                                                                                          }
                                                                                                                                     );

                (plDiagInformationOBJ).TimeStamp = timeStamp;
                (plDiagInformationOBJ).Value = value;

                // The event is raised while m_DiagLock is still held, so subscribers run inside
                // the lock.
                if (this.NewElementArrived != null)
                {
                    this.NewElementArrived(this, new GenericEventArgs<IMessage>(plDiagInformationOBJ));
                }
            }
        }

        /// <summary>
        /// Aggregates the worker threads: each pass blocks until every receiving thread has set its
        /// event, then reports that archive processing has finished.
        /// </summary>
        private void NotifyInformationFromArchivesThread()
        {
            LogHandler.Write(0, MODULEID, "Starting the processing thread for time-stamped values more recent than current values");
            while (this.State == AutomateState.Started)
            {
                try
                {
                    // WaitAll returns only when all events are set; a worker resets its own event
                    // while it drains the queue, which holds this thread back until that worker is
                    // done.
                    WaitHandle.WaitAll(m_ArchiveTerminatedEvents);
                    if (this.ArchivesTreatmentFinished != null)
                    {
                        this.ArchivesTreatmentFinished(this, false);
                    }
                    
                    // The events are reset only once the queue is empty; if values are still
                    // queued, the events stay set and the next WaitAll returns without blocking.
                    if(m_ReceivedArchive.Count == 0)
                    {
                        LogHandler.Write(0, MODULEID, $"Time-stamped values RESET, number: {m_ReceivedArchive.Count}");                        
                        foreach (var archive in m_ArchiveTerminatedEvents)
                        {
                            archive.Reset();                            
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, MODULEID, "Exception in the processing thread for time-stamped values more recent than current values: " + ex.Message);
                    // When the handler asks for it, the exception is rethrown, which ends this
                    // thread.
                    if (ExceptionHandler.HandleException(ex))
                    {
                        throw;
                    }
                }
            }


            LogHandler.Write(0, MODULEID, "Stopping the processing thread for time-stamped values more recent than current values");
        }

        /// <summary>
        /// Body of one receiving thread; position is a boxed int that indexes this thread's own
        /// entry in m_ArchiveTerminatedEvents.
        /// </summary>
        private void ReceivedArchivesThread(object position)
        {
            LogHandler.Write(0, MODULEID, $"Starting the receiving thread {position} of the time-stamped values");
            while (this.State == AutomateState.Started)
            {
                try
                {
                    if (m_ReceivedArchive.Count == 0)
                    {
                        LogHandler.Write(0, MODULEID, $"Time-stamped values IF position: {position}, number: {m_ReceivedArchive.Count}");
                    }
                    else
                    {
                        LogHandler.Write(0, MODULEID, $"Time-stamped values ELSE position: {position}, number: {m_ReceivedArchive.Count}");
                    }

                    // Without m_WaitArchive the loop only logs the queue count and never dequeues.
                    if (m_WaitArchive != null)
                    {
                        LogHandler.Write(0, MODULEID, $"Time-stamped values WAIT position: {position}");
                        this.ArchiveEventWait((int)position);
                        LogHandler.Write(0, MODULEID, $"Time-stamped values WAKE UP position: {position}");
                        // The state is checked again after waking so that a stop request ends the
                        // thread before it touches the queue.
                        if (State != AutomateState.Started)
                        {
                            break;
                        }
                        // Resetting marks this worker as busy for the notify thread.
                        m_ArchiveTerminatedEvents[(int)position].Reset();

                        DateTime beginGetArchivesDiag = DateTime.Now;
                        int nbItemsDealed = 0;

                        ReceivedInformationTOD archiveTOD = null;

                        try
                        {
                            // Several workers can drain the same queue, so the count read here and
                            // the item dequeued are shared with the other positions.
                            while (m_ReceivedArchive.Count > 0)
                            {
                                LogHandler.Write(0, MODULEID, $"Time-stamped values TREATMENT position: {position}, number: {m_ReceivedArchive.Count}");
                                archiveTOD = m_ReceivedArchive.Dequeue();
                                this.ArchivesTreatment(archiveTOD, (int)position);
                                nbItemsDealed = nbItemsDealed + 1;
                            }
                        }
                        finally
                        {
                            // Done in finally so the event is set even if a treatment throws;
                            // otherwise the notify thread would wait forever.
                            m_ArchiveTerminatedEvents[(int)position].Set();
                        }

                        if (nbItemsDealed != 0)
                        {
                            DateTime endGetArchivesDiag = DateTime.Now;
                            // Argument {1} is the count and {0} the elapsed TimeSpan, e.g. 12
                            // items in 1.5 s logs "12 time-stamped values of equipments processed
                            // in 00:00:01.5000000".
                            string message = string.Format("{1} time-stamped values of equipments processed in {0}", endGetArchivesDiag - beginGetArchivesDiag, nbItemsDealed);
                            LogHandler.Write(0, MODULEID, message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is wrapped only for the handler; throw; rethrows the original
                    // ex, not the CommunicationException.
                    if (ExceptionHandler.HandleException(new CommunicationException("ReceivedArchivesThread", ex)))
                    {
                        throw;
                    }
                }
            }

            LogHandler.Write(0, MODULEID, $"Stopping the receiving thread {position} of the time-stamped values");
        }

        /// <summary>
        /// Turns one received TOD into an archived numeric or logical value and publishes it;
        /// anything it cannot resolve is logged and dropped.
        /// </summary>
        private void ArchivesTreatment(ReceivedInformationTOD archiveTOD, int position)
        {
            if (archiveTOD != null)
            {
                PLStation plStation;

                lock (m_LockStationsList)
                {
                    // Stations are matched by address or by serial number, chosen by the
                    // communication parameters; the first PLStation that matches wins.
                    if (!initComObject.CommunicationParameters.IdentifyBySerialNumber)
                    {
                        plStation = m_StationsList.OfType<PLStation>()
                                                  .FirstOrDefault(delegate (PLStation x)
                                                                  {
                                                                      return ((Station)x).Adress == archiveTOD.StationAdress;
                                                                  });
                    }
                    else
                    {
                        plStation = m_StationsList.OfType<PLStation>()
                                                  .FirstOrDefault(delegate (PLStation x)
                                                                  {
                                                                      return ((Station)x).SerialNumber == archiveTOD.StationSerialNumber;
                                                                  });
                    }
                }

                // An unknown station drops the value after logging its site number.
                if (plStation == null)
                {
                    string msg = string.Format("Equipment = null, Site number time-stamped value TOD {0}",
                                           archiveTOD.StationSiteNumber);
                    LogHandler.Write(0, MODULEID, msg);
                    return;
                }

                TransmissionInformation trsInfo =
                    this.GetTransInformationFromTOD(plStation, (ReceivedInformationTOD)archiveTOD);

                // A TOD that GetTransInformationFromTOD cannot map to a transmission information
                // is dropped after logging.
                if (trsInfo == null)
                {
                    string msg = string.Format("TransmissionInformation = null, Time-stamped value TOD Transfer number:{0}, Value:{1}, Date:{2}",
                                           archiveTOD.TransferNumber, archiveTOD.Value, archiveTOD.Date);
                    LogHandler.Write(0, MODULEID, msg);
                    return;
                }

                Information informationObj = (trsInfo).Information;

                // Accepted are upward transfers always, bidirectional transfers only when the
                // information is not locked, and diagnostics only when not locked; any other
                // direction or extension is dropped without a log.
                if (
                        (
                            ((informationObj).ExtendedInformation is TransmissionInformation) &&
                            (((informationObj).ExtendedInformation as TransmissionInformation)).TransferDirection == TransferDirection.UP
                        )
                            ||
                        (
                            ((informationObj).ExtendedInformation is TransmissionInformation) &&
                            (((informationObj).ExtendedInformation as TransmissionInformation)).TransferDirection == TransferDirection.BOTH &&
                            !(informationObj).IsLocked
                        )
                            ||
                        (
                            ((informationObj).ExtendedInformation is Diagnostic) &&
                            !(informationObj).IsLocked
                        )
                    )
                {
                    // Numeric information keeps the raw double value from the TOD.
                    if ((informationObj) is NumericInformation)
                    {
                        ArchivedNumericInformation archivedNumeric = new ArchivedNumericInformation()
                        {
                            Date = (archiveTOD).Date,
                            Value = (archiveTOD).Value,
                            Information = (informationObj) as NumericInformation
                        };

                        string message = string.Format("{0}\tReceiving a numerical time-stamped value: Address: {1}, Value: {2}, Date: {3}",
                                                       ((Station)plStation).Label, ((Information)(archivedNumeric).Information).NumberInStation,
                                                       (archivedNumeric).Value, ((Archived)(archivedNumeric)).Date.ToString("G", CultureInfo.InstalledUICulture));
                        LogHandler.Write(0, MODULEID, message, "Equipement");

                        if (this.NewElementArrived != null)
                        {
                            this.NewElementArrived(this, new GenericEventArgs<IMessage>(archivedNumeric));
                        }
                    }
                    else if ((informationObj) is LogicalInformation)
                    {
                        // Logical values are thresholded: 1.0 gives true, while 0.5 and 0.0 give
                        // false; an information that is neither numeric nor logical is not
                        // published.
                        ArchivedLogicalInformation archivedLogical = new ArchivedLogicalInformation()
                        {
                            Date = (archiveTOD).Date,

                            Value = (archiveTOD).Value > 0.5 ? true : false,

                            Information = (informationObj) as LogicalInformation
                        };

                        string message = string.Format("{0}\tReceiving a logical time-stamped value: Address: {1}, Value: {2}, Date: {3}",
                                                       ((Station)plStation).Label, ((Information)(archivedLogical).Information).NumberInStation,
                                                       (archivedLogical).Value, ((Archived)(archivedLogical)).Date.ToString("G", CultureInfo.InstalledUICulture));
                        LogHandler.Write(0, MODULEID, message, "Equipement");

                        if (this.NewElementArrived != null)
                        {
                            this.NewElementArrived(this, new GenericEventArgs<IMessage>(archivedLogical));
                        }
                    }
                }
            }
            else
            {
                // A null entry taken from the queue is only logged with the position of the thread
                // that dequeued it.
                LogHandler.Write(0, MODULEID, $"Time-stamped values NULL, position: {position}");
            }
        }
    }
}
