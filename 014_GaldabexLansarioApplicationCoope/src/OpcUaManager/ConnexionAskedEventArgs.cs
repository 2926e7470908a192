/*
 * Event data for connection, exploitation-parameter and configuration-read requests, which
 * OpcUaWorker relays from its server manager to its own static events.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public class ConnexionAskedEventArgs
    {
        #region Propriétés publiques
        public int LinkNumber;
        public string SerialNumber;
        public string StationAddress;
        public bool StopConnexion;
        public int Duration;
        #endregion
    }
}
