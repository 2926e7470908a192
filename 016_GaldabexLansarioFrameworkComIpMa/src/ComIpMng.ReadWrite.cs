using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceModel.Security;
using System.Text;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Modbus.Message;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.ResourcesLoading;
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Distributor;

namespace Galdabex.Lansario.Framework.ComIpManager
{
    public partial class ComIpMng
    {
        #region Methods

        /// <summary>
        /// Reads `size` registers starting at `adress` and returns them as one decoded message.
        /// Returns null when `adress` or `size` is zero, when a stop is requested, or when the
        /// combined reply fails `TrtComIp`; `error` then holds the decode code. Any exception is
        /// rethrown wrapped with the UI kind and the site number.
        /// </summary>
        private LacbusRtuMsg ReadInformations(InitComIp PLinfos, ModbusIpMaster master, String kindOfUi, byte Id, ushort adress, ushort size, byte slaveID, String plAddress, int linkNumber, String enteteLog, out int error)
        {
            error = 0;
            String logMessage = String.Empty;
            const ushort MAX_NUM_OF_REGISTERS = 125;
            ushort start_register_index = 0;
            ushort remainder = size;
            ushort currentAdress = adress;
            BitStream inputs = new BitStream();
            int division_counter = 0;
            int division_amount = 0;
            byte idToSnd = 0;

            const byte broadcastAddress = 0;
            // Picks the unit id to put in the request. A broadcast id (0) is replaced by
            // `slaveID`, so a read is never sent to address 0.
            if (Id > MAX_PL_NUMBER)
            {
                idToSnd = BitConverter.GetBytes(Id % MODULO_PL_NUMBER)[0];
            }
            else if (Id == broadcastAddress)
            {
                idToSnd = slaveID;
            }
            else
            {
                idToSnd = Id;
            }

            var eventLogComplements = new EventLogComplements();
            eventLogComplements.StationNumber = PLinfos.SiteNumber.ToString();

            try
            {
                // The check runs inside the try, but it returns before anything is sent or logged.
                if (adress == 0 || size == 0 || m_StopDmd)
                {
                    return null;
                }

                // Counts the requests, only for the log lines. For example, size 300 gives 300 /
                // 125 = 2, and the leftover 50 adds one more, so 3 requests of 125, 125 and 50
                // registers. When size is 125 or less, the extra request is not added.
                division_amount = size / MAX_NUM_OF_REGISTERS;
                if ((size % MAX_NUM_OF_REGISTERS) > 0 &&
                    size > MAX_NUM_OF_REGISTERS)
                    division_amount += 1;

                logMessage = String.Format("{2}\t[LACBUS]\tSend request UI {0}", kindOfUi, inputs.ToString(), enteteLog);

                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, logMessage, "Equipement", SeverityLevel.Information);

                // Send Modbus frame Loop 
                do
                {
                    // Only a remainder strictly above 125 takes a full chunk. A remainder of
                    // exactly 125 goes to the last-chunk branch, which ends the loop.
                    if (remainder > MAX_NUM_OF_REGISTERS)
                    {
                        var response = new ReadHoldingInputRegistersResponse();
                        division_counter++;

                        // In simulation mode the reads are serialized on `m_PlReadDicLock`.
                        // Otherwise the master is called without this lock.
                        if (IsSimulationModeActivated) 
                        {
                            lock (m_PlReadDicLock)
                            {
                                response = master.ReadHoldingInputRegisters(idToSnd, currentAdress, MAX_NUM_OF_REGISTERS,
                                (linkNumber == 0) ? PLinfos.NbMaxRetries1 : PLinfos.NbMaxRetries2, kindOfUi,
                                division_counter, division_amount, PLinfos.SiteNumber, enteteLog);
                            }
                        }
                        else {
                            response = master.ReadHoldingInputRegisters(idToSnd, currentAdress, MAX_NUM_OF_REGISTERS,
                                (linkNumber == 0) ? PLinfos.NbMaxRetries1 : PLinfos.NbMaxRetries2, kindOfUi,
                                division_counter, division_amount, PLinfos.SiteNumber, enteteLog);
                        }
                        // Saves the master's transaction id after every request, so the next
                        // exchange on this connection follows on from the last id used, even when
                        // a read is split.
                        lock (m_TransactionIdDictionnaryDicLock)
                        {
                            this.m_TransactionIdDictionary[plAddress] = master.Transport.transactionId;
                        }

                        // The address, the index and the remainder advance together by one chunk.
                        // `remainder` always drops to 0, so the loop ends.
                        currentAdress += MAX_NUM_OF_REGISTERS;
                        start_register_index += MAX_NUM_OF_REGISTERS;
                        remainder -= MAX_NUM_OF_REGISTERS;
                        // To log the bitstreamin hexa


                        var plHexaValue = new BitStream(response.MessageFrame);
                        String localLogHexMessage = string.Format("{4}\tAsked UI {0}, Divided {1} / {2} : {3}", kindOfUi, division_counter, division_amount, plHexaValue.ToString().Replace("-", ""), PLinfos.SiteNumber);
                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, localLogHexMessage, "DebugFile", SeverityLevel.Debug);

                        string localLogHexMessage2 = string.Format("{0}\tEquipment {0}: Bytes read = {1}, Bytes to read {2}", PLinfos.SiteNumber, start_register_index.ToString(), remainder.ToString());
                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, localLogHexMessage2, "DebugFile", SeverityLevel.Debug);
                        String i;
                        // The first chunk keeps its whole reply frame, header included. Later
                        // chunks drop their first 6 hex characters, which are their first 3 bytes.
                        // `inputs` thus ends up as one header followed by the register data of
                        // every chunk.
                        if (division_counter == 1)
                            i = plHexaValue.ToString().Replace("-", "");
                        else
                            i = plHexaValue.ToString().Replace("-", "").Remove(0, 6);
                        // The hex string has had its dashes removed above, so `new BitStream(i)`
                        // parses plain hex pairs.
                        inputs = BitStream.Add(inputs, new BitStream(i));
                    }
                    else
                    {
                        var response = new ReadHoldingInputRegistersResponse();
                        division_counter++;

                        if (IsSimulationModeActivated)
                        {
                            lock (m_PlReadDicLock)
                            {
                                response = master.ReadHoldingInputRegisters(idToSnd, currentAdress, remainder,
                                 (linkNumber == 0) ? PLinfos.NbMaxRetries1 : PLinfos.NbMaxRetries2, kindOfUi,
                                division_counter, division_amount, PLinfos.SiteNumber, enteteLog);
                            }
                        }
                        else
                        {
                            response = master.ReadHoldingInputRegisters(idToSnd, currentAdress, remainder,
                                 (linkNumber == 0) ? PLinfos.NbMaxRetries1 : PLinfos.NbMaxRetries2, kindOfUi,
                                division_counter, division_amount, PLinfos.SiteNumber, enteteLog);
                        }
                       
                        lock (m_TransactionIdDictionnaryDicLock)
                        {
                            this.m_TransactionIdDictionary[plAddress] = master.Transport.transactionId;
                        }

                        // Last chunk: it reads exactly the registers left and sets `remainder` to
                        // 0, which ends the do-while.
                        currentAdress += remainder;
                        start_register_index += remainder;
                        remainder = 0;

                        // To log the bitstreamin hexa

                        var plHexaValue = new BitStream(response.MessageFrame);
                        String localLogHexMessage = string.Format("{4}\tAsked UI {0}, Divided {1} / {2} : {3}", kindOfUi, division_counter, division_amount, plHexaValue.ToString().Replace("-", ""), PLinfos.SiteNumber);
                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, localLogHexMessage, "DebugFile", SeverityLevel.Debug);

                        string localLogHexMessage2 = string.Format("{0}\tEquipment {0}: Bytes read = {1}, Bytes to read {2}", PLinfos.SiteNumber, start_register_index.ToString(), remainder.ToString());
                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, localLogHexMessage2, "DebugFile", SeverityLevel.Debug);

                        string j;
                        // Same header stripping as in the full-chunk branch. The first reply's
                        // header is the only one kept.
                        if (division_counter == 1)
                            j = plHexaValue.ToString().Replace("-", "");
                        else
                            j = plHexaValue.ToString().Replace("-", "").Remove(0, 6);
                        inputs = BitStream.Add(inputs, new BitStream(j));
                    }
                }
                while (remainder > 0);

                // The joined frame is parsed again as a single read response, so the caller sees
                // one reply however many requests were sent.
                var message = ModbusMessageFactory.CreateModbusMessage<ReadHoldingInputRegistersResponse>(inputs.ToArray());
                // Link 0 uses the first IP address. Any other link number uses the second.
                var plConnected = new PlConnectedObject((linkNumber == 0) ? PLinfos.IpAdress1 : PLinfos.IpAdress2);
                plConnected.PlAddress = PLinfos.Address;
                var rtuMessage = new LacbusRtuMsg(inputs.ToArray(), plConnected) { ModbusRtuMsg = message };

                rtuMessage.Stream = message.MessageFrame;
                rtuMessage.TypeErreur = LacbusRtuMsg.ErrorType.None;

                LacbusRtuMsg rtu = rtuMessage;

                // On failure `error` carries the decode code from `TrtComIp`, and null is returned
                // instead of the message.
                if (TrtComIp(rtu, enteteLog, out error) == false)
                    return null;

                return rtu;
            }
            catch (System.Exception e)
            {
                throw new System.Exception(String.Format("Exception when reading UI {0} from equipment {1}", kindOfUi, PLinfos.SiteNumber), e);
            }
        }

        /// <summary>
        /// Sends the setpoint buffer as write-multiple-registers (0x10) requests, starting at
        /// register 3000. The first 16-bit value of the buffer is read as the register count.
        /// Returns the outcome of the last request sent. Exceptions are rethrown wrapped with the
        /// site number.
        /// </summary>
        private bool WriteInformations(LacbusRtuMsg consigneToSend, byte SlaveID, InitComIp PLinfos, ModbusIpMaster master, String plAddress, String enteteLog)
        {
            bool result = false;
            const ushort MAX_NUM_OF_REGISTERS = 125;
            var rtuMessages = new List<LacbusRtuMsg>();
            var setpoints = new BitStream(consigneToSend.Stream);
            var rtu = new LacbusRtuMsg();
            var eventLogComplements = new EventLogComplements();
            eventLogComplements.StationNumber = PLinfos.SiteNumber.ToString();

            List<byte> byteList = new List<byte>();
            List<List<byte>> massiveByteList = new List<List<byte>>();
            ushort startAdress = 3000;
            ushort bitCount = setpoints.ReadUInt16(0);
            ushort start_register_index = 0;
            ushort remainder = bitCount;
            ushort startAdress_tmp = startAdress;
            try
            {
                // if the buffer size is smaller than the number of registers supported by one writemultipleholding message 
                if (bitCount < MAX_NUM_OF_REGISTERS)
                {
                    //Slave ID
                    byteList.Add(SlaveID);
                    //Write multiple register request
                    byteList.Add(0x10);
                    // Start address
                    byteList.AddRange(BitConverter.GetBytes(startAdress).Reverse());
                    //Bit count
                    byteList.AddRange(BitConverter.GetBytes(setpoints.ReadUInt16(0)).Reverse());
                    //Add buffer
                    byteList.AddRange(setpoints.ToArray());
                    //Byte count
                    byte byteCount = Byte.Parse((byteList.Count() - 6).ToString());
                    // The byte count covers every byte after the first six, which are id,
                    // function, address and count. `Byte.Parse` throws above 255, and the catch
                    // below reports that as a send failure.
                    byteList.Insert(6, byteCount);
                    // Full modbus Message
                    massiveByteList.Add(byteList);

                }
                else {
                    int numberOfWriteMultipleMRequests = bitCount / MAX_NUM_OF_REGISTERS;
                    if ((bitCount % MAX_NUM_OF_REGISTERS) > 0)
                    {
                        numberOfWriteMultipleMRequests += 1;
                    }
                    int messageCounter = 1;
                    do
                    {
                        if (remainder > MAX_NUM_OF_REGISTERS)
                        {
                            var byteListLocal = new List<byte>();
                            //Slave ID
                            byteListLocal.Add(SlaveID);
                            //Write multiple register request
                            byteListLocal.Add(0x10);
                            //Start address
                            byteListLocal.AddRange(BitConverter.GetBytes(startAdress_tmp).Reverse());
                            // Each request carries the count of registers it writes, between the
                            // start address and the data.
                            //Bit count
                            byteListLocal.AddRange(BitConverter.GetBytes(MAX_NUM_OF_REGISTERS).Reverse());
                            //Add buffer
                            byteListLocal.AddRange(setpoints.ReadBytes((ushort)(start_register_index * 2), (ushort)(MAX_NUM_OF_REGISTERS * 2)));

                            //Byte count
                            byte byteCountLocal = Byte.Parse((byteListLocal.Count() - 6).ToString());
                            byteListLocal.Insert(6, byteCountLocal);
                            // Full modbus Message
                            massiveByteList.Add(byteListLocal);
                            // The register address and the buffer index both advance by 125 for
                            // each chunk. Bytes are taken from the buffer at twice the register index.
                            startAdress_tmp += MAX_NUM_OF_REGISTERS;
                            start_register_index += MAX_NUM_OF_REGISTERS;
                            remainder -= MAX_NUM_OF_REGISTERS;
                            messageCounter += 1;
                        }
                        else
                        {
                            var byteListLocal = new List<byte>();
                            //Slave ID
                            byteListLocal.Add(SlaveID);
                            //Write multiple register request
                            byteListLocal.Add(0x10);
                            //Start address
                            byteListLocal.AddRange(BitConverter.GetBytes(startAdress_tmp).Reverse());
                            //Bit count
                            byteListLocal.AddRange(BitConverter.GetBytes(remainder).Reverse());
                            //Add buffer
                            byteListLocal.AddRange(setpoints.ReadBytes((ushort)(start_register_index * 2), (ushort)(remainder * 2)));

                            //Byte count
                            byte byteCountLocal = Byte.Parse((byteListLocal.Count() - 6).ToString());
                            byteListLocal.Insert(6, byteCountLocal);
                            // Full modbus Message
                            massiveByteList.Add(byteListLocal);
                            // The last chunk takes the remaining bytes and sets `remainder` to 0,
                            // which ends the loop.
                            startAdress_tmp += remainder;
                            start_register_index += remainder;
                            remainder = 0;
                            messageCounter += 1;
                        }
                    }
                    while (remainder > 0);
                }

                {
                    foreach (var messageel in massiveByteList)
                    {
                        #region Send setpoints
                        // Send valid setpoints
                        var modbusMessage = ModbusMessageFactory.CreateModbusRequest(messageel.ToArray());
                        var msg = new BitStream(modbusMessage.MessageFrame);
                        var stringbhex = string.Format("{0}\t[MODBUS]\tTX: {1}", enteteLog, msg.ToString().Replace("-", ""));
                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, stringbhex, "Equipement", SeverityLevel.Debug);
                        var writeMultipleRegistersResponse = new WriteMultipleRegistersResponse();
                        
                        if (IsSimulationModeActivated)
                        {
                            // In simulation mode, writes are serialized on `m_PlWriteDicLock`.
                            lock (m_PlWriteDicLock)
                            {
                                writeMultipleRegistersResponse = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(modbusMessage);
                            }
                        }
                        else {
                            writeMultipleRegistersResponse = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(modbusMessage);
                        }
                        // The transaction id is stored after every write, the same way as in the
                        // read path.
                        lock (m_TransactionIdDictionnaryDicLock)
                        {
                            this.m_TransactionIdDictionary[plAddress] = master.Transport.transactionId;
                        }

                        // If the setpoints were sent properly
                        if (writeMultipleRegistersResponse != null)
                        {
                            var command = new BitStream(writeMultipleRegistersResponse.MessageFrame);
                            var stringhex = string.Format("{1}\t[MODBUS]\tRX: {0}", command.ToString().Replace("-", ""), enteteLog);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, stringhex, "Equipement", SeverityLevel.Debug);
                            var logMessage = String.Format("{1}\t[LACBUS]\tReception of receipt UI C: {0}", command.ToString().Replace("-", ""), enteteLog);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, logMessage, "Equipement", SeverityLevel.Information);

                            // `result` is overwritten on each pass, so a failure on an earlier
                            // request is hidden if a later one succeeds.
                            result = true;
                        }
                        else
                        {
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tError when sending setpoints", PLinfos.SiteNumber), "Equipement", SeverityLevel.Debug);
                            result = false;
                        }
                        #endregion
                    }
                    return result;
                }
            }
            catch (System.Exception e)
            {
                throw new System.Exception(String.Format("Exception when sending setpoints to the equipment {0}", PLinfos.SiteNumber), e);
            }
        }

        /// <summary>
        /// Checks a combined read reply and logs it. Returns true only for function code 4 when
        /// `DecodeMessage` returns 0. It returns false for a null message, for any other function
        /// code, for a decode error, or for any exception. `errCode` is set only on success.
        /// </summary>
        private bool TrtComIp(LacbusRtuMsg lacbusRtuMsg, String enteteLog, out int errCode)
        {
            errCode = 0;
            int decodeError = 0;

            if (lacbusRtuMsg == null)
                return false;

            var request = lacbusRtuMsg;
            var requestRtu = new LacbusRtuMsg(lacbusRtuMsg);
            var requestRtu2 = new LacbusRtuMsg(lacbusRtuMsg);
            var response = new LacbusRtuMsg();
            var eventLogComplements = new EventLogComplements();

            try
            {
                // The whole check runs under `m_PlConnectedDicLock`, so the equipment entry found
                // here cannot change while its address is read and written back.
                lock (m_PlConnectedDicLock)
                {
                    PlConnectedObject PL = FindPlConnectedBySiteNumber(lacbusRtuMsg.PlConnectedObject.PlAddress);

                    var stream = (IModbusMessage)lacbusRtuMsg.ModbusRtuMsg;

                    if (PL != null)
                    {
                        lacbusRtuMsg.PlConnectedObject.PlAddress = PL.PlAddress;
                        response.PlConnectedObject = PL;

                        if (string.IsNullOrEmpty(PL.PlAddress))
                        {
                            string plAddress = PL.PlAddress.ToString();

                            if (stream.ProtocolDataUnit.Length >= 9)
                            {
                                // Reads protocol data unit bytes 8 and 9 as a big-endian 16-bit
                                // address, for the event log only.
                                plAddress = ((stream.ProtocolDataUnit[8] << 8) | stream.ProtocolDataUnit[9]).ToString();
                            }

                            eventLogComplements.StationNumber = plAddress;
                        }
                    }

                    // If the request is a read request
                    var modbusResponse = lacbusRtuMsg.ModbusRtuMsg as IModbusMessage;
                    stream = (IModbusMessage)lacbusRtuMsg.ModbusRtuMsg;

                    // Only read input registers (4) is handled. Every other function code is
                    // logged and rejected as `Errorfunction`.
                    const ushort READ_INPUT_REGISTERS_FUNCTION_CODE = 4;
                    switch (modbusResponse.FunctionCode)
                    {
                        case READ_INPUT_REGISTERS_FUNCTION_CODE:
                            if (DecodeMessage(out decodeError, request, false, true) == 0)
                            {
                                var _response = (ReadHoldingInputRegistersResponse)lacbusRtuMsg.ModbusRtuMsg;
                                eventLogComplements.StationNumber = lacbusRtuMsg.PlConnectedObject.PlAddress.ToString();

                                // Byte 6 of the protocol data unit is taken as the UI letter that
                                // picks the log line. Letters other than I, C, H, K and P are
                                // accepted without a reception log.
                                char _id = BitConverter.ToChar(new byte[] { stream.ProtocolDataUnit[6], 0 }, 0);

                                const int HEADER_SIZE = 3;
                                // Drops the 3 header bytes of the frame, so the log shows only the
                                // register data.
                                byte[] newStream = new byte[stream.MessageFrame.Length - HEADER_SIZE];
                                Array.Copy(stream.MessageFrame, HEADER_SIZE, newStream, 0, newStream.Length);

                                switch (_id)
                                {
                                    // depending on the UI, you get different string messages.
                                    case 'I':
                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("{0}\t[LACBUS]\tReception UI I: {1}", enteteLog, ConvertToHex(newStream)), "Equipement", SeverityLevel.Information, eventLogComplements);
                                        break;
                                    case 'C':
                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("{0}\t[LACBUS]\tReception UI C: {1}", enteteLog, ConvertToHex(newStream)), "Equipement", SeverityLevel.Information, eventLogComplements);
                                        break;
                                    case 'H':
                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("{0}\t[LACBUS]\tReception UI H: {1}", enteteLog, ConvertToHex(newStream)), "Equipement", SeverityLevel.Information, eventLogComplements);
                                        break;
                                    case 'K':
                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("{0}\t[LACBUS]\tReception UI K: {1}", enteteLog, ConvertToHex(newStream)), "Equipement", SeverityLevel.Information, eventLogComplements);
                                        break;
                                    case 'P':
                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, String.Format("{0}\t[LACBUS]\tReception UI P: {1}", enteteLog, ConvertToHex(newStream)), "Equipement", SeverityLevel.Information, eventLogComplements);
                                        break;
                                }
                            }
                            else
                            {
                                var logMessage = String.Format(CultureInfo.InvariantCulture, "{1}\tError decoding the frame: {0}", ConvertToHex(stream.MessageFrame), lacbusRtuMsg.PlConnectedObject.PlAddress);
                                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, logMessage, "Equipement", SeverityLevel.Information);
                                // `response` is a local object. The error fields set here do not
                                // reach the caller, who only gets false.
                                response.TypeReponse = LacbusRtuMsg.ResponseType.Error;
                                response.TypeErreur = LacbusRtuMsg.ErrorType.Errorlacbus;
                                response.ModbusRtuMsg = modbusResponse;

                                return false;
                            }
                            break;

                        default:
                            var logMessa = String.Format(CultureInfo.InvariantCulture, "{2}\tFunction code not supported {0} : {1}", modbusResponse.FunctionCode, ConvertToHex(stream.MessageFrame), lacbusRtuMsg.PlConnectedObject.PlAddress);
                            LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, logMessa, "Equipement", SeverityLevel.Information);
                            response.TypeReponse = LacbusRtuMsg.ResponseType.Error;
                            response.TypeErreur = LacbusRtuMsg.ErrorType.Errorfunction;
                            response.ModbusRtuMsg = modbusResponse;

                            return false;
                    }

                    errCode = decodeError;

                    if (PL != null)
                    {
                        // Copies the address back to the stored equipment entry after a successful
                        // decode.
                        PL.PlAddress = lacbusRtuMsg.PlConnectedObject.PlAddress;
                    }

                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged to the debug file and turned into false. They never
                // propagate to `ReadInformations`.
                var message = String.Format(CultureInfo.InvariantCulture, "{1}\tException when decoding Lacbus {0}", ex.Message, lacbusRtuMsg.PlConnectedObject.PlAddress);
                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, message, "DebugFile", SeverityLevel.Information);
                return false;
            }
        }

        #endregion Methods

        #region Events

        /// <summary>
        /// Handles the Receive event of the Server control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Galdabex.Lansario.Framework.Modbus.Device.ReceiveDataEventArgs"/> instance containing the event data.</param>
        private void OnReceivedDataFromPlHandler(object sender, ReceiveDataEventArgs e)
        {
            OnReceivedDataFromPl(e);
        }

        /// <summary>
        /// Handles the PlConnected event of the Slave control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Galdabex.Lansario.Framework.Modbus.Device.TcpConnectionEventArgs"/> instance containing the event data.</param>
        private void OnPlConnectedHandler(object sender, TcpConnectionEventArgs e)
        {
            OnPlConnected(e);
        }

        /// <summary>
        /// Handles the PlDisconnected event of the Slave control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Galdabex.Lansario.Framework.Modbus.Device.TcpConnectionEventArgs"/> instance containing the event data.</param>
        private void OnPlDisconnectedHandler(object sender, TcpConnectionEventArgs e)
        {
            OnPlDisconnected(e);
        }

        /// <summary>
        /// Handles the Receive event of the Server control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Galdabex.Lansario.Framework.Modbus.Device.ReceiveDataEventArgs"/> instance containing the event data.</param>
        private void OnReceivedDataFromPlSecuredHandler(object sender, ReceiveDataEventArgs e)
        {
            OnReceivedDataFromPlSecured(e);
        }

        /// <summary>
        /// Handles the PlConnected event of the Slave control, for secured devices.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Galdabex.Lansario.Framework.Modbus.Device.TcpConnectionEventArgs"/> instance containing the event data.</param>
        private void OnPlConnectedSecuredHandler(object sender, TcpConnectionEventArgs e)
        {
            OnPlConnected(e);
        }

        /// <summary>
        /// Handles the PlDisconnected event of the Slave control, for secured devices.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Galdabex.Lansario.Framework.Modbus.Device.TcpConnectionEventArgs"/> instance containing the event data.</param>
        private void OnPlDisconnectedSecuredHandler(object sender, TcpConnectionEventArgs e)
        {
            OnPlDisconnected(e);
        }
        #endregion Events
    }

    /// <summary>
    /// Event data for a received message. It holds a read-only view of the byte array and a size
    /// that is stored as given.
    /// </summary>
    public class RvcMsgEventArgs : EventArgs
    {
        private ReadOnlyCollection<byte> m_Data;
        private int m_Size;

        public ReadOnlyCollection<byte> Data
        {
            get { return m_Data; }
        }
        public int Size
        {
            get { return m_Size; }
        }

        public RvcMsgEventArgs(byte[] data, int size)
        {
            // `ReadOnlyCollection` wraps the caller's array rather than copying it, so later
            // changes to the array show through `Data`.
            m_Data = new ReadOnlyCollection<byte>(data);
            // `Size` is not checked against `data.Length`. Readers should rely on it only as far
            // as the sender set it correctly.
            m_Size = size;
        }
    }
}
