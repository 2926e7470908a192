/*
 * Handles one Modbus-framed Lacbus request that a data logger sends over TCP/IP, picks the reply
 * and sends it back through SendMessage. The request is logged and its length checked, then it is
 * dispatched on its function code. Write-multiple-registers frames identify the equipment by
 * serial number or by address and carry a service letter. Read-registers frames identify it by the
 * connection's endpoint and are answered with a control table, the time or configuration data,
 * chosen by the start address. All of this runs while m_PlConnectedDicLock is held, and
 * registered-equipment lookups also take m_RegisteredPLLock inside it; a 'G' service queues a
 * delayed PLIRequest only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.DataConversion;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Modbus;
using Galdabex.Lansario.Framework.Modbus.Message;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Timer = System.Timers.Timer;
using TimerCallback = System.Threading.TimerCallback;

namespace Galdabex.Lansario.Application.Cooperate.ComIpDataTransfer.Business
{
    public partial class ComIpDataTransferService : IDataTransferService, IIpDefaultListener, IIpDirectDataTransferService
    {
        #region Tcp IP
        /// <summary>
        /// Processes one received request on the calling thread; each branch that answers does so
        /// through SendMessage, whose status normally becomes errCode. Some branches then overwrite
        /// that status: 25 when the equipment is unknown or unregistered, 32 when time-stamped
        /// values are refused. An exception inside the try is logged and swallowed, so errCode
        /// stays 0 if the final assignment had not yet run.
        /// </summary>
        private void TrtComIp(LacbusRtuMsg lacbusRtuMsg, out int errCode)
        {
            // errCode is assigned before anything else so the out parameter has a value even when
            // the catch block is reached.
            errCode = 0;
            string msg;
            // retErrCode is the working status: each DecodeMessage, builder or SendMessage call
            // overwrites it, and its last value is copied into errCode at the end of the locked
            // block.
            int retErrCode = 0;
            /*recu par une auto*/
            LacbusPcMsg lacbusPcMsg = lacbusRtuMsg;
            /*emis*/
            LacbusRtuMsg lacbusRtuMsgTx = new LacbusRtuMsg(lacbusRtuMsg);
            // Both reply messages start from the request. lacbusRtuMsgTx carries the plain UIOK
            // acknowledgements of the write path, and lacbusRtuMsgTx_2 gets a freshly built Stream
            // in the read path, so the two paths never share a reply object.
            LacbusRtuMsg lacbusRtuMsgTx_2 = new LacbusRtuMsg(lacbusRtuMsg);
            // The error message starts on the connection the request came from. A branch that has
            // found the logger may attach it instead.
            LacbusRtuMsg lacbusRtuMsgError = new LacbusRtuMsg { PlConnectedObject = lacbusRtuMsg.PlConnectedObject };

            char codeService;

            // One EventLogComplements is shared by most log calls of this request; the read path
            // fills its StationNumber, so log lines written after that point carry the station.
            EventLogComplements eventLogComplements = new EventLogComplements();
            // Set only by the 'G' service; it is checked after the lock is released, so the
            // delayed interrogation is scheduled outside the critical section.
            bool interrogation = false;


            // A secured connection prints m_HostPortSecured, any other prints m_HostPort.
            string hostPort = lacbusRtuMsg.PlConnectedObject.SecuredConnection ? m_HostPortSecured.ToString() : m_HostPort.ToString();
            // With port 1234 and an endpoint string E, friendlyEndPoint reads "<1234_from_E> "
            // including the trailing space, and it prefixes most log lines of this request.
            string friendlyEndPoint = string.Format("<{0}_from_{1}> ", hostPort, lacbusRtuMsg.PlConnectedObject.EndPoint);

            // The raw stream is logged in hex before any check, so frames later rejected as
            // inconsistent or undecodable still appear in the equipment log.
            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[MODBUS]\tRX: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(lacbusPcMsg.Stream)), "Equipement", SeverityLevel.Information);
            try
            {
                // Every read or change of connected-equipment state, including the reply sends,
                // happens under m_PlConnectedDicLock, so the processing of two requests through
                // this method never overlaps.
                lock (m_PlConnectedDicLock)
                {
                    // foundPl stays null unless one of the lookups matches; when it is set, its
                    // PlAddress is overwritten with the connection's address at the end of the
                    // lock.
                    PlConnectedObject foundPl = null;

                    IModbusMessage modbusMessage = (IModbusMessage)lacbusRtuMsg.ModbusRtuMsg;
                    // reponseAlarm and modbusMessage both come from the request's ModbusRtuMsg;
                    // reponseAlarm is the one attached to every error reply and cast to the
                    // concrete request type once the function code is known.
                    IModbusMessage reponseAlarm = lacbusRtuMsg.ModbusRtuMsg as IModbusMessage;
                    modbusMessage = (IModbusMessage)lacbusRtuMsg.ModbusRtuMsg;

                    ushort startingAddress;
                    // This function code selects the branch: write multiple registers, or read
                    // holding or input registers; any other code gets an ERR_0 reply.
                    ushort functionCode = reponseAlarm.FunctionCode;

                    // The length is checked with the function code before any decoding, so no
                    // branch decodes a frame whose length does not match; a failed check goes
                    // straight to the ERR_3 reply and the possible connection close.
                    if (IsLengthConsistent(lacbusPcMsg, functionCode))
                    {
                        if (functionCode == ModbusConstants.FN_WMULTIPLE_REGISTERS)
                        {
                            //décode la requête
                            if (DecodeMessage(out retErrCode, lacbusPcMsg, true, false, friendlyEndPoint) == ErrorCode.OK)
                            {
                                // Both identifiers come from the decoded UI message, not from the
                                // connection, so in every write request the equipment itself
                                // states who it is.
                                ulong serialNumber = lacbusPcMsg.UiMsg.SerialNumber;
                                string plAddress = lacbusPcMsg.UiMsg.PLAddress;

                                // AuthBySerialNumber picks the identity key, and every later
                                // lookup in m_RegisteredPL and m_AvailableConfigurations makes the
                                // same choice, so an equipment is matched either by serial number
                                // or by address throughout.
                                if (AuthBySerialNumber)
                                {
                                    //récupère l'addresse de la pl d'après le port communiqué
                                    foundPl = FindPlConnectedBySerialNumber(serialNumber, lacbusRtuMsg.PlConnectedObject.EndPoint);
                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{1}\tAuthentication by serial number requested: {0}", serialNumber, lacbusPcMsg.UiMsg.StationSiteNumber), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                    if (foundPl != null)
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tSerial number identification OK (detection '{1}') ", friendlyEndPoint, serialNumber), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                    }
                                    else
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tSerial number identification KO (detection '{1}') ", friendlyEndPoint, serialNumber), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                    }
                                }
                                else
                                {
                                    //récupère l'addresse de la pl d'après le port communiqué
                                    foundPl = FindPlConnectedBySiteNumber(plAddress, lacbusRtuMsg.PlConnectedObject.EndPoint);
                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tAuthentication by address requested: {0}", plAddress), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                    if (foundPl != null)
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tAddress identification OK (detection '{1}') ", friendlyEndPoint, plAddress), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                    }
                                    else
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tAddress identification KO (detection '{1}') ", friendlyEndPoint, plAddress), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                    }
                                }

                                // The connection object records what the frame announced even when
                                // no equipment matches; on a match, the next lines replace these
                                // values with the stored ones.
                                lacbusRtuMsg.PlConnectedObject.PlAddress = plAddress;
                                lacbusRtuMsg.PlConnectedObject.SerialNumber = (ulong)lacbusPcMsg.UiMsg.SerialNumber;

                                // Everything below needs a known equipment; an unknown one falls
                                // to the final else, which logs an unknown-origin call and sends
                                // ERR_1.
                                if (foundPl != null)
                                {
                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tEquipment n°{0} with serial number {1} and IP address {2} was found", foundPl.PlAddress, foundPl.SerialNumber, foundPl.EndPoint), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                    // Name is copied as well, because the 'G' service later sends
                                    // its delayed PLIRequest by the connection's Name.
                                    lacbusRtuMsg.PlConnectedObject.PlAddress = foundPl.PlAddress;
                                    lacbusRtuMsg.PlConnectedObject.SerialNumber = foundPl.SerialNumber;
                                    lacbusRtuMsg.PlConnectedObject.Name = foundPl.Name;

                                    InitComIp initComIp;

                                    // m_RegisteredPL is read only under m_RegisteredPLLock.
                                    // initComIp stays null when the equipment is connected but not
                                    // registered; a 'V' frame from it is then logged and gets
                                    // errCode 25 with no reply.
                                    lock (m_RegisteredPLLock)
                                    {
                                        if (AuthBySerialNumber)
                                        {
                                            initComIp = (from x in m_RegisteredPL
                                                         where x.SerialNumber == lacbusPcMsg.UiMsg.SerialNumber
                                                         select x).FirstOrDefault();
                                        }
                                        else
                                        {
                                            initComIp = (from x in m_RegisteredPL
                                                         where x.Address == plAddress
                                                         select x).FirstOrDefault();
                                        }
                                    }

                                    bool acquitementHistoriqueManaged = false;
                                    // Both Version and Revision must be non-zero for the equipment
                                    // to count as handling refusals; version 2 with revision 0
                                    // counts as not handling them.
                                    if (lacbusPcMsg.UiMsg.Version != 0 && lacbusPcMsg.UiMsg.Revision != 0)
                                    {
                                        acquitementHistoriqueManaged = true;
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tEquipment n°{0} handles the refusal of time-stamped values: version = {1}, revision = {2}", foundPl.PlAddress, lacbusPcMsg.UiMsg.Version, lacbusPcMsg.UiMsg.Revision), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                    }
                                    else
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tEquipment n°{0} does not handle the refusal of time-stamped values", foundPl.PlAddress), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                    }

                                    // The cast holds because the function code is write multiple
                                    // registers. Only start address 3000 carries service frames,
                                    // and any other address gets ERR_1.
                                    startingAddress = ((WriteMultipleRegistersRequest)reponseAlarm).StartAddress;
                                    if (startingAddress == 3000)
                                    {
                                        // For service frames the connection takes back the address
                                        // the frame announced rather than the stored one. Since
                                        // foundPl.PlAddress is refreshed from the connection at
                                        // the end, the stored entry also ends up with the
                                        // announced address.
                                        lacbusRtuMsg.PlConnectedObject.PlAddress = plAddress;/*addresse pl actualisé*/
                                        // Check Service: 
                                        codeService = BitConverter.ToChar(new byte[] { modbusMessage.ProtocolDataUnit[10], 0 }, 0);

                                        // The copy keeps every byte after the first two: a 20-byte
                                        // frame gives an 18-byte array holding bytes 2 to 19. It
                                        // is used only in the hex log lines below.
                                        byte[] messageWithoutAddressCRC = new byte[modbusMessage.MessageFrame.Length - 2];
                                        Array.Copy(modbusMessage.MessageFrame, 2, messageWithoutAddressCRC, 0, messageWithoutAddressCRC.Length);
                                        // 'V' frames are acknowledged unless refusal applies, and
                                        // ReceivedFrameFromDataLoggerEvent is raised for any
                                        // registered equipment, whether the reply was an
                                        // acknowledgement or an error.
                                        if (codeService == 'V')
                                        {
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tSuccess of incoming call.", foundPl.Name), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving UI V: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);

                                            if (initComIp != null)
                                            {
                                                if (acquitementHistoriqueManaged)
                                                {
                                                    bool refusalOfTimeStampedData = false;
                                                    // refusalOfTimeStampedData becomes true as soon as
                                                    // any bloc is a BlocInfosHistoryMsg; a frame
                                                    // carrying only other blocs keeps it false.
                                                    foreach (var bc in lacbusPcMsg.UiMsg.Blocs)
                                                    {
                                                        if (bc is BlocInfosHistoryMsg)
                                                        {
                                                            refusalOfTimeStampedData = true;
                                                        }
                                                    }

                                                    // Refusal needs both the service-wide
                                                    // HistoricRefusal setting and history blocs in the
                                                    // frame; with HistoricRefusal off, history blocs are
                                                    // acknowledged like any other data.
                                                    if (!HistoricRefusal)
                                                    {
                                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDL n°{0} manages the refusal of time-stamped values, no refusal of time-stamped values, sending the acknowledgement", foundPl.PlAddress), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                                        lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                                        SendMessage(lacbusRtuMsgTx, out retErrCode);
                                                    }
                                                    else if (refusalOfTimeStampedData)
                                                    {
                                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDL n°{0} manages the refusal of time-stamped values, refusal of time-stamped values, sending the error", foundPl.PlAddress), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                                        // The refusal reuses ERR_3, the same error type as
                                                        // the inconsistent-length reply, and goes to the
                                                        // requesting connection because this branch leaves
                                                        // the error message's PlConnectedObject unchanged.
                                                        lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                                        lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_3_OVERLAP_BUFFER2SMALL;
                                                        lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                                        SendMessage(lacbusRtuMsgError, out retErrCode);
                                                        // 32 replaces whatever SendMessage returned, so the
                                                        // caller sees the refusal even when the error reply
                                                        // was delivered.
                                                        retErrCode = 32;
                                                    }
                                                    else
                                                    {
                                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDL n°{0} manages the refusal of time-stamped values, no refusal of time-stamped values (only current values), sending the acknowledgement", foundPl.PlAddress), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                                        lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                                        SendMessage(lacbusRtuMsgTx, out retErrCode);
                                                    }
                                                }
                                                else
                                                {
                                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDL n°{0} does not manage the refusal of time-stamped values, sending the acknowledgement", foundPl.PlAddress), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                                    lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                                    SendMessage(lacbusRtuMsgTx, out retErrCode);
                                                }
                                                // The event is raised after the reply, with the
                                                // found connection object as its argument; its
                                                // handlers run on this thread while
                                                // m_PlConnectedDicLock is held.
                                                if (ReceivedFrameFromDataLoggerEvent != null)
                                                {
                                                    GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs> e = new GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs>(new ReceivedFrameFromDataLoggerEventArgs(foundPl));
                                                    ReceivedFrameFromDataLoggerEvent.Invoke(this, e);
                                                }
                                            }
                                            else
                                            {
                                                // On 'V', an unregistered equipment gets no reply;
                                                // errCode 25 and this log line are its only traces.
                                                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDL n°{0} was not found in the list of registered equipments", foundPl.PlAddress), "Equipement", SeverityLevel.Information, eventLogComplements);
                                                retErrCode = 25;
                                            }
                                        }
                                        else if (codeService == 'P')
                                        {
                                            // 'P' frames are acknowledged first. The registered
                                            // entry's ConfigurationRead is then cleared, so the
                                            // next control-table request passes false for it into
                                            // CreateComIpControlTable.
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tSuccess of incoming call.", foundPl.Name), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving UI P: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                            SendMessage(lacbusRtuMsgTx, out retErrCode);

                                            // The lookup repeats the AuthBySerialNumber choice but
                                            // uses the found equipment's identifiers rather than
                                            // the frame's.
                                            lock (m_RegisteredPLLock)
                                            {
                                                if (AuthBySerialNumber)
                                                {
                                                    var pl = (from x in m_RegisteredPL
                                                              where x.SerialNumber == foundPl.SerialNumber
                                                              select x).FirstOrDefault();
                                                    pl.ConfigurationRead = false;
                                                }
                                                else
                                                {
                                                    var pl = (from x in m_RegisteredPL
                                                              where x.Address == foundPl.PlAddress
                                                              select x).FirstOrDefault();
                                                    pl.ConfigurationRead = false;
                                                }

                                                // The configuration event fires only when the
                                                // acknowledgement's SendMessage returned
                                                // ErrorCode.OK, and its handlers run while both
                                                // m_PlConnectedDicLock and m_RegisteredPLLock are
                                                // held.
                                                if (ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent != null && retErrCode == ErrorCode.OK)
                                                {
                                                    GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs> e = new GenericEventArgs<ReceivedFrameFromDataLoggerEventArgs>(new ReceivedFrameFromDataLoggerEventArgs(foundPl));
                                                    ReceivedConfigurationRequestAndSendFrameFromDataLoggerEvent.Invoke(this, e);
                                                }
                                            }
                                        }
                                        else if (codeService == 'G')
                                        {
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tSuccess of incoming call.", foundPl.Name), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving UI G: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            // 'G' frames are acknowledged at once; the
                                            // interrogation itself is deferred to the thread pool
                                            // until after the lock is released.
                                            lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                            SendMessage(lacbusRtuMsgTx, out retErrCode);

                                            interrogation = true;
                                        }
                                        else if (codeService == 'T')
                                        {
                                            // 'T' frames are always acknowledged; only Service 4
                                            // goes on to clean up the pending configuration.
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving UI T: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                            SendMessage(lacbusRtuMsgTx, out retErrCode);

                                            // With Service 4 the first matching entry is dropped
                                            // from m_AvailableConfigurations, so later control
                                            // tables for this equipment no longer report a pending
                                            // configuration.
                                            if (lacbusPcMsg.UiMsg.Service == 4)
                                            {
                                                Equipment equipment = null;
                                                if (AuthBySerialNumber)
                                                {
                                                    equipment = (from x in m_AvailableConfigurations
                                                                 where x.SerialNumber == foundPl.SerialNumber.ToString()
                                                                 select x).FirstOrDefault();
                                                }
                                                else
                                                {
                                                    equipment = (from x in m_AvailableConfigurations
                                                                 where x.Address == foundPl.PlAddress
                                                                 select x).FirstOrDefault();
                                                }

                                                if (equipment != null)
                                                {
                                                    // A failed delete is logged and swallowed, and the
                                                    // entry is removed anyway, so a file that could not
                                                    // be deleted does not keep the configuration
                                                    // pending.
                                                    if (File.Exists(equipment.ConfigurationFilePath))
                                                    {
                                                        try
                                                        {
                                                            File.Delete(equipment.ConfigurationFilePath);
                                                        }
                                                        catch
                                                        {
                                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tAn error occured while deleting the configuration file : {1}", friendlyEndPoint, equipment.ConfigurationFilePath), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                                        }
                                                    }
                                                    m_AvailableConfigurations.Remove(equipment);
                                                }
                                                else
                                                {
                                                    // With no matching configuration this only logs an
                                                    // unknown-origin line; the acknowledgement has
                                                    // already been sent.
                                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("[Address: {0} / Serial number: {1}]\tUnknown origin call", lacbusPcMsg.UiMsg.PLAddress, lacbusPcMsg.UiMsg.SerialNumber), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                                }

                                                // Report 0 is logged as success; any other value is
                                                // logged as two hex digits, so 10 appears as "0A".
                                                if (lacbusPcMsg.UiMsg.Report == 0)
                                                {
                                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tConfiguration : success / CR OK", friendlyEndPoint), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                                }
                                                else
                                                {
                                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tConfiguration : fail / CR KO (CR = {1})", friendlyEndPoint, lacbusPcMsg.UiMsg.Report.ToString("X2")), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Unrecognized service letters are still acknowledged
                                            // with UIOK rather than answered with an error.
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tSuccess of incoming call.", foundPl.Name), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving unknown UI: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            lacbusRtuMsgTx.TypeReponse = LacbusRtuMsg.ResponseType.UIOK;
                                            SendMessage(lacbusRtuMsgTx, out retErrCode);
                                        }
                                    }
                                    else
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tSuccess of incoming call.", foundPl.Name), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                        msg = string.Format(CultureInfo.InvariantCulture, "{3}\t[LACBUS]\tNot supported address {0} with function code {1}: {2}", startingAddress, functionCode, m_ComIpManager.ConvertToHex(modbusMessage.MessageFrame), friendlyEndPoint);
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Normal);
                                        // A write to any start address other than 3000 gets ERR_1,
                                        // and errCode is SendMessage's result.
                                        lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                        lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_1_ADDR_RELATED;
                                        lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                        SendMessage(lacbusRtuMsgError, out retErrCode);
                                    }
                                }
                                else
                                {
                                    // The equipment could not be identified: ERR_1 is sent and 25
                                    // replaces SendMessage's result.
                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("[Address: {0} / Serial number: {1}]\tUnknown origin call", lacbusPcMsg.UiMsg.PLAddress, lacbusPcMsg.UiMsg.SerialNumber), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                    lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                    lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_1_ADDR_RELATED;
                                    lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                    SendMessage(lacbusRtuMsgError, out retErrCode);
                                    retErrCode = 25;
                                }
                            }
                            else
                            {
                                // Undecodable write frame: ERR_2 is sent and errCode keeps
                                // SendMessage's result.
                                msg = string.Format(CultureInfo.InvariantCulture, "Error decoding the frame: {0}", m_ComIpManager.ConvertToHex(modbusMessage.MessageFrame));
                                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Information);
                                lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_2_DATA_OUT;
                                lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                SendMessage(lacbusRtuMsgError, out retErrCode);
                            }
                        }
                        else if (functionCode == ModbusConstants.FN_RHOLDING_REGISTERS || functionCode == ModbusConstants.FN_RINPUT_REGISTERS)
                        {
                            //décode la requête
                            if (DecodeMessage(out retErrCode, lacbusPcMsg, false, false, friendlyEndPoint) == ErrorCode.OK)
                            {
                                // The read path decodes no identity from the frame. A read request
                                // is answered only when FindPlConnectedByEndPoint returns an
                                // equipment; otherwise it gets ERR_1 and errCode 25.
                                foundPl = FindPlConnectedByEndPoint(lacbusRtuMsg.PlConnectedObject.EndPoint);
                                if (foundPl != null)
                                {
                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tDL n°{0} with serial number {1} and IP address {2} was found", foundPl.PlAddress, foundPl.SerialNumber, foundPl.EndPoint), "DebugFile", SeverityLevel.Information, eventLogComplements);
                                    lacbusRtuMsg.PlConnectedObject.PlAddress = foundPl.PlAddress;
                                    lacbusRtuMsg.PlConnectedObject.SerialNumber = foundPl.SerialNumber;

                                    // From here on, error replies go to the found equipment's
                                    // connection object instead of the request's.
                                    lacbusRtuMsgError.PlConnectedObject = foundPl;

                                    InitComIp initComIp;

                                    lock (m_RegisteredPLLock)
                                    {
                                        if (AuthBySerialNumber)
                                        {
                                            initComIp = (from x in m_RegisteredPL
                                                         where x.SerialNumber == foundPl.SerialNumber
                                                         select x).FirstOrDefault();
                                        }
                                        else
                                        {
                                            initComIp = (from x in m_RegisteredPL
                                                         where x.Address == foundPl.PlAddress
                                                         select x).FirstOrDefault();
                                        }
                                    }

                                    // By default date setting and alarm acknowledgement are on and
                                    // configuration read is off. A registered entry supplies its
                                    // own PLISettingDate and PLIAlarmAcknowledgement; an
                                    // unregistered one falls back to the service-wide SetDateTime
                                    // and AckAlarm.
                                    bool flagSetDateIp = true;
                                    bool flagAckAlarmIp = true;
                                    bool flagReadingConfigIp = false;
                                    if (initComIp != null)
                                    {
                                        flagSetDateIp = initComIp.PLISettingDate;
                                        flagAckAlarmIp = initComIp.PLIAlarmAcknowledgement;
                                    }
                                    // When a PL enters in auto discovery
                                    else
                                    {
                                        flagSetDateIp = SetDateTime;
                                        flagAckAlarmIp = AckAlarm;
                                    }
                                    // flagReadingConfigIp comes only from a registered entry, so
                                    // an unregistered equipment passes false to the control-table
                                    // builder.
                                    if (initComIp != null)
                                    {
                                        flagReadingConfigIp = initComIp.ConfigurationRead;
                                    }
                                    // The flags are logged before the start address is examined,
                                    // so they appear for every identified read request, including
                                    // those at unsupported addresses.
                                    Framework.Logger.LogHandler.Write(SourceSystem.COMIPFRONTAL,
                                        IDCOOPERATEDATATRANSFER, string.Format("OPC UA server settings are: setDatetime = {0}, readConfig = {1}, ackAlarm = {2}", flagSetDateIp, flagReadingConfigIp, flagAckAlarmIp), "DebugFile", SeverityLevel.Information, eventLogComplements);

                                    // The cast holds because the function code is read holding or
                                    // read input registers; StartAddress alone then selects the
                                    // reply.
                                    ReadHoldingInputRegistersRequest modbusRequest = (ReadHoldingInputRegistersRequest)reponseAlarm;
                                    startingAddress = modbusRequest.StartAddress;
                                    // From here every log call sharing eventLogComplements carries
                                    // this station number.
                                    eventLogComplements.StationNumber = lacbusRtuMsg.PlConnectedObject.PlAddress.ToString();

                                    byte[] messageWithoutAddressCRC = new byte[modbusMessage.MessageFrame.Length - 2];
                                    Array.Copy(modbusMessage.MessageFrame, 2, messageWithoutAddressCRC, 0, messageWithoutAddressCRC.Length);
                                    // 6000 and 6100 are handled the same way: both are answered
                                    // with the table from CreateComIpControlTable.
                                    if (startingAddress == 6000 ||
                                         startingAddress == 6100)
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving request for PC control table: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);

                                        bool configurationPending = false;
                                        Equipment equipment = null;

                                        if (AuthBySerialNumber)
                                        {
                                            // configurationPending and equipment run the same
                                            // query, so configurationPending is true exactly when
                                            // equipment is not null; with duplicate entries both
                                            // see the first match.
                                            configurationPending = (from x in m_AvailableConfigurations
                                                                    where x.SerialNumber == foundPl.SerialNumber.ToString()
                                                                    select x).FirstOrDefault() != null;
                                            equipment = (from x in m_AvailableConfigurations
                                                         where x.SerialNumber == foundPl.SerialNumber.ToString()
                                                         select x).FirstOrDefault();
                                        }
                                        else
                                        {
                                            configurationPending = (from x in m_AvailableConfigurations
                                                                    where x.Address == foundPl.PlAddress
                                                                    select x).FirstOrDefault() != null;
                                            equipment = (from x in m_AvailableConfigurations
                                                         where x.Address == foundPl.PlAddress
                                                         select x).FirstOrDefault();
                                        }

                                        // With no pending configuration the builder receives an
                                        // empty path.
                                        string ctPath = string.Empty;
                                        if (equipment != null)
                                        {
                                            ctPath = equipment.ConfigurationFilePath;
                                        }

                                        int expectedSize = 0;
                                        lacbusRtuMsgTx_2.TypeReponse = LacbusRtuMsg.ResponseType.CTTCOK;

                                        // The builder sets expectedSize and retErrCode. The
                                        // SendMessage below overwrites retErrCode, so a builder
                                        // status such as 33 affects only the log lines.
                                        BitStream trameBitStream = m_CommProtocol.CreateComIpControlTable(flagSetDateIp, flagReadingConfigIp, configurationPending, ctPath, lacbusPcMsg, out expectedSize, out retErrCode);

                                        if (expectedSize == 68) // 34 = 068 / sizeof(char)
                                        {
                                            // The log treats 33 as a corrupted configuration file,
                                            // and this check comes before the plain pending case.
                                            if (retErrCode == 33)
                                            {
                                                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tEquipment has a CORRUPTED pending configuration (file : {1})", friendlyEndPoint, Path.GetFileName(equipment.ConfigurationFilePath)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            }
                                            else if (configurationPending)
                                            {
                                                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tEquipment has a pending configuration (file : {1})", friendlyEndPoint, Path.GetFileName(equipment.ConfigurationFilePath)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            }
                                        }
                                        ((LacbusPcMsg)lacbusRtuMsgTx_2).Stream = trameBitStream.ToArray();
                                        // The control table is sent whatever the builder reported,
                                        // with response type CTTCOK.
                                        SendMessage(lacbusRtuMsgTx_2, out retErrCode);
                                    }
                                    else if (startingAddress == 850)
                                    {
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving request for time setting: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);

                                        lacbusRtuMsgTx_2.TypeReponse = LacbusRtuMsg.ResponseType.U_STOK;
                                        // The reply carries the server's local clock from
                                        // DateTime.Now, not UTC; the builder's status is
                                        // overwritten by SendMessage.
                                        BitStream trameBitStream = m_CommProtocol.CreateComIpUiSTime(DateTime.Now, out retErrCode);
                                        ((LacbusPcMsg)lacbusRtuMsgTx_2).Stream = trameBitStream.ToArray();
                                        SendMessage(lacbusRtuMsgTx_2, out retErrCode);
                                    }
                                    else if (startingAddress >= 10000)
                                    {
                                        // Only the request at exactly 10000 is logged on arrival;
                                        // higher addresses are not logged here and also turn off
                                        // PrintLogs on the reply.
                                        if (startingAddress == 10000)
                                        {
                                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tReceiving request for configuration: {1}", friendlyEndPoint, m_ComIpManager.ConvertToHex(messageWithoutAddressCRC)), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                        }
                                        Equipment equipment = null;
                                        if (AuthBySerialNumber)
                                        {
                                            equipment = (from x in m_AvailableConfigurations
                                                         where x.SerialNumber == foundPl.SerialNumber.ToString()
                                                         select x).FirstOrDefault();

                                        }
                                        else
                                        {
                                            equipment = (from x in m_AvailableConfigurations
                                                         where x.Address == foundPl.PlAddress
                                                         select x).FirstOrDefault();
                                        }

                                        // Without a pending configuration for this equipment
                                        // nothing is sent, and retErrCode keeps the value
                                        // DecodeMessage left.
                                        if (equipment != null)
                                        {
                                            if (startingAddress > 10000)
                                            {
                                                lacbusRtuMsgTx_2.PrintLogs = false;
                                            }
                                            lacbusRtuMsgTx_2.TypeReponse = LacbusRtuMsg.ResponseType.SCOK;
                                            // The builder gets the file path plus the requested
                                            // start address, slave address, function code and
                                            // register count; a null result means no reply is
                                            // sent.
                                            BitStream trameBitStream = m_CommProtocol.CreateComIpUiSConfiguration(equipment.ConfigurationFilePath, startingAddress, ((ModbusMessage)modbusRequest).SlaveAddress, ((ModbusMessage)modbusRequest).FunctionCode, modbusRequest.NumberOfPoints, out retErrCode);
                                            if (trameBitStream != null)
                                            {
                                                ((LacbusPcMsg)lacbusRtuMsgTx_2).Stream = trameBitStream.ToArray();
                                                SendMessage(lacbusRtuMsgTx_2, out retErrCode);
                                            }
                                            else if (retErrCode == 33)
                                            {
                                                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\t[LACBUS]\tThe configuration file is corrupted", friendlyEndPoint), "Equipement", SeverityLevel.Normal, eventLogComplements);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Read requests at any other start address, such as 900 or
                                        // 7000, get ERR_1 on the found equipment's connection.
                                        msg = string.Format(CultureInfo.InvariantCulture, "{3}\t[LACBUS]\tNot supported reference address {0} function code {1}: {2}", startingAddress, functionCode, m_ComIpManager.ConvertToHex(modbusMessage.MessageFrame), friendlyEndPoint);
                                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Normal);
                                        lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                        lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_1_ADDR_RELATED;
                                        lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                        SendMessage(lacbusRtuMsgError, out retErrCode);
                                    }
                                }
                                else
                                {
                                    // The endpoint matched no connected equipment: ERR_1 is sent
                                    // and 25 replaces SendMessage's result.
                                    LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("[Address: {0} / Serial number: {1}]\tUnknown origin call", lacbusPcMsg.UiMsg.PLAddress, lacbusPcMsg.UiMsg.SerialNumber), "Equipement", SeverityLevel.Minor, eventLogComplements);
                                    lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                    lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_1_ADDR_RELATED;
                                    lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                    SendMessage(lacbusRtuMsgError, out retErrCode);
                                    retErrCode = 25;
                                }
                            }
                            else
                            {
                                // Undecodable read frame: ERR_2 is sent and errCode keeps
                                // SendMessage's result.
                                msg = string.Format(CultureInfo.InvariantCulture, "Error decoding the frame: {0}", m_ComIpManager.ConvertToHex(modbusMessage.MessageFrame));
                                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Information);
                                lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                                lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_2_DATA_OUT;
                                lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                                SendMessage(lacbusRtuMsgError, out retErrCode);
                            }
                        }
                        else
                        {
                            // Any function code other than the three handled above gets ERR_0.
                            msg = string.Format(CultureInfo.InvariantCulture, "Function code not supported {0}: {1}", functionCode, m_ComIpManager.ConvertToHex(modbusMessage.MessageFrame));
                            LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Information);
                            lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                            lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_0_FN_RELATED;
                            lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                            SendMessage(lacbusRtuMsgError, out retErrCode);
                        }
                    }
                    else
                    {
                        // A length mismatch is logged twice, once in detail to the debug log and
                        // once as a critical failed call naming the slave address.
                        msg = string.Format(CultureInfo.InvariantCulture, "The length of the chain is incorrect: {0}", m_ComIpManager.ConvertToHex(modbusMessage.MessageFrame));
                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Information);
                        LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, string.Format("{0}\tIncoming call failed, no frame received", modbusMessage.SlaveAddress), "Equipement", SeverityLevel.Critical);
                        lacbusRtuMsgError.TypeReponse = LacbusRtuMsg.ResponseType.ERREUR;
                        lacbusRtuMsgError.TypeErreur = LacbusRtuMsg.ErrorType.ERR_3_OVERLAP_BUFFER2SMALL;
                        lacbusRtuMsgError.ModbusRtuMsg = reponseAlarm;
                        SendMessage(lacbusRtuMsgError, out retErrCode);

                        // The connection is closed only when the error reply could not be sent and
                        // the connection has a non-empty endpoint; a delivered ERR_3 leaves it
                        // open.
                        if (retErrCode != ErrorCode.OK && !string.IsNullOrEmpty(lacbusRtuMsg.PlConnectedObject.EndPoint))
                        {
                            m_ComIpManager.CloseModbusTcpConnection(lacbusRtuMsg);
                        }
                    }

                    // errCode takes the last status the chosen branch produced.
                    errCode = retErrCode;
                    // A found equipment's stored address is refreshed from the connection, which
                    // holds either the stored address or, for service frames at 3000, the address
                    // the frame announced.
                    if (foundPl != null)
                    {
                        foundPl.PlAddress = lacbusRtuMsg.PlConnectedObject.PlAddress;
                    }
                }

                // The wait runs on a pool thread after the lock is released, so the lock is not
                // held during the delay; the closure reads the connection's Name only when the
                // work item runs.
                if (interrogation)
                {
                    int callErrorCode = 0;
                    ThreadPool.QueueUserWorkItem(x =>
                    {
                        // Thread.Sleep takes milliseconds: with m_WaitingTimeBetweenInterrogation
                        // at 5 and LOOPSLEEP_DURATION_1S at 1000, the work item waits 5000 ms
                        // before calling PLIRequest.
                        Thread.Sleep(m_WaitingTimeBetweenInterrogation * LOOPSLEEP_DURATION_1S);
                        // The interrogation runs after this method has returned, so its status
                        // cannot reach this method's errCode.
                        PLIRequest(lacbusRtuMsg.PlConnectedObject.Name, 0, true, out callErrorCode);
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged here: this block sends no error reply, and if it
                // came before the interrogation check, no interrogation is scheduled.
                msg = string.Format(CultureInfo.InvariantCulture, "Exception when decoding Lacbus {0}", ex.Message);
                LogHandler.Write(SourceSystem.COMIPFRONTAL, IDCOOPERATEDATATRANSFER, msg, "DebugFile", SeverityLevel.Information);
            }
        }
        #endregion
    }
}
