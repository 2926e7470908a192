using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Galdabex.Lansario.Framework.Modbus.Data;
using Galdabex.Lansario.Framework.Modbus.Message;

namespace Galdabex.Lansario.Framework.Modbus.Device
{
    /// <summary>
    /// Esclave Modbus TCP : accepte les maîtres sur un TcpListener (TLS 1.2 avec certificat client
    /// quand un certificat serveur est donné), signale chaque requête reçue et laisse l'application
    /// envoyer la réponse (SendResponse), construite ou non par ApplyRequest sur son DataStore.
    /// </summary>
    public class ModbusTcpSlave : IDisposable
    {
        /// <summary>
        /// Connexion d'un maître
        /// </summary>
        private class MasterConnection
        {
            public TcpClient Client;
            public Stream Stream;
            public readonly object WriteLock = new object();
        }

        private readonly byte m_UnitId;
        private readonly TcpListener m_Listener;
        private readonly X509Certificate m_ServerCertificate;
        private readonly RemoteCertificateValidationCallback m_ClientCertificateValidation;
        private readonly Dictionary<string, MasterConnection> m_Masters = new Dictionary<string, MasterConnection>();
        private DataStore m_DataStore = new DataStore();
        private volatile bool m_Disposed;

        /// <summary>
        /// Requête reçue d'un maître
        /// </summary>
        public event EventHandler<ReceiveDataEventArgs> ModbusSlaveRequestReceived;

        /// <summary>
        /// Un maître s'est connecté (avant la négociation TLS)
        /// </summary>
        public event EventHandler<TcpConnectionEventArgs> MasterConnected;

        /// <summary>
        /// Un maître s'est déconnecté ou a été retiré
        /// </summary>
        public event EventHandler<TcpConnectionEventArgs> MasterDisconnected;

        private ModbusTcpSlave(byte unitId, TcpListener tcpListener, X509Certificate serverCertificate, RemoteCertificateValidationCallback clientCertificateValidation)
        {
            m_UnitId = unitId;
            m_Listener = tcpListener;
            m_ServerCertificate = serverCertificate;
            m_ClientCertificateValidation = clientCertificateValidation;
        }

        /// <summary>
        /// Esclave sur une écoute TCP simple
        /// </summary>
        public static ModbusTcpSlave CreateTcp(byte unitId, TcpListener tcpListener)
        {
            return CreateTcp(unitId, tcpListener, null, null);
        }

        /// <summary>
        /// Esclave sur une écoute TLS : chaque maître doit présenter un certificat, que
        /// <paramref name="clientCertificateValidation"/> accepte ou non
        /// </summary>
        public static ModbusTcpSlave CreateTcp(byte unitId, TcpListener tcpListener, X509Certificate serverCertificate, RemoteCertificateValidationCallback clientCertificateValidation)
        {
            if (tcpListener == null)
            {
                throw new ArgumentNullException("tcpListener");
            }
            return new ModbusTcpSlave(unitId, tcpListener, serverCertificate, clientCertificateValidation);
        }

        /// <summary>
        /// Unit id des réponses d'exception
        /// </summary>
        public byte UnitId
        {
            get { return m_UnitId; }
        }

        /// <summary>
        /// Registres servis par ApplyRequest
        /// </summary>
        public DataStore DataStore
        {
            get { return m_DataStore; }
            set { m_DataStore = value; }
        }

        /// <summary>
        /// Points de connexion des maîtres connectés
        /// </summary>
        public ReadOnlyCollection<string> Masters
        {
            get
            {
                lock (m_Masters)
                {
                    return new ReadOnlyCollection<string>(m_Masters.Keys.ToList());
                }
            }
        }

        /// <summary>
        /// Nombre de maîtres connectés
        /// </summary>
        public int ConnectionNumber
        {
            get
            {
                lock (m_Masters)
                {
                    return m_Masters.Count;
                }
            }
        }

        /// <summary>
        /// Accepte les maîtres jusqu'à l'arrêt de l'écoute ou Dispose (appel bloquant, à lancer
        /// dans un thread). Chaque maître est servi dans son propre thread.
        /// </summary>
        public void Listen()
        {
            m_Listener.Start();
            int port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            while (!m_Disposed)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                Thread masterThread = new Thread(() => ServeMaster(client, port));
                masterThread.IsBackground = true;
                masterThread.Start();
            }
        }

        /// <summary>
        /// Applique la requête au DataStore et renvoie la réponse : lecture FC03 (maintien) / FC04
        /// (entrées), écriture FC16 (maintien) ; sinon une réponse d'exception.
        /// </summary>
        public IModbusMessage ApplyRequest(IModbusMessage request)
        {
            if (request == null)
            {
                return null;
            }
            byte functionCode = (byte)request.FunctionCode;
            IModbusMessage response;
            switch (functionCode)
            {
                case ModbusConstants.FN_RHOLDING_REGISTERS:
                case ModbusConstants.FN_RINPUT_REGISTERS:
                    {
                        var read = (ReadHoldingInputRegistersRequest)request;
                        if (read.StartAddress + read.NumberOfPoints > DataStore.SIZE)
                        {
                            response = ExceptionResponse(request.SlaveAddress, functionCode, ModbusConstants.ERR_ILLEGAL_DATA_ADDRESS);
                            break;
                        }
                        lock (m_DataStore.SyncRoot)
                        {
                            ushort[] table = functionCode == ModbusConstants.FN_RHOLDING_REGISTERS ? m_DataStore.HoldingRegisters : m_DataStore.InputRegisters;
                            response = new ReadHoldingInputRegistersResponse(functionCode, request.SlaveAddress,
                                new RegisterCollection(table, read.StartAddress, read.NumberOfPoints));
                        }
                        break;
                    }
                case ModbusConstants.FN_WMULTIPLE_REGISTERS:
                    {
                        var write = (WriteMultipleRegistersRequest)request;
                        RegisterCollection data = write.Data;
                        if (write.StartAddress + write.NumberOfPoints > DataStore.SIZE)
                        {
                            response = ExceptionResponse(request.SlaveAddress, functionCode, ModbusConstants.ERR_ILLEGAL_DATA_ADDRESS);
                            break;
                        }
                        if (write.ByteCount != write.NumberOfPoints * 2 || data.NetworkBytes.Length != write.ByteCount)
                        {
                            response = ExceptionResponse(request.SlaveAddress, functionCode, ModbusConstants.ERR_ILLEGAL_DATA_VALUE);
                            break;
                        }
                        lock (m_DataStore.SyncRoot)
                        {
                            for (int i = 0; i < data.Count; i++)
                            {
                                m_DataStore.HoldingRegisters[write.StartAddress + i] = data[i];
                            }
                        }
                        response = new WriteMultipleRegistersResponse(request.SlaveAddress, write.StartAddress, write.NumberOfPoints);
                        break;
                    }
                default:
                    response = ExceptionResponse(request.SlaveAddress, functionCode, ModbusConstants.ERR_ILLEGAL_FUNCTION);
                    break;
            }
            response.TransactionId = request.TransactionId;
            return response;
        }

        /// <summary>
        /// Réponse de lecture (UI S : heure ou bloc de configuration) construite par l'application
        /// ([unit][fc][nombre d'octets][données]) ; null si le maître n'est plus connecté
        /// </summary>
        public IModbusMessage GetUisModbusMessage(string endPoint, byte[] frame)
        {
            return IsConnected(endPoint) ? ModbusMessageFactory.CreateModbusMessage<ReadHoldingInputRegistersResponse>(frame) : null;
        }

        /// <summary>
        /// Réponse de lecture de la table de contrôle PC construite par l'application ; null si le
        /// maître n'est plus connecté
        /// </summary>
        public IModbusMessage GetControlTableModbusMessage(string endPoint, byte[] frame)
        {
            return IsConnected(endPoint) ? ModbusMessageFactory.CreateModbusMessage<ReadHoldingInputRegistersResponse>(frame) : null;
        }

        /// <summary>
        /// Requête de lecture de la table de contrôle de l'équipement ([unit][fc][adresse 2][nombre 2]),
        /// envoyée au maître ; null si le maître n'est plus connecté
        /// </summary>
        public IModbusMessage GetAskControlTableModbusMessage(string endPoint, byte[] frame)
        {
            return IsConnected(endPoint) ? ModbusMessageFactory.CreateModbusRequest(frame) : null;
        }

        /// <summary>
        /// Réponse d'exception à une requête de code fonction <paramref name="functionCode"/>
        /// </summary>
        public IModbusMessage GetErrorModbusMessage(ushort functionCode, byte exceptionCode)
        {
            return ExceptionResponse(m_UnitId, (byte)functionCode, exceptionCode);
        }

        /// <summary>
        /// Envoie le message au maître (entête MBAP avec le TransactionId du message). Sans effet
        /// si le maître n'est plus connecté.
        /// </summary>
        public void SendResponse(string endPoint, IModbusMessage message)
        {
            MasterConnection master;
            lock (m_Masters)
            {
                if (endPoint == null || !m_Masters.TryGetValue(endPoint, out master) || master.Stream == null)
                {
                    return;
                }
            }
            lock (master.WriteLock)
            {
                ModbusIpTransport.WriteFrame(master.Stream, message);
            }
        }

        /// <summary>
        /// Ferme la connexion du maître
        /// </summary>
        public void RemoveMaster(string endPoint)
        {
            MasterConnection master;
            lock (m_Masters)
            {
                if (endPoint == null || !m_Masters.TryGetValue(endPoint, out master))
                {
                    return;
                }
                m_Masters.Remove(endPoint);
            }
            Close(master);
        }

        /// <summary>
        /// Arrête l'écoute et ferme toutes les connexions
        /// </summary>
        public void Dispose()
        {
            m_Disposed = true;
            try
            {
                m_Listener.Stop();
            }
            catch (SocketException)
            {
            }
            foreach (string endPoint in Masters)
            {
                RemoveMaster(endPoint);
            }
        }

        /// <summary>
        /// Sert un maître : négociation TLS éventuelle puis lecture des trames jusqu'à la déconnexion
        /// </summary>
        private void ServeMaster(TcpClient client, int port)
        {
            string endPoint;
            string localEndPoint;
            var master = new MasterConnection { Client = client };
            try
            {
                endPoint = client.Client.RemoteEndPoint.ToString();
                localEndPoint = client.Client.LocalEndPoint.ToString();
            }
            catch (Exception)
            {
                // Connexion déjà fermée par le maître
                Close(master);
                return;
            }
            lock (m_Masters)
            {
                m_Masters[endPoint] = master;
            }
            try
            {
                Raise(MasterConnected, new TcpConnectionEventArgs(port, endPoint));
                Stream stream = client.GetStream();
                if (m_ServerCertificate != null)
                {
                    var sslStream = new SslStream(stream, false, m_ClientCertificateValidation);
                    sslStream.AuthenticateAsServer(m_ServerCertificate, true, SslProtocols.Tls12, true);
                    stream = sslStream;
                }
                master.Stream = stream;

                while (!m_Disposed)
                {
                    ushort transactionId;
                    byte[] frame = ModbusIpTransport.ReadFrame(stream, out transactionId);
                    if (frame == null)
                    {
                        break;
                    }
                    IModbusMessage request = ModbusMessageFactory.CreateModbusRequest(frame);
                    request.TransactionId = transactionId;
                    Raise(ModbusSlaveRequestReceived, new ReceiveDataEventArgs(endPoint, localEndPoint, request));
                }
            }
            catch (Exception)
            {
                // Liaison coupée, négociation TLS refusée ou trame illisible : le maître est retiré
            }
            finally
            {
                RemoveMaster(endPoint);
                Close(master);
                Raise(MasterDisconnected, new TcpConnectionEventArgs(port, endPoint));
            }
        }

        private bool IsConnected(string endPoint)
        {
            lock (m_Masters)
            {
                return endPoint != null && m_Masters.ContainsKey(endPoint);
            }
        }

        private static IModbusMessage ExceptionResponse(byte slaveAddress, byte functionCode, byte exceptionCode)
        {
            return new ModbusMessage(new byte[] { slaveAddress, (byte)(functionCode | ModbusConstants.EXCEPTION_OFFSET), exceptionCode });
        }

        private static void Close(MasterConnection master)
        {
            try
            {
                if (master.Stream != null)
                {
                    master.Stream.Close();
                }
                master.Client.Close();
            }
            catch (Exception)
            {
            }
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
