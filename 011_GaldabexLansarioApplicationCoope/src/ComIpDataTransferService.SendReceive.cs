/*
 * Handles the traffic between the front end and remote equipment for this service, in both
 * directions. The ComIpManager callbacks report IP, support and PL defaults, and each is turned
 * into a ReceivedFrontEndStatesTOD that is passed to Notify. ReceivingThread drains
 * m_ReceivingMessages, runs TrtComIp on each message and converts its configuration or blocs into
 * TODs for NotifyTod. SendingThread drains lists of TransmissionTOD, adds them to m_CommProtocol's
 * container, encodes each container and routes it to a registered PL or to direct equipment. The
 * two loops run while State is Started and sleep on m_WaitReception and m_WaitSending between
 * batches. m_CommProtocol must be created by InitializeCommProtocol before any list reaches the
 * sending loop.
 */
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.ComIpManager;
using Galdabex.Lansario.Framework.CommTransferObjectData;
using Galdabex.Lansario.Framework.DataConversion;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using System;
using System.Collections.Concurrent;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Queue;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galdabex.Lansario.Framework.Common.Events;

namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    /// <summary>
    /// WCF class which implements the message interface and the IP default listener interface required by ComIpManager
    /// </summary>
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        /// <summary>
        /// Reports the global IP default as a front-end state event whose IP diag entry has number
        /// 20, and stores the flag for ManageFrontalDiag to reuse.
        /// </summary>
        public void SendDefaultIpTod(bool isDefault)
        {
            // The nested initializer has no new, so it sets properties on the IPDiag object that
            // the TOD already holds; IPDiag must therefore be non-null straight after
            // construction.
            ReceivedFrontEndStatesTOD eventTod = new ReceivedFrontEndStatesTOD
            {
                IPDiag = { Number = 20, Value = (isDefault), Date = DateTime.Now }
            };
            // ManageFrontalDiag reads this cached flag later and repeats it in its own IP diag
            // entry, which uses number 1 rather than 20.
            m_ValueDefautIp = isDefault;

            // The invariant culture keeps the logged date and value format the same whatever the
            // machine's regional settings are.
            string messageFormat = string.Format(CultureInfo.InvariantCulture, IPDEFAULTRECEIVEDMESSAGE, eventTod.IPDiag.Number,
                    eventTod.IPDiag.Date, eventTod.IPDiag.Value);
            LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                    messageFormat, LogHandler.DEBUGFILE, SeverityLevel.Error);
            // Support, PL and IP-default events all call Notify with (true, false); only
            // ManageFrontalDiag passes (false, false).
            Notify(eventTod, true, false);
        }

        /// <summary>
        /// Envoi l'IPdefault d'un support
        /// </summary>
        /// <param name="isDefault"></param>
        /// <param name="plAddress"></param>
        /// <param name="linkNumber"></param>
        /// <param name="plName"></param>
        public void SendDefaultSupport(bool isDefault, string plAddress, int linkNumber, string plName)
        {
            // The event starts with empty tables, and only linkNumber 0 or 1 adds an entry. Any
            // other value, for example 2, still sends Notify, but with no support entry.
            ReceivedFrontEndStatesTOD eventTod = new ReceivedFrontEndStatesTOD();
            // On success the generic line comes first, so a successful call on link 0 writes two
            // equipment log lines: "Connection succeeded." and then "Connection succeeded on main
            // link."
            if (!isDefault)
            {
                LogHandler.Write(0, 0, $"{plName}\tConnection succeeded.", LogHandler.EQUIPMENTFILE, SeverityLevel.Information);
            }

            if (linkNumber == 0)
            {
                // Main-link results go into MainPLSupportDiagTable with number 12000, and the PL
                // address is kept so the entry can be matched to its equipment.
                eventTod.MainPLSupportDiagTable.Add(new ReceivedFrontEndDiagTOD()
                {
                    Date = DateTime.Now,
                    Value = isDefault,
                    Number = 12000, // Support1 -> 12000
                    Address = plAddress
                });

                if (!isDefault)
                {
                    LogHandler.Write(0, 0, $"{plName}\tConnection succeeded on main link.", LogHandler.EQUIPMENTFILE,
                        SeverityLevel.Information);
                }
                else
                {
                    // Failures are logged at Verbose level and successes at Information level, on
                    // both links.
                    LogHandler.Write(0, 0, $"{plName}\tConnection failed on main link.", LogHandler.EQUIPMENTFILE,
                        SeverityLevel.Verbose);
                }
            }

            if (linkNumber == 1)
            {
                // Secondary-link results use a separate table, and their number 15000 is the
                // main-link number plus 3000, as the inline comment states.
                eventTod.SecondaryPLSupportDiagTable.Add(new ReceivedFrontEndDiagTOD()
                {
                    Date = DateTime.Now,
                    Value = isDefault,
                    Number = 15000, // SupportIp1 -> 12000 + 3000
                    Address = plAddress
                });

                if (!isDefault)
                {
                    LogHandler.Write(0, 0, $"{plName}\tConnection succeeded on secondary link.",
                        LogHandler.EQUIPMENTFILE, SeverityLevel.Information);
                }
                else
                {
                    LogHandler.Write(0, 0, $"{plName}\tConnection failed on secondary link.",
                        LogHandler.EQUIPMENTFILE,
                        SeverityLevel.Verbose);
                }
            }

            // The link-specific logs are written before this point, so they are in place whether
            // or not Notify succeeds.
            Notify(eventTod, true, false);
        }
        /// <summary>
        /// Envoi l'IPdefault d'un api
        /// </summary>
        /// <param name="isDefault"></param>
        /// <param name="plAddress"></param>
        /// <param name="plName"></param>
        public void SendDefaultPL(bool isDefault, string plAddress, string plName)
        {
            // A PL default always produces exactly one PLDiagTable entry with number 11000; there
            // is no link distinction here, unlike SendDefaultSupport.
            ReceivedFrontEndStatesTOD eventTod = new ReceivedFrontEndStatesTOD();
            eventTod.PLDiagTable.Add(new ReceivedFrontEndDiagTOD()
            {
                Date = DateTime.Now,
                Value = isDefault,
                Number = 11000,
                Address = plAddress
            });
            // A false isDefault means the outgoing call succeeded, and a single Information line
            // is written.
            if (!isDefault)
            {
                string connectionSucceededMessage = $"{plName}\tSuccess of outgoing call.";

                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                      connectionSucceededMessage, LogHandler.EQUIPMENTFILE, SeverityLevel.Information);
            }
            else
            {
                // On failure two Verbose lines are written: one for the failed outgoing call and
                // one generic "Connection failed." line.
                string connectionFailureMessage = $"{plName}\tOutgoing call failed.";
                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                      connectionFailureMessage, LogHandler.EQUIPMENTFILE, SeverityLevel.Verbose);

                // Log the connection failure message
                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                     $"{plName}\tConnection failed.", LogHandler.EQUIPMENTFILE, SeverityLevel.Verbose);
            }
            // The PL entry is notified whatever the outcome, because the Value field already
            // carries whether there is a default.
            Notify(eventTod, true, false);
        }

        /// <summary>
        /// Manage frontal diag (IP is also in IPDefaultLbModule, different button shape compared to other support inside UI)
        /// </summary>
        /// <param name="frontalDefault">Default event</param>
        private void ManageFrontalDiag(bool frontalDefault)
        {
            // Builds an event with both the frontal state (number 0) and the IP default last
            // stored by SendDefaultIpTod (number 1), so each frontal update also refreshes the IP
            // indicator.
            var eventTod = new ReceivedFrontEndStatesTOD();
            eventTod.FrontalDiag.Date = DateTime.Now;
            eventTod.FrontalDiag.Value = frontalDefault;
            eventTod.FrontalDiag.Number = 0;
            eventTod.IPDiag.Date = DateTime.Now;
            eventTod.IPDiag.Number = 1;
            eventTod.IPDiag.Value = m_ValueDefautIp;
            // This is the only notification in this code that passes false as the first Notify
            // flag.
            Notify(eventTod, false, false);
        }

        /// <summary>
        /// Worker thread dedicated to the processing of received messages
        /// </summary>
        private void ReceivingThread()
        {
            // errCode is declared outside the loops, and TrtComIp and the bloc conversions write
            // over it for each message and each bloc.
            int errCode = 0;

            // The loop checks State only after waking from m_WaitReception, so stopping the thread
            // needs both a change of State and a signal on that handle.
            while (State == AutomateState.Started)
            {
                // The queue is drained fully before the thread waits again. Each message is
                // handled in its own try, so a message that throws is logged and the next one is
                // still processed, unless HandleException asks for a rethrow.
                while (ReceivingMessagesCount > 0)
                { 
                    try
                    {
                        // Pop the messages registered in the queue. As long as there are messages to dequeue
                        var receivedLacbusPcMsg = m_ReceivingMessages.Dequeue();

                        // Conversion happens only when TrtComIp reports NO_ERROR; any other code
                        // drops the message without a log here.
                        TrtComIp(receivedLacbusPcMsg, out errCode);
                        if (errCode == (int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR)
                        {
                            // localMsg points to the same object as the dequeued message, so the
                            // PL address filled in below changes the received message itself.
                            LacbusPcMsg localMsg = receivedLacbusPcMsg;
                            bool encryptedStation = false;
                            bool deserializedStation = false;
                            // Messages without a UI part are processed by TrtComIp and nothing
                            // more.
                            if (localMsg.UiMsg != null)
                            {
                                //Mise à jour de l'adesse du Pl par une donnée connue dans la réponse de l'appareil
                                if (string.IsNullOrEmpty(localMsg.UiMsg.PLAddress) &&
                                    !string.IsNullOrEmpty(receivedLacbusPcMsg.PlConnectedObject.PlAddress))
                                {
                                    // When the device response has no PL address, the address of
                                    // the connection it arrived on is used. For example, an empty
                                    // UiMsg.PLAddress on a connection whose PlAddress is "12" is
                                    // converted and notified as "12".
                                    localMsg.UiMsg.PLAddress = receivedLacbusPcMsg.PlConnectedObject.PlAddress;
                                }

                                // A configuration message takes priority: when StationMsgCount is
                                // above zero, its blocs are not converted.
                                if (localMsg.UiMsg.UiConfMsg.StationMsgCount > 0)
                                {
                                    // A null configuration TOD is skipped with no log and no
                                    // notification.
                                    ReceivedConfigurationTOD tod = ConvertConfigurationToTOD(localMsg);

                                    if (tod != null)
                                    {
                                        // On the configuration path both station flags stay false,
                                        // because only the bloc conversion sets them.
                                        this.NotifyTod(ref errCode, localMsg, encryptedStation, deserializedStation, new List<ITOD>() { tod });
                                    }
                                }
                                else if (localMsg.UiMsg.Blocs.Count > 0)
                                {
                                    // Each bloc is converted and notified on its own, so a bloc
                                    // that fails to map does not stop the others.
                                    foreach (var item in localMsg.UiMsg.Blocs)
                                    {
                                        // The conversion sets deserializedStation,
                                        // encryptedStation and errCode for this bloc, and those
                                        // values are passed to NotifyTod for this bloc only.
                                        List<ITOD> tods = this.ConvertLacbusPcMsgBlocToTOD(localMsg.UiMsg, item, receivedLacbusPcMsg.PlConnectedObject.PlAddress, out deserializedStation, out encryptedStation, out errCode);

                                        // A null list means mapping failed. The stream and code
                                        // are logged, and errCode is set to
                                        // RECEIVING_MAPPING_FAILURE until the next bloc's
                                        // conversion writes over it.
                                        if (tods == null)
                                        {
                                            string errorMessage = string.Format(CultureInfo.InvariantCulture, RECEIVINGMAPPINGERRORMESSAGE,
                                                errCode, localMsg.Stream);
                                            LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                                                   errorMessage, LogHandler.DEBUGFILE, SeverityLevel.Error);
                                            errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.RECEIVING_MAPPING_FAILURE;
                                        }
                                        else
                                        {
                                            this.NotifyTod(ref errCode, localMsg, encryptedStation, deserializedStation, tods);
                                        }
                                    }
                                }
                                                                
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while handling a message is logged with its text before
                        // the handler decides what happens next.
                        LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                                    $"Exception in the receiving worker thread: {ex.Message}",
                                    LogHandler.DEBUGFILE, SeverityLevel.Error);
                        // When HandleException returns true the exception is rethrown, which
                        // leaves ReceivingThread and stops all further reception on this thread.
                        if (ExceptionHandler.HandleException(ex))
                        {
                            throw;
                        }
                    }
                }
                // Blocks until m_WaitReception is signaled, which is expected to happen when a
                // message is queued or State changes.
                m_WaitReception.WaitOne();
            }
        }

        /// <summary>
        /// Worker thread dedicated to the sending of messages
        /// </summary>
        private void SendingThread()
        {
            // The outer loop runs once per signal on m_WaitSending and sends only while the
            // service is Started.
            while (State == AutomateState.Started)
            {
                if (State != AutomateState.Started)
                {
                    break;
                }

                // While disconnected, queued lists stay in m_SendingMessages and are sent on a
                // later wake-up after m_IsConnected becomes true.
                if (m_IsConnected)
                {
                    // Each dequeued list is one batch: it is converted, added to a fresh
                    // container, encoded and sent before the next list is taken.
                    while (m_SendingMessages.Count > 0)
                    {
                        // Try to send TOD Lacbus message thanks to the ComIpManager
                        try
                        {
                            // Pop the first TODs list registered in the source collection
                            List<TransmissionTOD> receivedCopy = m_SendingMessages.Dequeue();
                            // Null or empty lists are dequeued and dropped without a log.
                            if(receivedCopy != null)
                            { 
                                // Get Transmission type
                                if (receivedCopy.Count > 0)
                                {
                                    int errCode = 0;

                                    // Only the first TOD's Protocol sets up the container, so
                                    // every TOD in the list is added under that protocol.
                                    if (m_CommProtocol.InitLacbusPcMsgContainer((int)receivedCopy[0].Protocol, true, out errCode))
                                    {
                                        // A new list is built so that converted information TODs
                                        // replace their banalized originals and failed conversions
                                        // are left out.
                                        List<TransmissionTOD> todList = new List<TransmissionTOD>();
                                        foreach (var tod in receivedCopy)
                                        {
                                            // Permet de convertir les données banalisées en données typées pour envoyer les données vers le cpt
                                            if (tod is TransmissionInformationTOD)
                                            {
                                                // Information TODs are converted from banalized to
                                                // typed data. A failed conversion is logged with
                                                // station site and transfer number, and that TOD is
                                                // dropped while the rest of the batch continues.
                                                TransmissionInformationTOD convertedTod =
                                                    m_DataConversion.ConvertBanalizedTotyped(
                                                        tod as TransmissionInformationTOD, out errCode);
                                                if (convertedTod == null)
                                                {
                                                    string message = string.Format(CultureInfo.InvariantCulture, DATACONVERSIONERRORMESSAGE,
                                                           errCode, tod.StationSiteNumber, tod.TransferNumber);
                                                    LogHandler.Write(
                                                            (int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR,
                                                            IDCOOPERATEDATATRANSFER, message, LogHandler.DEBUGFILE,
                                                            SeverityLevel.Error);
                                                    errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.CONVERT_DATA_FAILURE;
                                                }

                                                if (convertedTod != null)
                                                {
                                                    todList.Add(convertedTod);
                                                }

                                            }
                                            else
                                            {
                                                // Other TOD kinds are passed on as they are.
                                                todList.Add(tod);
                                            }
                                        }
                                        // Clearing empties the list object that was taken from the
                                        // queue before the variable is pointed at the converted
                                        // list.
                                        receivedCopy.Clear();
                                        receivedCopy = todList;

                                        // Add data in the LacbusPcMsgContainer
                                        foreach (var tod in receivedCopy)
                                        {
                                            // A TOD that cannot be added is logged and skipped,
                                            // and the later TODs are still added, so a container
                                            // can go out with part of the batch.
                                            if (!m_CommProtocol.AddData(tod, out errCode))
                                            {
                                                string message = string.Format(CultureInfo.InvariantCulture, ADDDATAERRORMESSAGE,
                                                                    errCode);
                                                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR,
                                                                IDCOOPERATEDATATRANSFER, message, LogHandler.DEBUGFILE,
                                                                SeverityLevel.Error);
                                                errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.ADD_DATA_FAILURE;
                                            }
                                            else
                                            {
                                                // Loggin des messages envoyés
                                                if (tod is TransmissionInformationTOD)
                                                {
                                                    // Successful information TODs are logged with
                                                    // station address, transfer number, value and PL
                                                    // lock state.
                                                    string message = string.Format(CultureInfo.InvariantCulture, SENDCONSIGNEMESSAGE,
                                                        tod.StationAddress, tod.TransferNumber,
                                                        (tod as TransmissionInformationTOD).Value, (tod as TransmissionInformationTOD).PLLock.ToString());
                                                    LogHandler.Write(
                                                     (int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                                                        message, LogHandler.DEBUGFILE, SeverityLevel.Error);
                                                }
                                                else
                                                {
                                                    if (tod is TransmissionExploitationParameterTOD)
                                                    {
                                                        if (tod is WPTOD)
                                                        {
                                                            // The WP log header uses the first TOD of the batch
                                                            // for address and transfer number, not the current
                                                            // TOD. Each time slice is then appended as day,
                                                            // start and end separated by spaces and ending with
                                                            // " |".
                                                            string message = string.Format(CultureInfo.InvariantCulture, SENDWPMESSAGE,
                                               receivedCopy[0].StationAddress, receivedCopy[0].TransferNumber);

                                                            foreach (WPDayTOD dayWp in (tod as WPTOD).WPDayList)
                                                            {
                                                                foreach (WPTimeSliceTOD time in dayWp.WPDayTimeSlice)
                                                                {
                                                                    message += string.Format("{0} {1} {2} |", time.DayOfWeek, time.StartTime, time.EndTime);
                                                                }
                                                            }

                                                            LogHandler.Write(
                                                             (int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                                                                message, LogHandler.DEBUGFILE, SeverityLevel.Error);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // TODs that are neither information nor exploitation
                                                        // parameters are logged with a fixed marker.
                                                        // Exploitation parameter TODs that are not WPTOD are
                                                        // added without a log line.
                                                        LogHandler.Write(
                                                                    (int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                                                                    "Other TOD sending?", LogHandler.DEBUGFILE, SeverityLevel.Error);
                                                    }
                                                }

                                            }
                                        }

                                        // Fetch the message from container
                                        var lacbusMsgCnt = m_CommProtocol.GetLacbusPcMsg;
                                        // Each container is encoded in place; an encoding failure
                                        // is only logged, and that container still goes on to the
                                        // send loop.
                                        foreach (var container in lacbusMsgCnt)
                                        {
                                            EncodeMessage(container, out errCode);
                                        }

                                        //Envoi des messages
                                        foreach (var lacbusmsg in lacbusMsgCnt)
                                        {
                                            // Each container is wrapped in a LacbusRtuMsg, and
                                            // only containers with a UI message can be routed; the
                                            // rest are not sent.
                                            LacbusRtuMsg msg = new LacbusRtuMsg(lacbusmsg);
                                            PlConnectedObject pl = null;
                                            if (lacbusmsg.UiMsg != null)
                                            {
                                                string address = lacbusmsg.UiMsg.PLAddress;
                                                InitComIp monReg = null;

                                                // The registered PL is looked up under
                                                // m_RegisteredPLLock, by serial number when
                                                // AuthBySerialNumber is set and by PL address
                                                // otherwise; the first match wins.
                                                lock (m_RegisteredPLLock)
                                                {
                                                    if (AuthBySerialNumber)
                                                    {
                                                        monReg = m_RegisteredPL.FirstOrDefault(x => x.SerialNumber == lacbusmsg.UiMsg.SerialNumber);
                                                    }
                                                    else
                                                    {
                                                        monReg = m_RegisteredPL.FirstOrDefault(x => x.Address == address);
                                                    }
                                                }

                                                // A message with no registered target is dropped
                                                // with no log.
                                                if (monReg != null)
                                                {
                                                    // API equipment is reached through the current PL
                                                    // connection found by address; if that PL is not
                                                    // connected, the message is not sent and nothing is
                                                    // logged.
                                                    if (monReg.Type == EquipmentType.API)
                                                    {
                                                        pl = FindPlConnectedBySiteNumber(address, string.Empty);
                                                        if (pl != null)
                                                        {
                                                            msg.PlConnectedObject = pl;
                                                            msg.TypeReponse = LacbusRtuMsg.ResponseType.Normal;
                                                            SendMessage(msg, out errCode);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Any other equipment type gets a connection object
                                                        // built from the registration's first IP address and
                                                        // address, and is sent straight over the socket by
                                                        // SendMessageTele.
                                                        PlConnectedObject equipmentTele = new PlConnectedObject(monReg.IpAdress1)
                                                        {
                                                            PlAddress = monReg.Address
                                                        };
                                                        if (equipmentTele != null)
                                                        {
                                                            msg.PlConnectedObject = equipmentTele;
                                                            msg.TypeReponse = LacbusRtuMsg.ResponseType.Normal;
                                                            //Envoi en direct via le socket
                                                            SendMessageTele(msg, monReg, out errCode);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // When the container cannot be initialized, the whole
                                        // batch is logged and dropped.
                                        string errorMsg = string.Format(CultureInfo.InvariantCulture,
                                            COMIPMANAGERINITIALIZATIONERRORMESSAGE, errCode);
                                        LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR,
                                                        IDCOOPERATEDATATRANSFER, errorMsg, LogHandler.DEBUGFILE,
                                                        SeverityLevel.Error);
                                        errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.COMIP_MANAGER_INITIALIZATION_FAILURE;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A batch that throws is logged, and sending goes on with the next
                            // queued list unless HandleException asks for a rethrow.
                            LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR,
                                    IDCOOPERATEDATATRANSFER, $"Exception in the sending worker thread: {ex.Message}",
                                    LogHandler.DEBUGFILE, SeverityLevel.Error);
                            if (ExceptionHandler.HandleException(ex))
                            {
                                // A rethrow leaves SendingThread, so no more batches are sent.
                                throw;
                            }
                        }
                    }
                }

                // Blocks until m_WaitSending is signaled; the loop then checks State and the
                // connection again.
                m_WaitSending.WaitOne();
            }
        }

        /// <summary>
        /// Message encoding error
        /// </summary>
        /// <param name="lacbusMsg">Message</param>
        /// <param name="errCode">Error code</param>
        /// <returns>Encoded message</returns>
        private LacbusPcMsg EncodeMessage(LacbusPcMsg lacbusMsg, out int errCode)
        {
            // On encoding failure the UI stream is turned into a hex dump for the log; for
            // example, bytes 0x01 and 0xAB appear as "01-AB". The explicit cast means UiMsg must
            // be a DataMsg, or an InvalidCastException is thrown.
            if (!m_CommProtocol.EncodeComIpMsg(lacbusMsg, out errCode))
            {
                var ui = lacbusMsg.UiMsg;
                string byteMsg = "";
                string protocol = "";
                if (ui != null)
                {
                    protocol = lacbusMsg.UiMsg.ProtocoleType.ToString();
                    if (((DataMsg)ui).Stream != null)
                    {
                        byteMsg = BitConverter.ToString(((DataMsg)lacbusMsg.UiMsg).Stream);
                    }
                }
                string errorMsg = string.Format(CultureInfo.InvariantCulture, ENCODINGERRORMESSAGE,
                    byteMsg, protocol, errCode);
                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                          errorMsg, LogHandler.DEBUGFILE, SeverityLevel.Error);
                // On failure the protocol's own error code is logged first, and then errCode is
                // replaced by ENCODING_MESSAGE_FAILURE for the caller.
                errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.ENCODING_MESSAGE_FAILURE;
            }
            // The same instance is returned in every case, so callers can ignore the return value
            // and use their own reference.
            return lacbusMsg;
        }

        /// <summary>
        /// Initializes the communication layer
        /// </summary>
        /// <param name="errCode">Error code</param>
        /// <returns>true on success</returns>
        private bool InitializeCommProtocol(out int errCode)
        {
            // A new CommProtocol is assigned to the field before Initialize runs, so after a
            // failed call the field still holds the new, uninitialized instance.
            m_CommProtocol = new CommProtocol();
            if (!m_CommProtocol.Initialize(out errCode))
            {
                string errormsg = string.Format(CultureInfo.InvariantCulture, COMMPROTOCOLINITIALIZATIONERRORMESSAGE, errCode);
                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                          errormsg, LogHandler.DEBUGFILE, SeverityLevel.Error);

                // The caller gets the service-level code, and the protocol's own code is kept only
                // in the log.
                errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.COMMPROTOCOL_INITIALIZATION_FAILURE;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Initializes the communication module
        /// </summary>
        /// <param name="errCode">Error code</param>
        /// <returns>true on success</returns>
        private bool InitializeConnection(out int errCode)
        {
            // errCode starts at zero so that a successful call returns NO_ERROR-valued output.
            errCode = 0;

            // The start message is written only before the first attempt, and later retries skip
            // it.
            if (m_InitializationNumber == 0)
            {
                string startInitialize = STARTINITIALIZECONNECTIONMESSAGE;
                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                          startInitialize, LogHandler.DEBUGFILE, SeverityLevel.Error);
            }

            // The counter goes up on every attempt, including failed ones. After two failures, a
            // successful third call logs attempt number 3.
            m_InitializationNumber++;

            // The manager is set up with the send mode, plain and secured host ports, the direct
            // telegestion connection limit and the certificate settings; a false result leaves the
            // connection not initialized.
            if (!m_ComIpManager.Initialize(m_AsyncSending, m_HostPort, m_HostPortSecured, MaxIpDirectTelegestionCnx, CertificatPath, CertificatPassword))
            {
                string errorMsg = string.Format(CultureInfo.InvariantCulture, COMIPMANAGERINITIALIZATIONERRORMESSAGE, errCode);
                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                          errorMsg, LogHandler.DEBUGFILE, SeverityLevel.Error);

                errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.COMIP_MANAGER_INITIALIZATION_FAILURE;
                return false;
            }

            // Information
            string message = string.Format(CultureInfo.InvariantCulture, INITIALIZECONNECTIONMESSAGE,
                                    m_InitializationNumber);
            LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                         message, LogHandler.DEBUGFILE, SeverityLevel.Error);

            return true;
        }

        /// <summary>
        /// Converti un TransmissionTypeLacbusMsg en TransmissionTypeTOD
        /// </summary>
        /// <param name="informationMsgType">Type du message Lacbus</param>
        /// <returns>Type du TOD</returns>
        private TransmissionTypeTOD MappInformationTypetoTOD(TransmissionTypeMsg informationMsgType)
        {
            // RecalageHorloge is the starting value, so any message type not listed in the switch
            // maps to RecalageHorloge rather than Unknown.
            TransmissionTypeTOD type = TransmissionTypeTOD.RecalageHorloge;

            // Each listed case maps to the TOD value with the same name, one to one.
            switch (informationMsgType)
            {
                case TransmissionTypeMsg.RecalageHorloge:
                    type = TransmissionTypeTOD.RecalageHorloge;
                    break;

                case TransmissionTypeMsg.DemandeImageBrute:
                    type = TransmissionTypeTOD.DemandeImageBrute;
                    break;

                case TransmissionTypeMsg.DemandeImageDetaillee:
                    type = TransmissionTypeTOD.DemandeImageDetaillee;
                    break;

                case TransmissionTypeMsg.DemandeImageTabulee:
                    type = TransmissionTypeTOD.DemandeImageTabulee;
                    break;

                case TransmissionTypeMsg.DemandeConfiguration:
                    type = TransmissionTypeTOD.DemandeConfiguration;
                    break;

                case TransmissionTypeMsg.DemandeReinitHistogrammes:
                    type = TransmissionTypeTOD.DemandeReinitHistogrammes;
                    break;

                case TransmissionTypeMsg.DemandeReinitMesureTension:
                    type = TransmissionTypeTOD.DemandeReinitMesureTension;
                    break;

                case TransmissionTypeMsg.DemandeReinit:
                    type = TransmissionTypeTOD.DemandeReinit;
                    break;

                case TransmissionTypeMsg.ChangementConfiguration:
                    type = TransmissionTypeTOD.ChangementConfiguration;
                    break;

                case TransmissionTypeMsg.Consigne:
                    type = TransmissionTypeTOD.Consigne;
                    break;

                case TransmissionTypeMsg.Telecommande:
                    type = TransmissionTypeTOD.Telecommande;
                    break;

                case TransmissionTypeMsg.MiseAJourParametre:
                    type = TransmissionTypeTOD.MiseAJourParametre;
                    break;

                case TransmissionTypeMsg.ModificationParamExploit:
                    type = TransmissionTypeTOD.ModificationParamExploit;
                    break;

                case TransmissionTypeMsg.DemandeImageRapide:
                    type = TransmissionTypeTOD.DemandeImageRapide;
                    break;

                case TransmissionTypeMsg.MiseAJourParamètreRapide:
                    type = TransmissionTypeTOD.MiseAJourParamètreRapide;
                    break;

                case TransmissionTypeMsg.DemandeHorodatage:
                    type = TransmissionTypeTOD.DemandeHorodatage;
                    break;

                case TransmissionTypeMsg.ModeConcentrateur:
                    type = TransmissionTypeTOD.ModeConcentrateur;
                    break;

                case TransmissionTypeMsg.Unknown:
                    type = TransmissionTypeTOD.Unknown;
                    break;
            }

            return type;
        }

        /// <summary>
        /// Méchanisme de déconnexion d'un PL
        /// </summary>
        /// <param name="sender">Le sendeur d'évènement</param>
        /// <param name="pl">Le PL déconnecté</param>
        private void ComIpManagerOnPlDisconnectionEvent(object sender, GenericEventArgs<PlConnectedObject> pl)
        {
            // The connected-PL lookup and removal run under m_PlConnectedDicLock, so they cannot
            // interleave with the connection handler.
            lock (m_PlConnectedDicLock)
            {
                PlConnectedObject actualReceivingSiteMuDescriptor = FindPlConnectedByEndPoint(pl.Data.EndPoint);
                // A disconnection from an endpoint that is not in the list is ignored.
                if (actualReceivingSiteMuDescriptor != null)
                {
                    var log = new EventLogComplements();
                    log.StationNumber = actualReceivingSiteMuDescriptor.PlAddress.ToString();
                    _mPlConnectedList.Remove(actualReceivingSiteMuDescriptor);
                }
            }
        }

        /// <summary>
        /// Méchanisme de connexion d'un PL
        /// </summary>
        /// <param name="sender">Le sendeur de l'évènement</param>
        /// <param name="pl">Le PL connecté</param>
        private void ComIpManagerOnPlConnectionEvent(object sender, GenericEventArgs<PlConnectedObject> pl)
        {
            // The same lock as the disconnection handler guards the check-then-add, so two events
            // for one endpoint cannot both add it.
            lock (m_PlConnectedDicLock)
            {
                PlConnectedObject actualReceivingSiteMuDescriptor = FindPlConnectedByEndPoint(pl.Data.EndPoint);
                var log = new EventLogComplements();
                log.StationNumber = "0";

                // La station n'est pas dans la liste des stations connectées
                if (actualReceivingSiteMuDescriptor == null)
                {
                    // Ajout à la liste des API connectés
                    PlConnectedList.Add(pl.Data);
                }
            }
        }

        /// <summary>
        /// Implements the message interface 'SendMessage'
        /// </summary>
        /// <param name="lacbusMsg">LacbusPcMsg generated by the encoding process of the Lacbus protocol stack </param>
        /// <param name="errCode">Error code</param>
        /// <returns>true on success</returns>
        private bool SendMessage(LacbusRtuMsg lacbusMsg, out int errCode)
        {
            // On failure the log includes the stream as a hex dump when there is one, and
            // otherwise a plain message with the code. errCode is then set to
            // SEND_MESSAGE_FAILURE.
            if (!m_ComIpManager.SendMsg(lacbusMsg, out errCode))
            {
                string errorMsg;
                if (lacbusMsg.Stream != null)
                {
                    errorMsg = string.Format(CultureInfo.InvariantCulture, SENDMSGERRORMESSAGE, errCode,
                    BitConverter.ToString(lacbusMsg.Stream));
                }
                else
                {
                    errorMsg = String.Format("Sending failure message (Error {0})", errCode);
                }

                LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                         errorMsg, LogHandler.DEBUGFILE, SeverityLevel.Error);
                errCode = (int)ComIpDataTransferErrorHandler.ErrorCode.SEND_MESSAGE_FAILURE;
            }
            else
            {
                // On success the logged stream has its dashes replaced by spaces; for example,
                // "01-AB" is logged as "01 AB".
                string logMsg = string.Empty;
                string logMsgWithoutDash = string.Empty;
                if (lacbusMsg.Stream != null)
                {
                    logMsg = string.Format(CultureInfo.InvariantCulture, SENDMSGSUCCESS,
                    BitConverter.ToString(lacbusMsg.Stream));
                }

                if (logMsg != null)
                {
                    logMsgWithoutDash = logMsg.Replace('-', ' ');
                }
                if (logMsgWithoutDash != null)
                {
                    LogHandler.Write((int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR, IDCOOPERATEDATATRANSFER,
                         logMsgWithoutDash, LogHandler.DEBUGFILE, SeverityLevel.Error);
                }

            }

            // On success the result depends on the code SendMsg wrote, and on failure it is always
            // false, because SEND_MESSAGE_FAILURE is not NO_ERROR.
            return errCode == (int)ComIpDataTransferErrorHandler.ErrorCode.NO_ERROR;
        }

        /// <summary>
        /// Implements the message interface 'SendMessage'
        /// </summary>
        /// <param name="lacbusMsg">LacbusPcMsg not encoded</param>
        /// <param name="errCode">Error code</param>
        /// <returns>true on success</returns>
        private bool SendEncodedMessage(LacbusRtuMsg lacbusMsg, out int errCode)
        {
            // The message is encoded in place before sending. SendMessage then writes over
            // errCode, so the result and code reflect only the send, and an encoding failure shows
            // up only in the log.
            EncodeMessage(lacbusMsg, out errCode);
            return SendMessage(lacbusMsg, out errCode);
        }
    }
}
