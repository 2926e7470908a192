/*
 * Runs one outgoing call to a field equipment over Modbus TCP, optionally wrapped in TLS. The call
 * reads the equipment's control table, checks the protocol and the equipment's identity,
 * authenticates, optionally sends a command, reads pending information blocks and ends with a
 * setup write. Both public entry points feed one private routine and differ only in the target IP,
 * the functional action byte, the UI kind and the control-table offset. Per-equipment TCP clients
 * and transaction ids live in shared dictionaries keyed by equipment address, and PlConnectedList,
 * guarded by m_PlConnectedDicLock, tracks active sessions and caps them at NbMaxConnections.
 * Results go out through the connection, disconnection and RaiseRvcMsgTeleEvent events, and the
 * routine returns true on any failure.
 */
using Galdabex.Lansario.Application.Cooperate.DataTransfer.Services;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.Common.Events;
using Galdabex.Lansario.Framework.CommunicationProtocol;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.LacbusPcMessage;
using Galdabex.Lansario.Framework.Modbus.Data;
using Galdabex.Lansario.Framework.Modbus.Device;
using Galdabex.Lansario.Framework.Modbus.Message;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
namespace Galdabex.Lansario.Framework.ComIpManager
{
    public partial class ComIpMng
    {
        /// <summary>
        /// Configuration call: always dials IpAdress1 and uses functional action 0x01, P UIs and
        /// control-table offset 16. Returns true when the call failed or could not start, false
        /// only when one full pass ends with no error. A null PLinfos is passed through unchanged
        /// and the shared routine then returns true without touching the network.
        /// </summary>
        public bool StartConfigurationRequest(InitComIp PLinfos, bool firstSend, bool isDefaultPL, int nbFrameTry, string certificatPath, bool authBySerialNumber)
        {
            // action fonctionnelle 01 (configuration), lecture des UI P (table de controle, octets 16-19)
            return StartParameterRequest(PLinfos, PLinfos == null ? null : PLinfos.IpAdress1, firstSend, isDefaultPL, nbFrameTry, certificatPath, authBySerialNumber, 0x01, "P", 16);
        }

        /// <summary>
        /// Operating-parameter call: functional action 02 on the first send, then the K UIs
        /// (control table bytes 6-9), on the link given by linkNumber. Returns true on failure.
        /// </summary>
        public bool StartExploitationRequest(string plAddress, InitComIp PLinfos, bool isDefaultPL, bool firstSend, int linkNumber, bool authBySerialNumber, bool? needSecuredAuth, string certificatPath, string certificatPassword, int nbFrameTry)
        {
            // Link 0 selects IpAdress1 and any other link number selects IpAdress2. A null PLinfos
            // gives a null address, and the shared routine returns true at once. Functional action
            // 0x02, kind "K" and offset 6 are the only values that differ from the configuration
            // call.
            return StartParameterRequest(PLinfos, PLinfos == null ? null : (linkNumber == 0 ? PLinfos.IpAdress1 : PLinfos.IpAdress2), firstSend, isDefaultPL, nbFrameTry, certificatPath, authBySerialNumber, 0x02, "K", 6);
        }

        /// <summary>
        /// Shared body of both calls. It loops over connection attempts until one pass runs its
        /// whole sequence, the attempt budget reaches zero or a stop is requested. The sequence is:
        /// connect, TLS, read the control table, detect the protocol, check identity, authenticate,
        /// first-send command, read information blocks, setup write, close. functionalAction is
        /// only used in the first-send command. kindOfUi is passed to ReadInformations, and
        /// tableOffset says where the next block address and count sit in the control table.
        /// </summary>
        private bool StartParameterRequest(InitComIp PLinfos, string ipAdress, bool firstSend, bool isDefaultPL, int nbFrameTry, string certificatPath, bool authBySerialNumber, byte functionalAction, string kindOfUi, int tableOffset)
        {
            // Filled as an out value by ReadInformations and not read again here.
            int pcAddress = 0;
            List<LacbusRtuMsg> receptionLcb = new List<LacbusRtuMsg>();
            List<LacbusRtuMsg> retour = new List<LacbusRtuMsg>();
            bool hasError = false;
            // Starts at 3 but is always overwritten with the attempt budget before use. It only
            // serves as the total in the attempt log line and as an argument to the control-table
            // reads.
            int nbAttempts = 3;
            int nbPlConfigs = 3;
            TcpClient cli = null;
            UInt16 transactionId = 0;
            // 502 is the standard Modbus TCP port. It is replaced below by the equipment's
            // configured port or by a port given in the address.
            int SocketPort = 502;
            // Local IP used in log prefixes until a connection exists. After that it becomes the
            // socket's local endpoint, including its port.
            string myIpAddress = GetIP();
            bool errorReadControlTable = false;
            EventLogComplements eventLogComplements = new EventLogComplements();
            // With no equipment description nothing can be dialed, so the else branch simply
            // reports failure.
            if (PLinfos != null)
            {
                string TargetAddress = ipAdress;
                eventLogComplements.StationNumber = PLinfos.SiteNumber.ToString();
                string TargetPort = string.Empty;
                var IpAdressPort = ipAdress.Split(':');
                if (IpAdressPort.Count() > 1)
                {
                    TargetPort = IpAdressPort[1];
                }
                TargetAddress = IpAdressPort[0];

                string InformationAddress = PLinfos.Address;
                // Address is read as slash-separated fields. Fields 1 and 2 are the two
                // identification codes that are later compared with the control table. For
                // "12/345/678" the codes are 345 and 678. With fewer than three fields, or with
                // fields that do not parse, both codes stay 0.
                string[] addressInfo = InformationAddress.Split('/');
                int addressInt1 = 0;
                int addressInt2 = 0;
                if (addressInfo.Length >= 3)
                {
                    int.TryParse(addressInfo[1], out addressInt1);
                    int.TryParse(addressInfo[2], out addressInt2);
                }

                // The secured port is used only when Security is exactly true; false and null both
                // fall back to Port. A valid numeric port in the target string overrides either
                // choice, while an empty or non-numeric suffix keeps the configured port.
                SocketPort = (PLinfos.Security == true) ? PLinfos.PortSecured : PLinfos.Port;
                if (!string.IsNullOrEmpty(TargetPort) && Int32.TryParse(TargetPort, out int val))
                {
                    SocketPort = val;
                }
                // Register addresses of the mailbox used to request the control table (send) and
                // to re-read it between information blocks (receive). They default to the PC 1
                // pair.
                ushort adressSendMess = 32000;
                ushort adressReceiveMess = 32100;

                // An equipment that failed on its previous call gets a single attempt. Otherwise
                // the budget is NbMaxRetries1 + 1, so NbMaxRetries1 = 2 gives three attempts. A
                // budget of 0 or less skips the loop, and the call returns true after clearing the
                // dictionaries.
                if (isDefaultPL)
                {
                    nbPlConfigs = 1;
                    string msg = string.Format("The equipment {0} was in default on the previous call, the number of callback attempts is set to {1}", PLinfos.SiteNumber, nbPlConfigs);
                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "DebugFile", SeverityLevel.DEBUG);
                }
                else
                {
                    nbPlConfigs = PLinfos.NbMaxRetries1 + 1;
                    string msg = string.Format("The equipment {0} was not in default on the previous call, the number of callback attempts is set to {1}", PLinfos.SiteNumber, nbPlConfigs);
                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, msg, "DebugFile", SeverityLevel.DEBUG);
                }
                // Keeps the starting budget, because nbPlConfigs is decremented as attempts fail.
                // The attempt log line computes its counter from both values: with a budget of 3
                // and nbPlConfigs at 2, it prints "2/3".
                nbAttempts = nbPlConfigs;
                // Each PC number from 1 to 4 gets its own pair of mailboxes, 200 registers apart,
                // so that several PCs can call the same equipment without sharing mailboxes. Any
                // other PcNumber keeps the PC 1 pair.
                switch (PLinfos.PcNumber)
                {
                    case 1:
                        adressSendMess = 32000;
                        adressReceiveMess = 32100;
                        break;
                    case 2:
                        adressSendMess = 32200;
                        adressReceiveMess = 32300;
                        break;
                    case 3:
                        adressSendMess = 32400;
                        adressReceiveMess = 32500;
                        break;
                    case 4:
                        adressSendMess = 32600;
                        adressReceiveMess = 32700;
                        break;
                }

                // Low and high bytes of the site number as BitConverter lays them out. On a
                // little-endian machine, site 300 (0x012C) gives LSB 0x2C and MSB 0x01. Both are
                // written MSB first in the command frames below.
                byte SiteNumberLSB = BitConverter.GetBytes(PLinfos.SiteNumber)[0];
                byte SiteNumberMSB = BitConverter.GetBytes(PLinfos.SiteNumber)[1];
                // Session record for this call, keyed by the raw target string (host with optional
                // port) together with the equipment address.
                var newConnectedPl = new PlConnectedObject(ipAdress);
                newConnectedPl.PlAddress = PLinfos.Address; 
                bool isPlAlreadyConnected = false;
                // Despite its name, the flag is true only when no session with the same address
                // and endpoint is listed and the list is still below NbMaxConnections. It
                // therefore means the call may proceed. The check happens under the lock, but the
                // session is added only after the connection succeeds, so the check and the add
                // are not one atomic step.
                lock (m_PlConnectedDicLock)
                {
                    isPlAlreadyConnected = PlConnectedList.FirstOrDefault(x => x.PlAddress == newConnectedPl.PlAddress && x.EndPoint == newConnectedPl.EndPoint) == null &&
                        PlConnectedList.Count < NbMaxConnections;
                }
                if (isPlAlreadyConnected)
                {
                    // Each failed step decrements nbPlConfigs and sets hasError, and then the loop
                    // tries again. A successful or fatal pass returns from inside the loop. An
                    // identity mismatch sets nbPlConfigs to 0 so that no further attempt is made.
                    while (!IsStopDmd && nbPlConfigs > 0)
                    {
                        // Per-attempt state is reset so that errors from the previous attempt do
                        // not skip steps in this one.
                        hasError = false;
                        errorReadControlTable = false;
                        cli = null;
                        try
                        {
                            // Attempt to connect
                            string attempt = string.Format("Attempt to connect to equipment {0}: {1}/{2}", newConnectedPl.PlAddress.ToString(), nbAttempts - nbPlConfigs + 1, nbAttempts);
                            Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, attempt, "DebugFile", SeverityLevel.DEBUG);
                            // A client already stored for this equipment address is reused instead
                            // of opening a new socket. The dictionary is keyed by address only,
                            // not by target endpoint.
                            lock (m_TCPDictionnaryDicLock)
                            {
                                if (m_TCPDictionary.ContainsKey(PLinfos.Address))
                                {
                                    // Ip Address already exist, get tcp connection for this equipment
                                    cli = m_TCPDictionary[PLinfos.Address];
                                }
                            }
                            if (cli == null)
                            {
                                // Create a new connection
                                string Text;
                                // Identification by serial number logs the serial number in place
                                // of the address, and the connection-timeout messages below do the
                                // same.
                                if (!authBySerialNumber)
                                {
                                    Text = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tAttempt of outgoing connection to equipment '{3}'", myIpAddress, TargetAddress, SocketPort, PLinfos.Address);
                                }
                                else
                                {
                                    Text = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tAttempt of outgoing connection to equipment '{3}'", myIpAddress, TargetAddress, SocketPort, PLinfos.SerialNumber);
                                }
                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, Text, "Equipement", SeverityLevel.INFO);
                                TimeSpan timeout = TimeSpan.FromMilliseconds(m_TimeOutToConnect);
                                cli = new TcpClient();
                                // BeginConnect is combined with a wait on its handle to bound the
                                // connect time by m_TimeOutToConnect, which TcpClient does not
                                // offer directly.
                                IAsyncResult result = cli.BeginConnect(TargetAddress, SocketPort, null, null);
                                WaitHandle wh = result.AsyncWaitHandle;
                                try
                                {
                                    // On timeout the socket is closed and a TimeoutException is
                                    // thrown. The outer catch then counts the attempt, clears the
                                    // dictionaries and lets the loop retry.
                                    if (!result.AsyncWaitHandle.WaitOne(timeout, false))
                                    {
                                        cli.Close();
                                        if (!authBySerialNumber)
                                        {
                                            Text = string.Format("<{1}_to_{2}:{3}>\t[TCP/IP]\tOutgoing connection attempt to equipment '{0}' timed out", InformationAddress, myIpAddress, TargetAddress, SocketPort);
                                        }
                                        else
                                        {
                                            Text = string.Format("<{1}_to_{2}:{3}>\t[TCP/IP]\tOutgoing connection attempt to equipment '{0}' timed out", PLinfos.SerialNumber, myIpAddress, TargetAddress, SocketPort);
                                        }
                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, Text, "Equipement", SeverityLevel.INFO);
                                        throw new TimeoutException();
                                    }
                                    // EndConnect completes the connection and rethrows any connect
                                    // error, such as a refused connection, which also reaches the
                                    // outer catch.
                                    cli.EndConnect(result);
                                }
                                finally
                                {
                                    // The wait handle is released whether the connect succeeded,
                                    // timed out or threw.
                                    wh.Close();
                                }
                                // The send and receive timeouts are both set from
                                // m_TimeoutReceiveData, so they bound every later Modbus exchange
                                // on this socket.
                                cli.ReceiveTimeout = m_TimeoutReceiveData;
                                cli.SendTimeout = m_TimeoutReceiveData;
                                string mesage = string.Format("{0}\tCreating the TcpClient with TimeOut: {1} ms", newConnectedPl.PlAddress, m_TimeoutReceiveData);
                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, mesage, "DebugFile", SeverityLevel.DEBUG);
                                // The new client is stored so that a concurrent or later call for
                                // the same address can find it.
                                AddTCPDictionary(PLinfos.Address, cli);
                            }
                            // Makes sure a transaction id entry exists for this equipment,
                            // starting at 0 when absent. An existing entry is read and kept.
                            lock (m_TransactionIdDictionnaryDicLock)
                            {
                                if (m_TransactionIdDictionary.ContainsKey(PLinfos.Address))
                                {
                                    // Ip Address already exist, get transaction id for this equipment
                                    transactionId = m_TransactionIdDictionary[PLinfos.Address];
                                }
                                else
                                {
                                    transactionId = 0;
                                    AddTransactionIdDictionary(PLinfos.Address, transactionId);
                                }
                            }
                            // The using block disposes the client when the attempt ends, whether
                            // by return, by continue or by falling through to the failure lines
                            // after it.
                            using (cli)
                            {
                                // A reused client may have been closed by another call. In that
                                // case the connected branch is skipped and the attempt counts as
                                // failed.
                                if (cli.Client != null && cli.Connected)
                                {
                                    // From here on the log prefix shows the real local endpoint,
                                    // with its port, instead of the bare local IP.
                                    myIpAddress = cli.Client.LocalEndPoint.ToString();
                                    string ExternalTextPrefix = string.Format("<{0}_to_{1}:{2}>", myIpAddress, TargetAddress, SocketPort);
                                    string ExternalText = string.Format("{0}\t[TCP/IP]\tOutgoing connection accepted by the remote", ExternalTextPrefix);
                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ExternalText, "Equipement", SeverityLevel.INFO);
                                    try
                                    {
                                        // Stays null on a plain connection, and
                                        // ModbusIpMaster.CreateIp then receives null for the
                                        // stream.
                                        SslStream secureStream = null;
                                        if (PLinfos.Security == true)
                                        {
                                            string plLabel = string.Empty;
                                            try
                                            {
                                                plLabel = PLinfos.SiteLabel;
                                                // Always true here, because secureStream was just
                                                // set to null.
                                                if (secureStream == null)
                                                {
                                                    // Wraps the socket stream and closes it when the
                                                    // SslStream is closed. The server certificate is
                                                    // judged by
                                                    // ServerCertificateValidationCallbackHandler.
                                                    secureStream = new SslStream(
                                                        cli.GetStream(),
                                                        false,
                                                        new RemoteCertificateValidationCallback(ServerCertificateValidationCallbackHandler));
                                                    // The client certificate comes from the local
                                                    // machine store via certificatPath and is presented
                                                    // during the handshake.
                                                    X509Certificate2 certificate = CertificateManager.GetApplicationCertificate(CertificateBank.LocalMachine, certificatPath);
                                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tCertificate presented: {3}", myIpAddress, TargetAddress, SocketPort, certificate.SubjectName.Name), "Equipement", SeverityLevel.INFO);
                                                    X509Certificate2Collection certificates = new X509Certificate2Collection();
                                                    certificates.Add(certificate);
                                                    // Mutual TLS handshake restricted to TLS 1.2 with
                                                    // certificate revocation checking. TargetAddress is
                                                    // the name the server certificate is checked
                                                    // against.
                                                    secureStream.AuthenticateAsClient(TargetAddress, certificates, SslProtocols.Tls12, true);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed handshake costs one attempt. The stream
                                                // and socket are closed and the equipment's
                                                // dictionary entries are dropped, so the next
                                                // attempt opens a fresh connection.
                                                nbPlConfigs--; hasError = true;
                                                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed", plLabel), "Equipement", SeverityLevel.ERROR);
                                                lock (m_PlConnectedDicLock) { PlConnectedList.Remove(newConnectedPl); }
                                                if (secureStream != null)
                                                {
                                                    secureStream.Close();
                                                    secureStream.Dispose();
                                                    secureStream = null;
                                                }
                                                if (cli != null && cli.Client != null)
                                                {
                                                    cli.Close();
                                                    // Entries are removed only once the socket reports
                                                    // closed. If it still reports connected, the stored
                                                    // client stays in place and is reused by the next
                                                    // attempt.
                                                    if (cli.Client == null || !cli.Connected)
                                                    {
                                                        RemoveTCPDictionary(newConnectedPl.PlAddress);
                                                        RemoveTransactionIdDictionary(newConnectedPl.PlAddress);
                                                    }
                                                }
                                                // Moves to the next attempt. The enclosing using
                                                // still disposes the client.
                                                continue;
                                            }
                                        }
                                        // Every Modbus exchange below goes through this master,
                                        // over TLS when secureStream is set. nbFrameTry sets how
                                        // many times the transport retries each frame.
                                        ModbusIpMaster master = ModbusIpMaster.CreateIp(cli, secureStream);
                                        master.Transport.Retries = nbFrameTry;
                                        #region CONNEXION PL
                                        // The connection event and the list entry come after
                                        // transport setup, so listeners only see sessions that
                                        // reached the protocol stage.
                                        if (S500ConnectionEvent != null)
                                            S500ConnectionEvent(this, new GenericEventArgs<PlConnectedObject>(newConnectedPl));
                                        lock (m_PlConnectedDicLock)
                                        {
                                            PlConnectedList.Add(newConnectedPl);
                                        }
                                        #endregion
                                        Byte PLun;
                                        UInt16 startAddress = 16;
                                        // Modbus unit id for the first request. Site numbers above
                                        // MAX_PL_NUMBER are reduced modulo MODULO_PL_NUMBER and
                                        // the low byte is kept. Otherwise the number is parsed
                                        // into a byte, which throws for values above 255; that
                                        // exception reaches the catch that ends the call.
                                        if (PLinfos.SiteNumber > MAX_PL_NUMBER) PLun = BitConverter.GetBytes(PLinfos.SiteNumber % MODULO_PL_NUMBER)[0];
                                        else PLun = Byte.Parse((PLinfos.SiteNumber).ToString());
                                        ReadHoldingInputRegistersResponse response = new ReadHoldingInputRegistersResponse();
                                        string trame = "";
                                        // hasError is always false at this point, so the read is
                                        // skipped only when a stop has been requested.
                                        if (!hasError && !m_StopDmd)
                                        {
                                            try
                                            {
                                                // Reads the control table through the send mailbox.
                                                // Its bytes drive protocol detection, identity
                                                // checks, the challenge key and the
                                                // information-block loop.
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\t[LACBUS]\tSend request for control table (@{0})", adressSendMess, ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                                // In simulation mode, reads hold m_PlReadDicLock, so
                                                // all calls sharing that lock perform them one at a
                                                // time. Outside simulation mode no lock is taken.
                                                if (IsSimulationModeActivated)
                                                {
                                                    lock (m_PlReadDicLock)
                                                    {
                                                        response = master.ReadHoldingInputRegisters(PLun, adressSendMess, startAddress, nbAttempts, String.Empty, 0, 0, PLinfos.SiteNumber, ExternalTextPrefix);
                                                    }
                                                }
                                                else
                                                {
                                                    response = master.ReadHoldingInputRegisters(PLun, adressSendMess, startAddress, nbAttempts, String.Empty, 0, 0, PLinfos.SiteNumber, ExternalTextPrefix);
                                                }

                                                // The unit id is replaced with the one carried in
                                                // the first register of the table, reduced by the
                                                // same modulo rule, and all later frames use it.
                                                if (response.Data[0] > MAX_PL_NUMBER) PLun = BitConverter.GetBytes(response.Data[0] % MODULO_PL_NUMBER)[0];
                                                else PLun = BitConverter.GetBytes(response.Data[0])[0];

                                                // trame keeps the table as an uppercase hex string,
                                                // two characters per byte. It is logged and later
                                                // parsed again to find block addresses.
                                                for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
                                                {
                                                    trame += response.Data.NetworkBytes[i].ToString("X2");
                                                }
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\t[LACBUS]\tReception of control table: {0}", trame, ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                            }
                                            catch (Exception ex)
                                            {
                                                nbPlConfigs--; hasError = true;
                                                // An IOException, such as a receive timeout, marks
                                                // errorReadControlTable. That flag later forces the
                                                // setup write and a failed result. Any other
                                                // exception only counts as a failed attempt.
                                                if (ex is IOException)
                                                {
                                                    string commFailure = string.Format("{0}\t[LACBUS]\tEquipment {1} did not send its control table in due time", ExternalTextPrefix, PLinfos.Address);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, commFailure, "Equipement", SeverityLevel.INFO);
                                                    errorReadControlTable = true;
                                                }
                                                else
                                                {
                                                    string message = string.Format("{0}\t[LACBUS]\tError reading control table", ExternalTextPrefix);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, message, "Equipement", SeverityLevel.INFO);
                                                }
                                            }
                                        }
                                        #region LACBUS CODEC DETECT
                                        // Bit 0 (least significant) of the byte at position 14 of
                                        // the table tells the two protocols apart: set means
                                        // LACBUS-RTU, clear means SOFBUS. A clear bit fails the
                                        // attempt.
                                        if (!hasError && !m_StopDmd && !errorReadControlTable)
                                        {
                                            byte b1 = new BitStream(response.Data.NetworkBytes).ReadByte(14);
                                            BitArray b1bar = new BitArray(new byte[] { b1 });
                                            if (!b1bar[0]) //0: SOF/BUS, 1:LACBUS
                                            {
                                                nbPlConfigs--; hasError = true;
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\t[LACBUS]\tProtocol detection KO: the protocol used is SOFBUS not LACBUS-RTU", ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                            }
                                            else
                                            {
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\t[LACBUS]\tProtocol detection OK : LACBUS-RTU", ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                            }
                                        }
                                        #endregion
                                        #region VERIFICATION ADRESSE & SERIALNUMBER PL
                                        if (!hasError && !m_StopDmd && !errorReadControlTable)
                                        {
                                            // The identity check compares either the serial number
                                            // or the site number plus the two identification codes
                                            // taken from Address.
                                            if (authBySerialNumber)
                                            {
                                                // An equipment of undefined type cannot be checked
                                                // by serial number. The code only logs this and goes
                                                // on as if the identity were accepted.
                                                if (PLinfos.Type != EquipmentType.LACBUS_SOFBUS_UNDEFINED)
                                                {
                                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Communication\t{0}\tIdentification by serial number requested", PLinfos.SiteNumber), "DebugFile", SeverityLevel.INFO);
                                                    int serialNumberOffset = 21;
                                                    // The serial number is the 32-bit value at position
                                                    // 21 of the control table.
                                                    UInt32 PLserialNumber = new BitStream(response.Data.NetworkBytes).ReadUInt32(serialNumberOffset);
                                                    if (PLserialNumber != PLinfos.SerialNumber)
                                                    {
                                                        nbPlConfigs--; hasError = true;
                                                        string informationLevelFieldInfo2 = string.Format("Communication\t{2}\tThe expected serial number is {0} but the received one is {1}", PLinfos.SerialNumber, PLserialNumber, PLinfos.SiteNumber);
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo2, "Equipement", SeverityLevel.WARN);

                                                        // A mismatch means another equipment answered, so
                                                        // the budget is zeroed after the decrement and the
                                                        // loop ends once this pass finishes.
                                                        nbPlConfigs = 0; // Never go back with this PL because it is an other one
                                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Call to an unknown equipment", "Equipement", SeverityLevel.INFO);
                                                        string informationLevelFieldInfo3 = string.Format("Communication\t{0}\tUnrecognized equipment '{1}' ('{2}').", PLserialNumber, PLinfos.SiteLabel, PLinfos.SerialNumber);
                                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo3, "Equipement", SeverityLevel.WARN);
                                                    }
                                                    else
                                                    {
                                                        LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Serial number detection: " + PLserialNumber.ToString(), "DebugFile", SeverityLevel.INFO);
                                                    }
                                                }
                                                else
                                                {
                                                    string informationLevelFieldInfo = string.Format("<{0}_to_{1}:{2}>\t[LACBUS]\tCan not identify by serial number", myIpAddress, TargetAddress, SocketPort);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo, "Equipement", SeverityLevel.INFO);
                                                }
                                            }
                                            else
                                            {
                                                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Communication\t{0}\tIdentification by address requested", PLinfos.SiteNumber), "DebugFile", SeverityLevel.INFO);
                                                int adressOffset = 0;
                                                // The site number is the 16-bit value at the start
                                                // of the table. The two identification codes are
                                                // big-endian words at bytes 26-27 and 28-29. For
                                                // example, bytes 0x01 and 0x59 give 0x0159 = 345.
                                                int PLsiteNumber = new BitStream(response.Data.NetworkBytes).ReadUInt16(adressOffset);
                                                UInt16 PLaddressInt1 = (UInt16)(response.Data.NetworkBytes[26 + 1] | response.Data.NetworkBytes[26] << 8);
                                                UInt16 PLaddressInt2 = (UInt16)(response.Data.NetworkBytes[28 + 1] | response.Data.NetworkBytes[28] << 8);
                                                bool verifOK = false;
                                                // Checks run in order, and only the first mismatch
                                                // is logged: site number, then code 1, then code 2.
                                                // All three must match for verifOK to become true.
                                                if (PLsiteNumber != PLinfos.SiteNumber)
                                                {
                                                    string informationLevelFieldInfo2 = string.Format("Communication\t{0}\tThe expected site number is {0} but the received one is {1}", PLinfos.SiteNumber, PLsiteNumber);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo2, "Equipement", SeverityLevel.WARN);
                                                }
                                                else if (addressInt1 != PLaddressInt1)
                                                {
                                                    string informationLevelFieldInfo2 = string.Format("Communication\t{2}\tThe expected identification code 1 is {0} but the received one is {1}", addressInt1, PLaddressInt1, PLinfos.SiteNumber);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo2, "Equipement", SeverityLevel.WARN);
                                                }
                                                else if (addressInt2 != PLaddressInt2)
                                                {
                                                    string informationLevelFieldInfo2 = string.Format("Communication\t{2}\tThe expected identification code 2 is {0} but the received one is {1}", addressInt2, PLaddressInt2, PLinfos.SiteNumber);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo2, "Equipement", SeverityLevel.WARN);
                                                }
                                                else
                                                {
                                                    verifOK = true;
                                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Site number detection: " + PLsiteNumber.ToString(), "DebugFile", SeverityLevel.INFO);
                                                }

                                                if (!verifOK)
                                                {
                                                    nbPlConfigs--; hasError = true;
                                                    // As with a serial-number mismatch, the budget is
                                                    // zeroed so that this equipment is not called again
                                                    // in this run.
                                                    nbPlConfigs = 0; // Never go back with this PL because it is an other one
                                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Call to an unknown equipment", "Equipement", SeverityLevel.INFO);
                                                    string informationLevelFieldInfo3 = string.Format("Communication\t'{0}/{1}/{2}'\tUnrecognized equipment '{3}' ('{4}').", PLsiteNumber, PLaddressInt1, PLaddressInt2, PLinfos.SiteLabel, PLinfos.Address);
                                                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldInfo3, "Equipement", SeverityLevel.WARN);
                                                }
                                            }
                                        }

                                        #endregion

                                        Boolean AuthenticationPwd = PLinfos.AuthenticationPwd;
                                        Boolean AuthenticationChallenge = PLinfos.AuthenticationChallenge;

                                        #region WRITE TIME & PASS ON GATE SECOND & AUTHENTICATION
                                        // The password write and the challenge are independent.
                                        // When both flags are set, both run, and the challenge
                                        // runs even if the password write failed.
                                        if (!hasError && !m_StopDmd && !errorReadControlTable)
                                        {
                                            if (AuthenticationPwd)
                                            {
                                                string PlPass = PLinfos.Pwd;
                                                // The password is padded to 12 bytes with spaces
                                                // (32), and each character is cast to a byte, which
                                                // keeps its low 8 bits. A password longer than 12
                                                // characters would index past the buffer and end the
                                                // call through the catch that returns true.
                                                byte[] pass = new byte[] { 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32 };
                                                for (int i = 0; i < PlPass.Count(); i++) pass[i] = (byte)PlPass[i];
                                                // Each byte gets a fixed addend, cycling 3, 6, 4, 2,
                                                // 1, 5 across the 12 positions. The sum wraps modulo
                                                // 256, so 'a' (97) in position 0 becomes 100, and a
                                                // padding space in position 1 becomes 38.
                                                byte A = (byte)(pass[0] + 3);
                                                byte B = (byte)(pass[1] + 6);
                                                byte C = (byte)(pass[2] + 4);
                                                byte D = (byte)(pass[3] + 2);
                                                byte E = (byte)(pass[4] + 1);
                                                byte F = (byte)(pass[5] + 5);
                                                byte G = (byte)(pass[6] + 3);
                                                byte H = (byte)(pass[7] + 6);
                                                byte I = (byte)(pass[8] + 4);
                                                byte J = (byte)(pass[9] + 2);
                                                byte K = (byte)(pass[10] + 1);
                                                byte L = (byte)(pass[11] + 5);
                                                byte[] crc1 = new byte[] { A, B, C, D, E, F, G, H, I, J, K, L };
                                                // Raw Modbus frame: unit, function 0x10 (write
                                                // multiple registers), start register 0xF295, 6
                                                // registers, 12 data bytes. The 12 transformed bytes
                                                // follow.
                                                byte[] writePasswordBytes = new byte[] { PLun, 0x10, 0xF2, 0x95, 0, 6, 12 };
                                                List<byte> writingPass = new List<byte>();
                                                writingPass.AddRange(writePasswordBytes);
                                                writingPass.AddRange(crc1);
                                                IModbusMessage writeModbusRequest = ModbusMessageFactory.CreateModbusRequest(writingPass.ToArray());
                                                try
                                                {
                                                    // In simulation mode, writes hold m_PlWriteDicLock,
                                                    // which serializes them across calls. The challenge
                                                    // read below takes this same write lock.
                                                    if (IsSimulationModeActivated)
                                                    {
                                                        lock (m_PlWriteDicLock)
                                                        {
                                                            master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeModbusRequest);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeModbusRequest);
                                                    }

                                                    string dbg = string.Format("{0}\t[LACBUS]\tAuthentication OK", ExternalTextPrefix);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, dbg, "Equipement", SeverityLevel.INFO);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failed password write costs one attempt, and the
                                                    // later steps of this pass are skipped because of
                                                    // hasError.
                                                    hasError = true; nbPlConfigs--;
                                                    string informationLevelFieldText = string.Format("{0}\tOutgoing authentication failed.", ExternalTextPrefix);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldText, "Equipement", SeverityLevel.ERROR);
                                                    informationLevelFieldText = string.Format("{0}\t[LACBUS]\tAuthentication KO", ExternalTextPrefix);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldText, "Equipement", SeverityLevel.INFO);
                                                }
                                            }

                                            // The challenge runs only when a password is
                                            // configured, because the password is part of the key
                                            // material.
                                            if (AuthenticationChallenge && !String.IsNullOrEmpty(PLinfos.Pwd))
                                            {
                                                string SitePass = PLinfos.Pwd;
                                                int passLenght = SitePass.Length;
                                                byte[] pass;
                                                // The password is padded to an 8- or 16-byte block
                                                // with bytes equal to the pad length. A 5-character
                                                // password gives 8 bytes ending in three bytes of
                                                // value 3. An 8-character password fills the block
                                                // with no padding. A 10-character password gives 16
                                                // bytes ending in six bytes of value 6.
                                                if (passLenght <= 8)
                                                {
                                                    byte toFill = (byte)(8 - passLenght);
                                                    pass = new byte[] { toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill };
                                                }
                                                else
                                                {
                                                    byte toFill = (byte)(16 - passLenght);
                                                    pass = new byte[] { toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill, toFill };

                                                }
                                                for (int i = 0; i < passLenght; i++) pass[i] = (byte)SitePass[i];

                                                byte[] queryChallengeBytes = new byte[] { 0xA5, 0xF1, 0xE3, 0xC8, 0xD4, 0xB6, 0x12, 0x10, 0xA5, 0xC9, 0xE2, 0xCA, 0xFE, 0xBE, 0xC4, 0xE6 };
                                                // Read request built from raw bytes: the unit taken
                                                // from the control-table response, function 0x04
                                                // (read input registers), start register 0xF2F9 and
                                                // a count of 33, fetching the equipment's challenge.
                                                byte[] readChallengeBytes = new byte[] { response.SlaveAddress, 0x4, 0xF2, 0xF9, 0, 33 };

                                                List<byte> readingChallenge = new List<byte>();
                                                readingChallenge.AddRange(readChallengeBytes);
                                                IModbusMessage readModbusRequest = ModbusMessageFactory.CreateModbusRequest(readingChallenge.ToArray());
                                                try
                                                {
                                                    ReadHoldingInputRegistersResponse challengeResponse;
                                                    if (IsSimulationModeActivated)
                                                    {
                                                        lock (m_PlWriteDicLock)
                                                        {
                                                            challengeResponse = master.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(readModbusRequest);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        challengeResponse = master.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(readModbusRequest);
                                                    }

                                                    List<Byte> concatenation = new List<Byte>();
                                                    // The challenge payload is taken as the frame[4]
                                                    // bytes that start at index 5 of the response frame.
                                                    concatenation.AddRange(challengeResponse.MessageFrame.ToList().GetRange(5, challengeResponse.MessageFrame[4])); // cut the frame for only the Modbus
                                                    concatenation.Add(Convert.ToByte(':'));
                                                    // The key material is challenge ':'
                                                    // first-control-table-register ':' padded password
                                                    // ':'. The register bytes are reversed after
                                                    // BitConverter, which on a little-endian machine
                                                    // puts them in big-endian order.
                                                    concatenation.AddRange(BitConverter.GetBytes(response.Data[0]).Reverse());
                                                    concatenation.Add(Convert.ToByte(':'));
                                                    concatenation.AddRange(pass);
                                                    concatenation.Add(Convert.ToByte(':'));
                                                    // The MD5 digest of the key material is the Blowfish
                                                    // key. The fixed 16-byte block is encrypted with it
                                                    // in ECB mode, and the result is the answer sent
                                                    // back.
                                                    BlowFish blowfish = new BlowFish(MD5.Create().ComputeHash(concatenation.ToArray()));
                                                    byte[] encryptBytes = blowfish.Encrypt_ECB(queryChallengeBytes);
                                                    // Write request: unit, function 0x10, start register
                                                    // 0xF32B, 8 registers, 16 data bytes, followed by
                                                    // the encrypted block.
                                                    byte[] writeKeyChallengeBytes = new byte[] { response.SlaveAddress, 0x10, 0xF3, 0x2B, 0, 8, 16 };

                                                    List<byte> writingKey = new List<byte>();
                                                    writingKey.AddRange(writeKeyChallengeBytes);
                                                    writingKey.AddRange(encryptBytes);
                                                    IModbusMessage writeModbusRequest = ModbusMessageFactory.CreateModbusRequest(writingKey.ToArray());
                                                    try
                                                    {
                                                        if (IsSimulationModeActivated)
                                                        {
                                                            lock (m_PlWriteDicLock)
                                                            {
                                                                master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeModbusRequest);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeModbusRequest);
                                                        }

                                                        string dbg = string.Format("{0}\t[LACBUS]\tAuthentication OK", ExternalTextPrefix);
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, dbg, "Equipement", SeverityLevel.INFO);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A rejected answer and a failed challenge read are
                                                        // handled the same way: the attempt is counted, the
                                                        // exception text goes to the debug log, and the
                                                        // failure is logged.
                                                        nbPlConfigs--; hasError = true;
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed.", PLinfos.SiteNumber), "Equipement", SeverityLevel.ERROR);
                                                        string informationLevelFieldText = string.Format("{0}\t[LACBUS]\tAuthentication KO", ExternalTextPrefix);
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldText, "Equipement", SeverityLevel.INFO);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    nbPlConfigs--; hasError = true;
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tOutgoing authentication failed.", PLinfos.SiteNumber), "Equipement", SeverityLevel.ERROR);
                                                    string informationLevelFieldText = string.Format("{0}\t[LACBUS]\tAuthentication KO", ExternalTextPrefix);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelFieldText, "Equipement", SeverityLevel.INFO);
                                                }
                                            }
                                        }
                                        #endregion

                                        #region WRITE TIME & PASS ON GATE SECOND & AUTHENTICATION
                                        // They are default configuration and first send is requested 
                                        if (!hasError && !m_StopDmd && !errorReadControlTable)
                                        {
                                            // Sent only when firstSend is set. The 12-byte command
                                            // carries the site number (MSB first) and the
                                            // functionalAction byte, so configuration and
                                            // operating calls differ only in that last byte.
                                            if (firstSend)
                                            {
                                                byte[] write1 = new byte[] { 0x00, 0x06, SiteNumberMSB, SiteNumberLSB, 0x43, 0x00, 0x00, 0x00, 0x41, 0x00, 0x01, functionalAction }; //Sent if gateway in default	 
                                                BitStream wr1 = new BitStream(write1);
                                                string textMsg = string.Format("Sending setpoint to equipment n°{0} : {1}", PLinfos.SiteNumber, wr1.ToString().Replace("-", ""));
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, textMsg, "DebugFile", SeverityLevel.DEBUG);

                                                List<byte> InfoUiC = new List<byte>();
                                                // Writes the command through function 0x10 at
                                                // register 0x0BB8 (3000): 6 registers, 12 data
                                                // bytes.
                                                byte[] writeFirstMessageBytes = new byte[] { PLun, 0x10, 0x0B, 0xB8, 0x00, 0x06, 12 }; //to write the command
                                                InfoUiC.AddRange(writeFirstMessageBytes);
                                                InfoUiC.AddRange(write1);
                                                IModbusMessage WriteModbusRequest = ModbusMessageFactory.CreateModbusRequest(InfoUiC.ToArray());

                                                // The command is logged twice: first as the bare 12
                                                // bytes, then as the full Modbus frame at debug
                                                // level.
                                                BitStream wr2 = new BitStream(write1);
                                                string informationLevelField = string.Format("{1}\t[LACBUS]\tSending UI C: {0}", wr2.ToString().Replace("-", ""), ExternalTextPrefix);
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.INFO);

                                                wr2 = new BitStream(WriteModbusRequest.MessageFrame);
                                                informationLevelField = string.Format("{0}\t[MODBUS]\tTX: {1}", ExternalTextPrefix, wr2.ToString().Replace("-", ""));
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.DEBUG);
                                                try
                                                {
                                                    WriteMultipleRegistersResponse response2 = new WriteMultipleRegistersResponse();
                                                    if (IsSimulationModeActivated)
                                                    {
                                                        lock (m_PlWriteDicLock)
                                                        {
                                                            response2 = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(WriteModbusRequest);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        response2 = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(WriteModbusRequest);
                                                    }
                                                    wr2 = new BitStream(response2.MessageFrame);

                                                    informationLevelField = string.Format("{1}\t[MODBUS]\tRX: {0}", wr2.ToString().Replace("-", ""), ExternalTextPrefix);
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.DEBUG);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Only the exception message is logged. The failure
                                                    // still costs an attempt and skips the information
                                                    // reading and the normal setup write.
                                                    nbPlConfigs--; hasError = true;
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Error sending specific setpoint: " + ex.Message, "DebugFile", SeverityLevel.DEBUG);
                                                }
                                            }
                                        }
                                        #endregion
                                        #region READ PL INFOS

                                        #region READ PL time
                                        // The next block to read is described by two big-endian
                                        // words of the hex table: its register address at
                                        // tableOffset and its register count at tableOffset + 2,
                                        // which is 16/18 for configuration and 6/8 for operation.
                                        if (!hasError && !m_StopDmd && !errorReadControlTable)
                                        {
                                            BitStream bsResponse = new BitStream(trame);
                                            byte slave_address = response.SlaveAddress;
                                            UInt16 address = bsResponse.ReadUInt16(tableOffset);
                                            UInt16 numberOfAddress = bsResponse.ReadUInt16(tableOffset + 2);
                                            // Information blocks are read only when firstSend is
                                            // false. On a first send, the command above is the
                                            // whole exchange before the setup write.
                                            if (!firstSend)
                                            {
                                                // A zero address or a zero count ends the loop.
                                                // After each block the table is read again through
                                                // the receive mailbox, and the new address and count
                                                // decide whether another block follows.
                                                while (address != 0 && numberOfAddress != 0 && !hasError)
                                                {
                                                    LacbusRtuMsg dataReceiveFromPl = new LacbusRtuMsg();
                                                    try
                                                    {
                                                        // Each block decoded by ReadInformations is raised
                                                        // as its own message event. A null result is skipped
                                                        // without being treated as an error.
                                                        dataReceiveFromPl = ReadInformations(PLinfos, master, kindOfUi, slave_address, address, numberOfAddress, PLun, PLinfos.Address, 0, ExternalTextPrefix, out pcAddress);
                                                        if (dataReceiveFromPl != null && RaiseRvcMsgTeleEvent != null)
                                                            RaiseRvcMsgTeleEvent(this, new GenericEventArgs<LacbusRtuMsg>(dataReceiveFromPl));
                                                    }
                                                    catch (System.Exception ex)
                                                    {
                                                        // A failed block read sets hasError. The table is
                                                        // still re-read below in the same iteration, and the
                                                        // loop then ends because of hasError.
                                                        nbPlConfigs--; hasError = true;
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Error reading configuration: " + ex.Message, "Equipement", SeverityLevel.DEBUG);
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\tAuto-configuration failed.", PLinfos.SiteLabel), "Equipement", SeverityLevel.ERROR);
                                                    }

                                                    try
                                                    {
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\t[LACBUS]\tSend request for control table (@{0})", adressReceiveMess, ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                                        if (IsSimulationModeActivated)
                                                        {
                                                            lock (m_PlReadDicLock)
                                                            {
                                                                // This re-read goes through the receive mailbox, not
                                                                // the send mailbox used for the first read.
                                                                response = master.ReadHoldingInputRegisters(PLun, adressReceiveMess, startAddress, nbAttempts, String.Empty, 0, 0, PLinfos.SiteNumber, ExternalTextPrefix);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            response = master.ReadHoldingInputRegisters(PLun, adressReceiveMess, startAddress, nbAttempts, String.Empty, 0, 0, PLinfos.SiteNumber, ExternalTextPrefix);
                                                        }
                                                        trame = string.Empty;
                                                        for (int i = 0; i < response.Data.NetworkBytes.Length; i++)
                                                        {
                                                            trame += response.Data.NetworkBytes[i].ToString("X2");
                                                        }
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{1}\t[LACBUS]\tReception of control table: {0}", trame, ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failed re-read leaves trame unchanged. The loop
                                                        // ends through hasError, and errorReadControlTable
                                                        // forces the setup write and a failed result.
                                                        hasError = true; errorReadControlTable = true;
                                                        string informationLevelField = string.Format("{0}\t[LACBUS]\tError reading control table", ExternalTextPrefix);
                                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.INFO);
                                                    }
                                                    BitStream bsResponse2 = new BitStream(trame);
                                                    slave_address = response.SlaveAddress;
                                                    address = bsResponse2.ReadUInt16(tableOffset);
                                                    numberOfAddress = bsResponse2.ReadUInt16(tableOffset + 2);
                                                }
                                            }
                                        }
                                        #endregion

                                        #region WRITE SETTUP
                                        try
                                        {
                                            // The closing UI F is written after a fully successful
                                            // pass, and also after a control-table read error even
                                            // when hasError is set. Other failures, or a stop
                                            // request, skip it.
                                            if ((!hasError && !m_StopDmd) || errorReadControlTable)
                                            {
                                                WriteMultipleRegistersResponse response2 = new WriteMultipleRegistersResponse();
                                                List<byte> InfoUiF = new List<byte>();
                                                // One raw frame: unit, function 0x10, register
                                                // 0x0BB8, 4 registers, 8 data bytes that carry the
                                                // site number MSB first.
                                                byte[] writeFirstMessageBytes = new byte[] { PLun, 0x10, 0x0B, 0xB8, 0x00, 0x04, 0x08, 0x00, 0x04, SiteNumberMSB, SiteNumberLSB, 0x46, 0x00, 0x00, 0x00 }; //to write the command
                                                InfoUiF.AddRange(writeFirstMessageBytes);
                                                IModbusMessage request = ModbusMessageFactory.CreateModbusRequest(InfoUiF.ToArray());

                                                // For the UI F log line, the first 6 bytes and the
                                                // last byte are dropped from the request frame.
                                                byte[] request1 = new byte[request.MessageFrame.Length - 7];
                                                Array.Copy(request.MessageFrame, 6, request1, 0, request1.Length);
                                                BitStream bsToSend = new BitStream(request1);
                                                string informationLevelField = string.Format("{0}\t[LACBUS]\tSending UI F: {1}", ExternalTextPrefix, bsToSend.ToString().Replace("-", ""));
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.INFO);

                                                bsToSend = new BitStream(request.MessageFrame);
                                                informationLevelField = string.Format("{0}\t[MODBUS]\tTX: {1}", ExternalTextPrefix, bsToSend.ToString().Replace("-", ""));
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.DEBUG);

                                                if (IsSimulationModeActivated)
                                                {
                                                    lock (m_PlWriteDicLock)
                                                    {
                                                        response2 = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(request);
                                                    }
                                                }
                                                else
                                                {
                                                    response2 = master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(request);
                                                }

                                                BitStream wr2 = new BitStream(response2.MessageFrame);
                                                informationLevelField = string.Format("{1}\t[MODBUS]\tRX: {0}", wr2.ToString().Replace("-", ""), ExternalTextPrefix);
                                                Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.DEBUG);
                                            }
                                            // The session is removed and the disconnection event
                                            // raised whether or not the setup write ran.
                                            lock (m_PlConnectedDicLock) { PlConnectedList.Remove(newConnectedPl); }
                                            #endregion
                                            if (S500DisconnectionEvent != null)
                                                S500DisconnectionEvent(this, new GenericEventArgs<PlConnectedObject>(newConnectedPl));

                                            #region CLOSE TCP CONNECT IF nettcpconnect STOPPED
                                            // The TLS stream is closed before the client. Because
                                            // the SslStream owns the socket stream, closing it
                                            // also closes the underlying stream.
                                            if (PLinfos.Security == true)
                                            {
                                                if (secureStream != null)
                                                {
                                                    secureStream.Close();
                                                    secureStream.Dispose();
                                                    secureStream = null;
                                                }
                                            }
                                            if (cli != null && cli.Client != null)
                                            {
                                                cli.Close();
                                                // Dictionary entries are removed only once the
                                                // socket reports closed. Otherwise the failure costs
                                                // an attempt but the pass still ends below.
                                                if (cli.Client == null || !cli.Connected)
                                                {
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\t[TCP/IP]\tDisconnection", ExternalTextPrefix), "Equipement", SeverityLevel.INFO, eventLogComplements);
                                                    RemoveTCPDictionary(PLinfos.Address);
                                                    RemoveTransactionIdDictionary(PLinfos.Address);
                                                }
                                                else
                                                {
                                                    nbPlConfigs--;
                                                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("{0}\t[TCP/IP]\tFailed to close connection", ExternalTextPrefix), "Equipement", SeverityLevel.INFO);
                                                }
                                            }
                                            #endregion
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any error in the setup write or the close costs an
                                            // attempt, but the pass goes on to publish the status
                                            // messages and return.
                                            nbPlConfigs--;
                                            Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Failed to close connection: " + ex.Message, "Equipement", SeverityLevel.INFO);
                                        }
                                        // Two status messages of UI type 0x49 are published for
                                        // this equipment session after every completed pass.
                                        // Information 11000 carries hasError as it stands before
                                        // the control-table flag is merged, and information 14000
                                        // always carries false.
                                        UiMsg datosConfigAccept = new UiMsg() { UiType = 0x49, ProtocoleType = SubProtocol.NORMAL, StationSiteNumber = 0 };
                                        BlocCurrentStateMsg cs = new BlocCurrentStateMsg();
                                        InformationMsg inf = new InformationMsg(InformationDirection.IN, 11000, TransmissionTypeMsg.PERIODIC, DataType.INT, hasError);
                                        inf.Date = DateTime.Now;
                                        cs.AddInformation(inf);
                                        datosConfigAccept.Blocs.Add(cs);
                                        LacbusRtuMsg reqState = new LacbusRtuMsg(datosConfigAccept, newConnectedPl);

                                        if (reqState != null && RaiseRvcMsgTeleEvent != null)
                                            RaiseRvcMsgTeleEvent(this, new GenericEventArgs<LacbusRtuMsg>(reqState));

                                        UiMsg datosConfigFailed = new UiMsg() { UiType = 0x49, ProtocoleType = SubProtocol.NORMAL, StationSiteNumber = 0 };
                                        BlocCurrentStateMsg cs1 = new BlocCurrentStateMsg();
                                        InformationMsg inf1 = new InformationMsg(InformationDirection.IN, 14000, TransmissionTypeMsg.PERIODIC, DataType.INT, false);
                                        inf1.Date = DateTime.Now;
                                        cs1.AddInformation(inf1);
                                        datosConfigFailed.Blocs.Add(cs1);
                                        LacbusRtuMsg reqStateFailed = new LacbusRtuMsg(datosConfigFailed, newConnectedPl);

                                        if (reqStateFailed != null && RaiseRvcMsgTeleEvent != null)
                                            RaiseRvcMsgTeleEvent(this, new GenericEventArgs<LacbusRtuMsg>(reqStateFailed));

                                        // The session may already be gone. It is removed again so
                                        // that no path past this point leaves it in the list.
                                        lock (m_PlConnectedDicLock) { PlConnectedList.Remove(newConnectedPl); } //Here for lacbus

                                        // A control-table read error forces a failed result even
                                        // when the setup write succeeded.
                                        if (errorReadControlTable)
                                        {
                                            //To set in default
                                            hasError = errorReadControlTable;
                                        }

                                        // A pass that reaches this point always returns, so later
                                        // attempts are used only for failures that went back to
                                        // the loop.
                                        if (!hasError) return false; // no error in tasks then exit
                                        return true;
                                    }
                                    catch (Exception ex)
                                    {
                                        nbPlConfigs--;
                                        Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception in StartConfigurationRequest: " + ex.Message, "DebugFile", SeverityLevel.DEBUG);
                                        lock (m_PlConnectedDicLock) { PlConnectedList.Remove(newConnectedPl); }
                                        if (S500DisconnectionEvent != null)
                                            S500DisconnectionEvent(this, new GenericEventArgs<PlConnectedObject>(newConnectedPl));
                                        RemoveTCPDictionary(PLinfos.Address);
                                        RemoveTransactionIdDictionary(PLinfos.Address);
                                        return true;
                                    }
                                }
                                // Reached when the client was not connected. This attempt counts
                                // as failed, and the using block disposes the client.
                                nbPlConfigs--;
                                hasError = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logs the attempt limit on every connection failure, not only the
                            // last one. Each failure costs one attempt and clears the
                            // dictionaries, so the next attempt opens a new socket.
                            Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Exception in StartConfigurationRequest: Maximum number of failed connection attempts reached", "DebugFile", SeverityLevel.DEBUG);
                            lock (m_PlConnectedDicLock) { PlConnectedList.Remove(newConnectedPl); }
                            nbPlConfigs--;
                            RemoveTCPDictionary(PLinfos.Address);
                            RemoveTransactionIdDictionary(PLinfos.Address);
                            Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, ex.Message, "DebugFile", SeverityLevel.DEBUG);
                        }
                    }
                    // Reached when the budget is used up or a stop is requested. The dictionaries
                    // are cleared and failure is reported.
                    RemoveTCPDictionary(PLinfos.Address);
                    RemoveTransactionIdDictionary(PLinfos.Address);
                    return true;
                }
                else
                {
                    // Reached when a session for this address and endpoint is already listed or
                    // the connection cap is hit. The entry is removed from PlConnectedList using
                    // the list's own equality for PlConnectedObject, and failure is reported
                    // without dialing.
                    lock (m_PlConnectedDicLock)
                    {
                        PlConnectedList.Remove(newConnectedPl);
                    }

                    RemoveTCPDictionary(PLinfos.Address);
                    RemoveTransactionIdDictionary(PLinfos.Address);
                    string informationLevelField = string.Format("<{0}_to_{1}:{2}>\t[TCP/IP]\tThe equipment is already connected", myIpAddress, TargetAddress, SocketPort);
                    Framework.Logger.LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, informationLevelField, "Equipement", SeverityLevel.INFO);
                    return true;
                }

                #endregion

            }
            else
            {
                // With no equipment description there is nothing to call, so the result is
                // failure.
                return true;
            }
        }
    }
}
