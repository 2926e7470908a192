using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Framework.Modbus.Device;

namespace Galdabex.Lansario.Framework.ComIpManager
{
    public partial class ComIpMng
    {
        /// <summary>
        /// Start the ModbusTcp listening: port PORT, and port PORT_SECURED (TLS, certificate
        /// CertificatPath / CertificatPassword) when it is set.
        /// </summary>
        /// <param name="err">Output err code.</param>
        /// <returns>True if functionning OK.</returns>
        private bool StartModbusTcpListener(out int err)
        {
            err = 0;
            try
            {
                // A port of 0 disables this listener. The flag stops a second call from opening
                // the port again.
                if (!m_IsListening && PORT != 0)
                {
                    m_slaveTcpListener = new TcpListener(IPAddress.Any, PORT);
                    m_slaveTcpListener.Start();
                    m_ModbusTcpSlave = ModbusTcpSlave.CreateTcp(0, m_slaveTcpListener);
                    // Handlers are attached before the listen thread starts, so the first
                    // connection and request are not missed.
                    m_ModbusTcpSlave.ModbusSlaveRequestReceived += OnReceivedDataFromPlHandler;
                    m_ModbusTcpSlave.MasterConnected += OnPlConnectedHandler;
                    m_ModbusTcpSlave.MasterDisconnected += OnPlDisconnectedHandler;
                    // A background thread does not keep the process alive on exit.
                    m_SlaveThread = new Thread(m_ModbusTcpSlave.Listen) { Name = "ComIpMng_SlaveThread", IsBackground = true };
                    m_SlaveThread.Start();
                    m_IsListening = true;
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Start TCP Modbus listening on port {0}.", m_Port), "DebugFile", SeverityLevel.Verbose);
                }

                // The secured listener also needs a certificate path. Without one it is skipped
                // and no error is raised.
                if (!m_IsListeningSecured && PORT_SECURED != 0 && !string.IsNullOrEmpty(CertificatPath))
                {
                    // Throws if the file cannot be read or the password does not match. The plain
                    // listener, if already started, stays open, and the method returns false.
                    X509Certificate2 certificate = new X509Certificate2(CertificatPath, CertificatPassword);
                    m_slaveTcpListenerSecured = new TcpListener(IPAddress.Any, PORT_SECURED);
                    m_slaveTcpListenerSecured.Start();
                    m_ModbusTcpSlaveSecured = ModbusTcpSlave.CreateTcp(0, m_slaveTcpListenerSecured, certificate,
                        new RemoteCertificateValidationCallback(ServerCertificateValidationCallbackHandler));
                    m_ModbusTcpSlaveSecured.ModbusSlaveRequestReceived += OnReceivedDataFromPlSecuredHandler;
                    m_ModbusTcpSlaveSecured.MasterConnected += OnPlConnectedSecuredHandler;
                    m_ModbusTcpSlaveSecured.MasterDisconnected += OnPlDisconnectedSecuredHandler;
                    m_SlaveThreadSecured = new Thread(m_ModbusTcpSlaveSecured.Listen) { Name = "ComIpMng_SlaveThreadSecured", IsBackground = true };
                    m_SlaveThreadSecured.Start();
                    m_IsListeningSecured = true;
                    LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, string.Format("Start secured TCP Modbus listening on port {0}.", m_Port_Secured), "DebugFile", SeverityLevel.Verbose);
                }
            }
            catch (Exception ex)
            {
                err = 1;
                LogHandler.Write(0, IDFRAMEWORKCOMIPMANAGER, "Start TCP Modbus listening: " + ex.Message, "DebugFile", SeverityLevel.Error);
            }

            // Les envois asynchrones partent dès qu'une écoute est ouverte
            m_CnxEstablished = m_IsListening || m_IsListeningSecured;
            // Returns false whenever any error happened, even if one listener is running.
            return err == 0 && m_CnxEstablished;
        }
    }
}
