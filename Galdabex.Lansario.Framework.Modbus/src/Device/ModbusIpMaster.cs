using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using Galdabex.Lansario.Framework.Modbus.Message;

namespace Galdabex.Lansario.Framework.Modbus.Device
{
    /// <summary>
    /// Maître Modbus TCP sur une connexion ouverte par l'appelant (TCP, ou TLS si un SslStream est donné)
    /// </summary>
    public class ModbusIpMaster
    {
        /// <summary>
        /// Transport de la connexion
        /// </summary>
        private readonly ModbusIpTransport m_Transport;

        private ModbusIpMaster(ModbusIpTransport transport)
        {
            m_Transport = transport;
        }

        /// <summary>
        /// Transport (renvois, identifiant de transaction)
        /// </summary>
        public ModbusIpTransport Transport
        {
            get { return m_Transport; }
        }

        /// <summary>
        /// Crée le maître sur la connexion ; le flux TLS est pris quand il existe. Les délais de
        /// réception sont ceux de la connexion.
        /// </summary>
        public static ModbusIpMaster CreateIp(TcpClient tcpClient, SslStream sslStream)
        {
            if (sslStream == null && tcpClient == null)
            {
                throw new ArgumentNullException("tcpClient");
            }
            Stream stream = sslStream != null ? (Stream)sslStream : tcpClient.GetStream();
            return new ModbusIpMaster(new ModbusIpTransport(stream));
        }

        /// <summary>
        /// Lit <paramref name="numberOfPoints"/> registres d'entrée (FC04) à partir de
        /// <paramref name="startAddress"/>, avec <paramref name="retries"/> renvois si l'esclave ne
        /// répond pas. L'UI, la partie de lecture et le site ne servent qu'au message d'erreur.
        /// </summary>
        public ReadHoldingInputRegistersResponse ReadHoldingInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints,
            int retries, string kindOfUi, int divisionCounter, int divisionAmount, int siteNumber, string logHeader)
        {
            var request = new ReadHoldingInputRegistersRequest(ModbusConstants.FN_RINPUT_REGISTERS, slaveAddress, startAddress, numberOfPoints);
            string context = string.Format(" ({0} equipment {1}, @{2} x{3}{4}{5})", logHeader, siteNumber, startAddress, numberOfPoints,
                string.IsNullOrEmpty(kindOfUi) ? string.Empty : ", UI " + kindOfUi,
                divisionAmount > 0 ? string.Format(" {0}/{1}", divisionCounter, divisionAmount) : string.Empty);
            return m_Transport.UnicastMessage<ReadHoldingInputRegistersResponse>(request, retries, context);
        }

        /// <summary>
        /// Envoie une requête construite par l'appelant et renvoie la réponse du type attendu
        /// </summary>
        public T ExecuteCustomMessage<T>(IModbusMessage request) where T : ModbusMessage, new()
        {
            return m_Transport.UnicastMessage<T>(request, m_Transport.Retries, string.Empty);
        }
    }
}
