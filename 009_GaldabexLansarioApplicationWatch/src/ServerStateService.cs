/*
 * WCF implementation of IServerStateService that forwards every operation to the static
 * ServerStateBusiness, so all callers share one watchdog state.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Galdabex.Lansario.Application.WatchDog.WatchDog.Business
{
    public class ServerStateService : IServerStateService
    {
        #region IServerStateService Members

        void IServerStateService.IAmAlive()
        {
            Console.WriteLine("[ServerStateService] IAmAlive");
            try
            {
                // Failures are only logged, so the caller receives no fault.
                ServerStateBusiness.KernelAlive();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ServerStateService] Erreur inatendue : " + ex.Message);
            }
        }

        void IServerStateService.SetState( bool Active)
        {
            Console.WriteLine("{0} [ServerStateService] SetState({1})" , DateTime.Now , Active );
            // True starts the watchdog; false calls Stop, which disposes the timers, unlike
            // StopMe.
            if ( Active )
                ServerStateBusiness.Start();
            else
                ServerStateBusiness.Stop();
        }

        void IServerStateService.SetParameters(int WatchdogDelay , int WatchdogNbLost)
        {
            // The keep-alive period is 1.5 times the delay with integer division: 10 gives 15 s, 5
            // gives 7 s.
            ServerStateBusiness.SetWatchdogLifeDelay(WatchdogDelay + WatchdogDelay / 2 , WatchdogDelay , WatchdogNbLost );
        }

        void IServerStateService.StopMe()
        {
            // Only suspends the timers, so a later SetState(true) resumes without reinitializing.
            ServerStateBusiness.StopMe();
        }


        #endregion IServerStateService Members
    }
}
