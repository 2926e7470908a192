/*
 * WCF service contract through which a client reports heartbeats, switches the watchdog on or off,
 * tunes keep-alive timing, or suspends it.
 */
using System.ServiceModel;

namespace Galdabex.Lansario.Application.WatchDog.WatchDog.Business
{
    [ServiceContract]
    public interface IServerStateService
    {
        [OperationContract]
        void SetState(bool Active);
        [OperationContract]
        void IAmAlive();
        [OperationContract]
        void SetParameters(int WatchdogDelay, int WatchdogNbLost);
        [OperationContract]
        void StopMe();
    }
}
