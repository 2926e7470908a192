using System;

namespace Galdabex.Lansario.Framework.Modbus.Device
{
    /// <summary>
    /// Connexion ou déconnexion d'un maître
    /// </summary>
    public class TcpConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public TcpConnectionEventArgs(int port, string endPoint)
        {
            Port = port;
            EndPoint = endPoint;
        }

        /// <summary>
        /// Port d'écoute local
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Point de connexion du maître (adresse:port)
        /// </summary>
        public string EndPoint { get; private set; }
    }
}
