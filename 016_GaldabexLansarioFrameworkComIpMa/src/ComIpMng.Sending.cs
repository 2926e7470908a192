/*
 * Converts outgoing Lacbus messages into Modbus TCP replies and runs the worker loops that keep
 * the Modbus listeners alive. SendingThreatment uses the message's SecuredConnection flag to pick
 * the unsecured or secured slave, port and listening flag. It builds a reply frame for the
 * response type, copies the request's transaction id into it and sends it to the equipment's
 * endpoint. SendingDoWork drives AsyncSendingThreatment in a loop. DoWork starts, stops and
 * rebuilds listeners, reporting CnxOk or CnxNok through CnxEstablishEventHandler. Both loops run
 * until IsStopDmd is set and share the listening flags, slaves, listeners and slave threads that
 * StopModbusTcpListener tears down.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Globalization;

using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Modbus.Message;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.ExceptionHandling;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.CommunicationProtocol;

namespace Galdabex.Lansario.Framework.ComIpManager
{
    public partial class ComIpMng
    {
        #region Private methods

        /// <summary>
        /// Traite les trames envoyées par l'hôte et les renvoi sur le client Modbus
        /// </summary>
        /// <param name="msg">Message contenant la trame et l'adresse Ip de destination</param>
        /// <param name="err">err de retour</param>
        /// <returns>true si l'envoi se passe bien</returns>
        private bool SendingThreatment(LacbusRtuMsg msg, out int err)
        {
            // The result is false for an unknown response type or when the needed listener is not
            // running. A builder that returns null still gives true with nothing sent. err stays 0
            // except when listening is off.
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Processing send message", "DebugFile", SeverityLevel.Verbose);
            bool bRetVal = true;
            err = 0;

            // SecuredConnection selects the slave, port and listening flag. The two blocks test it
            // separately, so for one message only one block runs as long as the flag does not
            // change between the two tests.
            if (!msg.PlConnectedObject.SecuredConnection)
            {
                #region Non secured connection
                // When m_IsListening is false (StopModbusTcpListener clears it), the message is
                // dropped and ERR_CNX_ERR is reported instead of a frame being built.
                if (m_IsListening)
                {
                    // Stays null for ResponseType.Nothing and whenever a builder returns null. A
                    // null value skips both the transaction id copy and the send below.
                    IModbusMessage modbusMsgOut = null;

                    // Convertion du message pour les besoins de l'éuipement
                    IModbusMessage modbusInMessage = msg.ModbusRtuMsg as IModbusMessage;

                    // modbusInMessage is null when ModbusRtuMsg is null or not an IModbusMessage.
                    // The Error case reads its FunctionCode, so that case needs a real Modbus
                    // request to answer.
                    switch (msg.TypeReponse)
                    {
                        case LacbusRtuMsg.ResponseType.RequestResponse:
                            // The request is applied to the slave, which hands back the reply
                            // frame. Only a non-null reply has its hex written to the Equipement
                            // log.
                            modbusMsgOut = m_ModbusTcpSlave.ApplyRequest(modbusInMessage);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        case LacbusRtuMsg.ResponseType.TimeSync:
                            // The sync cases and the default case cast msg to LacbusPcMsg to read
                            // its Stream. Any other LacbusRtuMsg subtype reaching them throws
                            // InvalidCastException.
                            modbusMsgOut = m_ModbusTcpSlave.GetUisModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending UI S (setting the time)", m_Port, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;
                        
						// Uses the same GetUisModbusMessage call as TimeSync. The difference is
						// that its info line is written only when PrintLogs is set, while the TX
						// hex line is always written.
						case LacbusRtuMsg.ResponseType.ConfSync:
                            modbusMsgOut = m_ModbusTcpSlave.GetUisModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            if (msg.PrintLogs)
                            {
                                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending UI S (sending the configuration)", m_Port, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            }
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        case LacbusRtuMsg.ResponseType.TableSync:
                            // The control table frame is built from the message's Stream bytes for
                            // this endpoint.
                            modbusMsgOut = m_ModbusTcpSlave.GetControlTableModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending PC control table", m_Port, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        case LacbusRtuMsg.ResponseType.Error:
                            // The error reply reuses the request's function code, with TypeErreur
                            // as its code byte. In the default unchecked context the cast keeps
                            // only the low 8 bits of TypeErreur.
                            modbusMsgOut = m_ModbusTcpSlave.GetErrorModbusMessage(modbusInMessage.FunctionCode, (byte)msg.TypeErreur);
                            if (modbusMsgOut == null) break;

                            // This info line goes to DebugFile, while the other cases write theirs
                            // to Equipement.
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending error", m_Port, msg.PlConnectedObject.EndPoint), "DebugFile", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;
                        case LacbusRtuMsg.ResponseType.AskTableSync:
                            // The ask-for-control-table frame is built from the Stream bytes, like
                            // TableSync but through GetAskControlTableModbusMessage.
                            modbusMsgOut = m_ModbusTcpSlave.GetAskControlTableModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending ask PC control table", m_Port, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        // Placing default before Nothing does not change matching in C#. Any type
                        // not listed returns false at once, with err still 0 and nothing sent, so
                        // callers can tell this apart from the not-listening failure.
                        default:
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tUnexpected response type to equipment N° {0} Endpoint {1} TX: {2}. Not sent.", msg.PlConnectedObject.PlAddress, msg.PlConnectedObject.EndPoint, ConvertToHex(((LacbusPcMsg)msg).Stream)), "Equipement", SeverityLevel.Verbose);
                            return false;

                        // Nothing leaves modbusMsgOut null, so no frame is sent and the method
                        // returns true.
                        case LacbusRtuMsg.ResponseType.Nothing:
                            break;
                    }

                    // Check del'idetifiant de la transaction
                    if (modbusInMessage != null && modbusMsgOut != null)
                    {
                        // Modbus TCP pairs a reply with its request through the MBAP transaction
                        // id, so the reply takes the id of the request it answers. When there is
                        // no request (modbusInMessage null), the builder's own id is kept.
                        modbusMsgOut.TransactionId = modbusInMessage.TransactionId;
                    }

                    // SendResponse is addressed by endpoint, so the frame reaches the equipment
                    // identified by PlConnectedObject.EndPoint through this slave's connections.
                    if (modbusMsgOut != null)
                    {
                        // Envoi de la requete par le socket
                        m_ModbusTcpSlave.SendResponse(msg.PlConnectedObject.EndPoint, modbusMsgOut);
                    }
                }
                else
                {
                    // Reports ERR_CNX_ERR with false. An unknown response type returns false with
                    // err at 0, so err separates the two failures.
                    err = ERR_CNX_ERR;
                    bRetVal = false;

                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "No listening process", "DebugFile", SeverityLevel.Error);
                }
                #endregion
            }

            // Same dispatch as the block above, but using m_ModbusTcpSlaveSecured, m_Port_Secured
            // and m_IsListeningSecured. Editing one block's cases has no effect on the other.
            if (msg.PlConnectedObject.SecuredConnection)
            {
                #region Secured connection
                if (m_IsListeningSecured)
                {
                    IModbusMessage modbusMsgOut = null;
                    // logCompl attaches the station number (PlAddress as text) to a log entry. In
                    // this block only the unexpected-type message passes it.
                    EventLogComplements logCompl = new EventLogComplements { StationNumber = msg.PlConnectedObject.PlAddress.ToString() };

                    // Convertion du message pour les besoins de l'éuipement
                    IModbusMessage modbusInMessage = msg.ModbusRtuMsg as IModbusMessage;

                    switch (msg.TypeReponse)
                    {
                        case LacbusRtuMsg.ResponseType.RequestResponse:
                            // The secured slave applies the request and returns the reply frame,
                            // or null, which sends nothing.
                            modbusMsgOut = m_ModbusTcpSlaveSecured.ApplyRequest(modbusInMessage);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port_Secured, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        case LacbusRtuMsg.ResponseType.TimeSync:
                            modbusMsgOut = m_ModbusTcpSlaveSecured.GetUisModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending UI S (setting the time)", m_Port_Secured, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port_Secured, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;
                        
						case LacbusRtuMsg.ResponseType.ConfSync:
                            modbusMsgOut = m_ModbusTcpSlaveSecured.GetUisModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            if (msg.PrintLogs)
                            {
                                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending UI S (sending the configuration)", m_Port_Secured, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            }
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port_Secured, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

						case LacbusRtuMsg.ResponseType.TableSync:
                            modbusMsgOut = m_ModbusTcpSlaveSecured.GetControlTableModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending PC control table", m_Port_Secured, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port_Secured, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        case LacbusRtuMsg.ResponseType.Error:
                            // As in the unsecured block, this needs a non-null modbusInMessage and
                            // keeps only the low 8 bits of TypeErreur.
                            modbusMsgOut = m_ModbusTcpSlaveSecured.GetErrorModbusMessage(modbusInMessage.FunctionCode, (byte)msg.TypeErreur);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending error", m_Port_Secured, msg.PlConnectedObject.EndPoint), "DebugFile", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port_Secured, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;

                        case LacbusRtuMsg.ResponseType.AskTableSync:
                            modbusMsgOut = m_ModbusTcpSlaveSecured.GetAskControlTableModbusMessage(msg.PlConnectedObject.EndPoint, ((LacbusPcMsg)msg).Stream);
                            if (modbusMsgOut == null) break;

                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[LACBUS]\tSending ask PC control table", m_Port_Secured, msg.PlConnectedObject.EndPoint), "Equipement", SeverityLevel.Info);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_from_{1}>\t[MODBUS]\tTX: {2}", m_Port_Secured, msg.PlConnectedObject.EndPoint, ConvertToHex(modbusMsgOut.MessageFrame)), "Equipement", SeverityLevel.Verbose);
                            break;
                        
						default:
                            // Returns false before the send, with err left at 0. This differs from
                            // the unsecured default only in passing logCompl.
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tUnexpected response type to equipment N° {0} Endpoint {1} TX: {2}. Not sent.", msg.PlConnectedObject.PlAddress, msg.PlConnectedObject.EndPoint, ConvertToHex(((LacbusPcMsg)msg).Stream)), "Equipement", SeverityLevel.Verbose, logCompl);
                            return false;

                        case LacbusRtuMsg.ResponseType.Nothing:
                            break;
                    }

                    // Check del'idetifiant de la transaction
                    if (modbusInMessage != null && modbusMsgOut != null)
                    {
                        // The secured reply carries the request's transaction id as well, so the
                        // equipment can match it.
                        modbusMsgOut.TransactionId = modbusInMessage.TransactionId;
                    }

                    if (modbusMsgOut != null)
                    {
                        // Envoi de la requete par le socket
                        m_ModbusTcpSlaveSecured.SendResponse(msg.PlConnectedObject.EndPoint, modbusMsgOut);
                    }
                }
                else
                {
                    // Same failure as the unsecured block: ERR_CNX_ERR and false when the secured
                    // listener is not running.
                    err = ERR_CNX_ERR;
                    bRetVal = false;

                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "No listening process", "DebugFile", SeverityLevel.Error);
                }
                #endregion
            }

            // bRetVal is lowered only by the two not-listening branches, because the unknown-type
            // case has already returned.
            return bRetVal;
        }

        /// <summary>
        /// Métode appelé par le thread d'envoi.
        /// </summary>
        private void SendingDoWork()
        {
            // trace debut fonction
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Starting sending thread", "DebugFile", SeverityLevel.Verbose);
            // Set thread running flag
            m_IsSendingRunning = true;

            // boucle while
            while (!IsStopDmd)
            {
                // Each pass calls AsyncSendingThreatment once. An exception is logged, and unless
                // HandleException asks for a rethrow, the loop carries on with the next pass.
                try
                {
                    // Traitement
                    AsyncSendingThreatment();
                    // The 1 ms sleep yields the CPU between passes so the loop does not spin at
                    // full speed.
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception in the sending processing thread: " + ex.Message, "DebugFile", SeverityLevel.Error);
                    // A true result ends the thread. m_IsSendingRunning is cleared first so the
                    // flag does not report a dead thread as running, then throw; rethrows with the
                    // original stack trace.
                    if (ExceptionHandler.HandleException(ex))
                    {
                        // Reset thread running flag
                        m_IsSendingRunning = false;
                        // throw exception
                        throw;
                    }
                }
            }// fin boucle while

            // Reset thread
            m_IsSendingRunning = false;
            // trace de fin processing thread
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Stopping sending thread", "DebugFile", SeverityLevel.Verbose);
        }

        /// <summary>
        /// Methode appele par le thread.
        /// Le thread est en charge de la gestion des connexions et deconnexions ComIp, 
        /// en fonction des ordres recus par le processing thread
        /// </summary>
        private void DoWork()
        {
            // trace debut fonction
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Starting listening thread", "DebugFile", SeverityLevel.Verbose);
            // Set thread running flag
            m_IsRunning = true;

            // boucle while
            while (!IsStopDmd)
            {
                // Each pass takes one of three paths: open, close or watchdog. Because of the
                // order of the tests, an open request beats a close request while nothing is
                // listening.
                try
                {
                    // Starting only when neither side is listening prevents a second start while
                    // either listener is up. If just one side listens, an open request falls
                    // through to the close or watchdog path.
                    if (IsOpenCnxDmd && !m_IsListening && !m_IsListeningSecured)
                    {
                        // Receives StartModbusTcpListener's error code, which is formatted into
                        // CONNECTIONERRORMESSAGE on failure.
                        int startListening = 0;

                        // Start listening on the ModbusTcpPort
                        if (StartModbusTcpListener(out startListening))
                        {
                            // Signal event
                            if (CnxEstablishEventHandler != null)
                            {
                                ConnexionEventArgs cnxEstablishArgs = new ConnexionEventArgs(ConnexionState.CnxOk);
                                // Handlers run synchronously on this listening thread, so a slow
                                // or throwing subscriber delays or interrupts the loop. A throw is
                                // caught by the catch below.
                                CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnxEstablishArgs));
                            }
                        }
                        else
                        {
                            // Error in listening
                            String startListeningError = String.Format(CultureInfo.InvariantCulture, CONNECTIONERRORMESSAGE, startListening);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, startListeningError, "DebugFile", SeverityLevel.Error);
                            // Signal event
                            if (CnxEstablishEventHandler != null)
                            {
                                ConnexionEventArgs cnxEstablishArgs = new ConnexionEventArgs(ConnexionState.CnxNok);
                                // On failure subscribers get CnxNok and m_CnxEstablished is
                                // cleared, which leaves both listening flags false so a
                                // still-pending open request retries on a later pass.
                                CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnxEstablishArgs));
                            }
                            // Reset the flag for the coming loops
                            m_CnxEstablished = false;
                        }
                    }
                    else if (IsCloseCnxDmd)
                    {
                        // StopModbusTcpListener always returns true, so a close request raises
                        // CnxNok on this pass even when nothing was listening.
                        int stopListening = 0;

                        // Stop listening on the ModbusTcpPort
                        if (StopModbusTcpListener(out stopListening))
                        {
                            // Signal event
                            if (CnxEstablishEventHandler != null)
                            {
                                ConnexionEventArgs cnxEstablishArgs = new ConnexionEventArgs(ConnexionState.CnxNok);
                                CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnxEstablishArgs));
                            }
                        }
                    }
                    else
                    {
                        // Watchdog path. restart is set when either side's listener has gone and
                        // that side has no connected clients, and a single StartModbusTcpListener
                        // call then handles the restart.
                        bool restart = false;

                        // Listening is closed and shouldn't be, and the ModbusTcpPort is valued,
                        // this could happend if the listening thread was stopped for any reasons.
                        if (m_IsListening && m_Port != 0)
                        {
                            // A slave that still has clients blocks the restart. For example,
                            // ConnectionNumber 2 with an unbound socket leaves everything
                            // untouched until the count drops to 0.
                            if (m_ModbusTcpSlave == null || m_ModbusTcpSlave.ConnectionNumber == 0)
                            {
                                // The listener counts as gone when it is missing, has no socket,
                                // or its socket is not bound to the port.
                                if (m_slaveTcpListener == null || m_slaveTcpListener.Server == null || !m_slaveTcpListener.Server.IsBound)
                                {
                                    // Release all the resources
                                    if (m_ModbusTcpSlave != null)
                                    {
                                        // Teardown runs slave, then listener, then thread. Each
                                        // field is nulled so later checks in this loop see those
                                        // objects as absent.
                                        m_ModbusTcpSlave.Dispose();
                                        m_ModbusTcpSlave = null;
                                    }

                                    if (m_slaveTcpListener != null)
                                    {
                                        m_slaveTcpListener.Stop();
                                        m_slaveTcpListener = null;
                                    }

                                    if (m_SlaveThread != null)
                                    {
                                        // Join blocks this loop until the slave thread ends, so a
                                        // slave thread that never returns would stall DoWork here.
                                        m_SlaveThread.Join();
                                        m_SlaveThread = null;
                                    }

                                    // m_IsListening is left true, so this side is still treated as
                                    // wanted while the restart is pending.
                                    restart = true;

                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("Restarting listening thread on port {0}", m_Port), "DebugFile", SeverityLevel.Verbose);
                                }
                            }
                        }

                        // The secured side is checked on its own. Both sides can set restart in
                        // the same pass and still lead to one start call.
                        if (m_IsListeningSecured && m_Port_Secured != 0)
                        {
                            // check the listening for the secured connection
                            if (m_ModbusTcpSlaveSecured == null || m_ModbusTcpSlaveSecured.ConnectionNumber == 0)
                            {
                                if (m_slaveTcpListenerSecured == null || m_slaveTcpListenerSecured.Server == null || !m_slaveTcpListenerSecured.Server.IsBound)
                                {
                                    // Release all the resources
                                    if (m_ModbusTcpSlaveSecured != null)
                                    {
                                        m_ModbusTcpSlaveSecured.Dispose();
                                        m_ModbusTcpSlaveSecured = null;
                                    }

                                    if (m_slaveTcpListenerSecured != null)
                                    {
                                        m_slaveTcpListenerSecured.Stop();
                                        m_slaveTcpListenerSecured = null;
                                    }

                                    if (m_SlaveThreadSecured != null)
                                    {
                                        // Same blocking Join as the unsecured side, after the
                                        // secured listener has been stopped.
                                        m_SlaveThreadSecured.Join();
                                        m_SlaveThreadSecured = null;
                                    }

                                    restart = true;

                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("Restarting listening thread on port {0}", m_Port_Secured), "DebugFile", SeverityLevel.Verbose);
                                }
                            }
                        }

                        // The outcome is reported exactly as in the open path: CnxOk on success,
                        // or a logged error, CnxNok and a cleared m_CnxEstablished on failure.
                        if (restart)
                        {
                            int startListening = 0;

                            // Restart listening on the ModbusTcpPort
                            if (StartModbusTcpListener(out startListening))
                            {
                                // Signal event
                                if (CnxEstablishEventHandler != null)
                                {
                                    ConnexionEventArgs cnxEstablishArgs = new ConnexionEventArgs(ConnexionState.CnxOk);
                                    CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnxEstablishArgs));
                                }
                            }
                            else
                            {
                                // Error in listening
                                String startListeningError = String.Format(CultureInfo.InvariantCulture, CONNECTIONERRORMESSAGE, startListening);
                                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, startListeningError, "DebugFile", SeverityLevel.Error);
                                // Signal event
                                if (CnxEstablishEventHandler != null)
                                {
                                    ConnexionEventArgs cnxEstablishArgs = new ConnexionEventArgs(ConnexionState.CnxNok);
                                    CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnxEstablishArgs));
                                }
                                // Reset the flag for the coming loops
                                m_CnxEstablished = false;
                            }
                        }
                    }

                    // The 1 ms sleep keeps the watchdog polling without busy-waiting.
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception in the processing thread ComIpManager: " + ex.Message, "DebugFile", SeverityLevel.Error);
                    // As in SendingDoWork, a true HandleException result clears m_IsRunning and
                    // rethrows, ending the thread. Otherwise the next pass runs.
                    if (ExceptionHandler.HandleException(ex))
                    {
                        // Reset thread running flag
                        m_IsRunning = false;
                        // throw exception
                        throw;
                    }
                }
            }// fin boucle while

            // Reset thread
            m_IsRunning = false;

            // A close request still pending when the stop arrives gets one final
            // StopModbusTcpListener, releasing sockets and slave threads before the thread exits.
            // m_IsRunning is already false at this point.
            if (IsCloseCnxDmd)
            {
                try
                {
                    int stopListening = 0;

                    // Stop listening on the ModbusTcpPort
                    if (StopModbusTcpListener(out stopListening))
                    {
                        // Signal event
                        if (CnxEstablishEventHandler != null)
                        {
                            ConnexionEventArgs cnxEstablishArgs = new ConnexionEventArgs(ConnexionState.CnxNok);
                            CnxEstablishEventHandler(this, new GenericEventArgs<ConnexionEventArgs>(cnxEstablishArgs));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception in the processing thread ComIpManager: " + ex.Message, "DebugFile", SeverityLevel.Error);
                    // A rethrow here skips the closing Stopping log line.
                    if (ExceptionHandler.HandleException(ex))
                    {
                        // throw exception
                        throw;
                    }
                }
            }

            // trace de fin processing thread
            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Stopping listening thread", "DebugFile", SeverityLevel.Verbose);
        }

        /// <summary>
        /// Stop the ModbusTcp listening.
        /// </summary>
        /// <param name="err">Output err code.</param>
        /// <returns>True if functionning OK.</returns>
        private bool StopModbusTcpListener(out int err)
        {
            // err is only ever set to 0, and the method always returns true.
            err = 0;

            // Each side is torn down only if its listening flag is set. A second call finds both
            // flags false and only returns true.
            if (m_IsListening)
            {
                // Release all the resources
                if (m_ModbusTcpSlave != null)
                {
                    // m_ModbusTcpSlave keeps its reference after Dispose. DoWork's watchdog reads
                    // it only while m_IsListening is true, which is cleared below.
                    m_ModbusTcpSlave.Dispose();
                }

                if (m_slaveTcpListener != null)
                {
                    m_slaveTcpListener.Stop();
                    m_slaveTcpListener = null;
                }

                if (m_SlaveThread != null)
                {
                    // Join waits for the slave thread to end after its listener has been stopped,
                    // so this call blocks until that thread returns.
                    m_SlaveThread.Join();
                    m_SlaveThread = null;
                }

                m_IsListening = false;
                err = 0;

                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Stop TCP Modbus listening.", "DebugFile", SeverityLevel.Verbose);

                // m_CnxEstablished is cleared by the teardown of either side.
                m_CnxEstablished = false;
            }
            #region Handle the secured connection
            // This is a separate if, not an else, so when both sides listen both are stopped in
            // the same call.
            if (m_IsListeningSecured)
            {
                if (m_ModbusTcpSlaveSecured != null)
                {
                    // As on the unsecured side, the disposed secured slave stays referenced while
                    // m_IsListeningSecured is cleared below.
                    m_ModbusTcpSlaveSecured.Dispose();
                }

                if (m_slaveTcpListenerSecured != null)
                {
                    m_slaveTcpListenerSecured.Stop();
                    m_slaveTcpListenerSecured = null;
                }

                if (m_SlaveThreadSecured != null)
                {
                    m_SlaveThreadSecured.Join();
                    m_SlaveThreadSecured = null;
                }

                m_IsListeningSecured = false;
                err = 0;

                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Stop secured TCP Modbus listening.", "DebugFile", SeverityLevel.Verbose);

                m_CnxEstablished = false;
            }
            #endregion
            return true;
        }
        /// <summary>
        /// Gestion de l'initialisation du prptocole d'échange Client
        /// </summary>
        /// <param name="errCode"></param>
        /// <returns></returns>
        private bool InitializeCommProtocol(out int errCode)
        {
            // Creation et Initialisation Communication Protocol
            m_CommProtocol = new CommProtocol();
            // Every call creates a new CommProtocol that replaces m_CommProtocol, whether or not
            // Initialize succeeds.
            if (!m_CommProtocol.Initialize(out errCode))
            {
                // The log records the code returned by Initialize, but the caller receives 4. For
                // example, an Initialize code of 12 is logged as 12 and reported as 4.
                string logMessage = string.Format(CultureInfo.InvariantCulture, COMMPROTOCOLINITIALIZATIONERRORMESSAGE, errCode);
                // Write the logs
                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, logMessage, "DebugFile", SeverityLevel.Error);
                // Error init Comm Protocol
                errCode = 4;
                return false;
            }

            // On success errCode holds whatever Initialize wrote into it.
            return true;
        }

        #endregion
    }
}
