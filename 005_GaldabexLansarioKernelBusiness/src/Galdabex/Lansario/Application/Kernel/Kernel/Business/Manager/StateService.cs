using System;
using System.Threading;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.WatchdogServiceReference;
using Galdabex.Lansario.Framework.Logger;

namespace Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager
{
    /// <summary>
    /// Signal de vie envoyé au watchdog (ServerStateService) par WCF.
    /// Appels synchrones : les opérations *Async du proxy échouent sous Mono.
    /// </summary>
    public static class StateService
    {
        private const int LOGID = 997;

        private static readonly object m_Lock = new object();

        private static Timer m_AliveTimer;

        /// <summary>
        /// Donne délai et nombre de pertes au watchdog, l'active, puis envoie IAmAlive toutes les p_Delay secondes
        /// </summary>
        /// <returns>false si le watchdog est injoignable</returns>
        public static bool Start(int p_Delay, int p_NbLost)
        {
            lock (m_Lock)
            {
                StopTimer();
                try
                {
                    Call(c => c.SetParameters(p_Delay, p_NbLost));
                    Call(c => c.SetState(true));
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, LOGID, "Watchdog unreachable: " + ex.Message, "DebugFile", SeverityLevel.Medium);
                    return false;
                }
                m_AliveTimer = new Timer(state => Alive(), null, TimeSpan.Zero, TimeSpan.FromSeconds(p_Delay));
                return true;
            }
        }

        /// <summary>
        /// Arrête le signal de vie ; hors service, demande au watchdog de se suspendre (StopMe), sinon le désactive
        /// </summary>
        public static void Stop(bool p_OutOfOrder)
        {
            lock (m_Lock)
            {
                StopTimer();
                try
                {
                    if (p_OutOfOrder)
                        Call(c => c.StopMe());
                    else
                        Call(c => c.SetState(false));
                }
                catch (Exception ex)
                {
                    LogHandler.Write(0, LOGID, "Watchdog unreachable: " + ex.Message, "DebugFile", SeverityLevel.Medium);
                }
            }
        }

        private static void StopTimer()
        {
            if (m_AliveTimer != null)
            {
                m_AliveTimer.Dispose();
                m_AliveTimer = null;
            }
        }

        private static void Alive()
        {
            try
            {
                Call(c => c.IAmAlive());
            }
            catch (Exception ex)
            {
                LogHandler.Write(0, LOGID, "IAmAlive failed: " + ex.Message, "DebugFile", SeverityLevel.Low);
            }
        }

        private static void Call(Action<ServerStateServiceClient> p_Call)
        {
            ServerStateServiceClient client = new ServerStateServiceClient();
            try
            {
                p_Call(client);
                client.Close();
            }
            catch
            {
                client.Abort();
                throw;
            }
        }
    }
}
