using System;
using Galdabex.Lansario.Framework.Modbus.Message;

namespace Galdabex.Lansario.Framework.Modbus.Device
{
    /// <summary>
    /// Requête reçue par l'esclave
    /// </summary>
    public class ReceiveDataEventArgs : EventArgs
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public ReceiveDataEventArgs(string endPoint, string localEndPoint, IModbusMessage message)
        {
            EndPoint = endPoint;
            LocalEndPoint = localEndPoint;
            ModbusRTUMessage = message;
        }

        /// <summary>
        /// Point de connexion du maître (adresse:port), clé de SendResponse
        /// </summary>
        public string EndPoint { get; private set; }

        /// <summary>
        /// Point de connexion local
        /// </summary>
        public string LocalEndPoint { get; private set; }

        /// <summary>
        /// Requête reçue (son TransactionId est celui de l'entête MBAP)
        /// </summary>
        public IModbusMessage ModbusRTUMessage { get; private set; }
    }
}
