/*
 * Keeps a Windows service alive with two System.Timers timers: the watchdog timer restarts the
 * service when it is not running, and the keep-alive timer counts periods without a heartbeat and
 * kills the service process once the configured number is reached, which the next watchdog tick
 * then turns into a restart. Start initializes on first use, starts the service and runs the
 * timers; Suspend only stops the timers, while Stop disposes them and clears m_IsInit. KernelAlive
 * records each heartbeat. Both timer callbacks and KernelAlive run under m_Lock, so a heartbeat
 * never interleaves with a check.
 */
using Galdabex.Lansario.Framework.Common.Events;
using System;
using System.ServiceProcess;
using System.Timers;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Linq;
using System.Diagnostics;

namespace Galdabex.Lansario.Application.WatchDog.WatchDog.Business
{
    public static class ServerStateBusiness
    {
        #region Attributes

        /// <summary>
        /// Starts Stopped; only Running lets DoWork restart the service and resume its timers.
        /// </summary>
        static AutomateState m_WatchdogState = AutomateState.Stopped;

        static Timer m_WchdgTimer = null;
        /// <summary>
        /// Interval in seconds, read only when Initialize creates the watchdog timer.
        /// </summary>
        static int m_RefreshWchDgMonitor = DEFAULT_REFRESH_MONITOR;

        static Timer m_KeepAliveTimer = null;
        /// <summary>
        /// Keep-alive period in seconds: the timer interval is taken from it only in Initialize,
        /// but KeepAliveDoWork reads it on every tick as the heartbeat age threshold, so a new
        /// value from SetWatchdogLifeDelay changes the threshold at once and the interval only
        /// after Stop and Start.
        /// </summary>
        static int m_RefresKeepAliveMonitor = DEFAULT_REFRESH_MONITOR;

        /// <summary>
        /// Shared by DoWork, KeepAliveDoWork and KernelAlive so overlapping timer callbacks and
        /// heartbeats run one at a time.
        /// </summary>
        static object m_Lock = new object();

        /// <summary>
        /// Restart throttling: attempts within 30 s of the previous one add to m_KernelStartCount,
        /// a longer gap resets it; the same 30 s is also the timeout StartKernel waits for Running.
        /// </summary>
        static DateTime m_LastStartKernel = DateTime.MinValue;
        static int m_KernelStartCount = 0;
        const int MAX_DELAY_BETWEEN_2STARTS = 30;

        static bool m_IsInit = false;

        /// <summary>
        /// Stays DateTime.MinValue until the first KernelAlive, so every keep-alive tick before the
        /// first heartbeat counts as lost.
        /// </summary>
        static DateTime m_LastServerCallDate;
        static int m_CallsLostCount = 0;
        static int m_WatchdogLifeNbLost = 3;
        static int m_WatchdogLifeDelay = 10;


        #endregion Attributes

        #region Constants

        /// <summary>
        /// Compared with ServiceName by exact, case-sensitive Equals; the kill path looks up
        /// processes by SERVICE_PROCESSNAME instead.
        /// </summary>
        private const string SERVICENAME = " STAKernelNTService";
        private const string SERVICE_PROCESSNAME = "STAKernelNTService";
        /// <summary>
        /// Number of normal restarts allowed in a burst before RestartService switches to safe
        /// mode.
        /// </summary>
        private const int SERVICE_RESTARTCOUNT = 3;
        private const int SERVICE_KEEPALIVE_LOST_TO_RESTART = 3;
        private const int DEFAULT_REFRESH_MONITOR = 5;
        #endregion Constants

        #region Variables

        /// <summary>
        /// Created in Initialize and used by RestartService and StartKernel to query and start the
        /// service.
        /// </summary>
        static ServiceController m_SvcNT = null;

        #endregion Variables

        #region Events

        public static event EventHandler OnServiceStopDetected;
        public static event EventHandler OnServiceMonitored;
        public static event EventHandler OnServiceRestarting;
        public static event EventHandler OnServiceRestarted;
        public static event EventHandler OnServiceRestartedError;
        public static event EventHandler OnWchdgStopedRequested;
        public static event EventHandler<GenericEventArgs<Exception>> OnErrorOccured;

        #endregion Events

        #region Method

        /// <summary>
        /// WatchPeriod becomes the keep-alive period in seconds and NbLifeNbLost the lost-heartbeat
        /// count at which the process is killed; see m_RefresKeepAliveMonitor for when the period
        /// takes effect.
        /// </summary>
        internal static void SetWatchdogLifeDelay( int WatchPeriod , int Delay , int NbLifeNbLost )
        {
            Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [ServerStateBusiness] SetWatchdogLifeDelay initialisation des valeurs Delay={0} et NbLifeNbLost={1} " , Delay , NbLifeNbLost );
            m_WatchdogLifeDelay = Delay;
            m_WatchdogLifeNbLost = NbLifeNbLost;
            m_RefresKeepAliveMonitor = WatchPeriod;

        }

        /// <summary>
        /// Arrêt du watchdog.
        /// </summary>
        internal static void StopMe()
        {
            // Suspends rather than stops, so the timers and m_IsInit survive and a later Start
            // resumes them without reinitializing.
            Suspend();
        }

        /// <summary>
        /// Timers start here even before the state is Running: while it isn't, a watchdog tick that
        /// finds the service down stops both timers without restarting anything, and keep-alive
        /// ticks do not consult the state at all.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                m_SvcNT = new ServiceController(SERVICENAME);
                m_SvcNT.Refresh();
                Console.WriteLine(m_SvcNT.CanStop);

                //Timer de surveillance du service 
                m_WchdgTimer = new Timer(m_RefreshWchDgMonitor * 1000);
                m_WchdgTimer.Elapsed += Timer_WchDgElapsed;
                m_WchdgTimer.Start();

                m_KeepAliveTimer = new Timer(m_RefresKeepAliveMonitor * 1000);
                m_KeepAliveTimer.Elapsed += Timer_KeepAliveElapsed;
                m_KeepAliveTimer.Start();
                // Set only after every step succeeded; if one throws, the error goes to
                // OnErrorOccured and the next Start retries Initialize.
                m_IsInit = true;
            }
            catch (Exception ex)
            {
                if (OnErrorOccured != null) OnErrorOccured(null, new GenericEventArgs<Exception>(ex));
            }
        }

        /// <summary>
        /// Démarrage du watchog.
        /// </summary>
        internal static void Start()
        {
            // Calling Start again while Running does nothing.
            if (m_WatchdogState == AutomateState.Running) return;
            if (!m_IsInit) Initialize();
            m_WatchdogState = AutomateState.Running;
            Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " [ServerStateBusiness] KernelAlive lancement du timer");
            // Blocks up to 30 s for the service to reach Running; the result is ignored and a
            // service that did not come up is handled by later watchdog ticks.
            StartKernel(false);
            // Needed after Suspend, which stopped the timers without disposing them.
            if (m_WchdgTimer != null) m_WchdgTimer.Start();
            if (m_KeepAliveTimer != null) m_KeepAliveTimer.Start();

        }

        /// <summary>
        /// Vérification de la présence du service NT
        /// </summary>
        private static void Timer_WchDgElapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on thread-pool threads and ticks can overlap; DoWork serializes on
            // m_Lock.
            DoWork();
        }

        private static void Timer_KeepAliveElapsed(object sender, ElapsedEventArgs e)
        {
            KeepAliveDoWork();
        }

        /// <summary>
        /// Vérification de la présence du service NT
        /// </summary>
        private static void DoWork()
        {
            lock (m_Lock)
            {
                if (!IsServiceRunning())
                {
                    // Both timers are stopped because RestartService can block for up to 30 s in
                    // StartKernel, so no further ticks queue on the lock meanwhile.
                    m_WchdgTimer.Stop();
                    m_KeepAliveTimer.Stop();
                    if (m_WatchdogState == AutomateState.Running)
                        RestartService();
                    // Checked again because RestartService may call Stop, which sets the state to
                    // Stopped and nulls both timers, so they must not be started then.
                    if (m_WatchdogState == AutomateState.Running)
                    {
                        m_WchdgTimer.Start();
                        m_KeepAliveTimer.Start();
                    }
                }
            }
        }

        private static void KeepAliveDoWork()
        {
            lock (m_Lock)
            {
                if (IsServiceRunning())
                {
                    DateTime TestDate = DateTime.Now;
                    TestDate = TestDate.AddSeconds(-1 * m_RefresKeepAliveMonitor);
                    // Example with period 15 s and NbLost 3: each tick whose last heartbeat is
                    // older than 15 s adds one, so three such ticks without a KernelAlive between
                    // them bring the count to 3 and the process is killed unless the service is in
                    // StartPending.
                    if (m_LastServerCallDate < TestDate)
                    {
                        m_CallsLostCount++;
                    }

                    if (m_CallsLostCount == m_WatchdogLifeNbLost && !IsServiceStarting())
                    {
                        // The killed service then shows as not running, so the next watchdog tick
                        // restarts it through RestartService.
                        KillKernel();
                    }
                }
            }
        }

        /// <summary>
        /// Nouvelle tentative de démarrage du service.
        /// </summary>
        private static void RestartService()
        {
            // Acts only when the service is Stopped. Traced with gaps under 30 s: counts 0, 1 and
            // 2 start normally, count 3 starts in safe mode, count 4 stops the watchdog and raises
            // OnServiceStopDetected. A gap of more than 30 s since the previous attempt resets the
            // count to 0 first.
            try
            {
                m_SvcNT.Refresh();
                if (m_SvcNT.Status == ServiceControllerStatus.Stopped)
                {
                    if (m_KernelStartCount == 0)
                        m_LastStartKernel = DateTime.Now;
                    //Reset du compteur si le redémarrage précédent date de plus de 30 s
                    if ((DateTime.Now - m_LastStartKernel).TotalSeconds > MAX_DELAY_BETWEEN_2STARTS)
                        m_KernelStartCount = 0;
                    if (m_KernelStartCount < SERVICE_RESTARTCOUNT)
                    {
                        StartKernel(false);                        
                    }
                    else if (m_KernelStartCount == SERVICE_RESTARTCOUNT)
                    {
                        //Passer le watchdog en mode dégradé
                        StartKernel(true);                       
                    }
                    else if (m_KernelStartCount > SERVICE_RESTARTCOUNT)
                    {
                        Stop();
                        //Notifier le client
                        if (OnServiceStopDetected != null) OnServiceStopDetected(null, null);
                    }

                    m_KernelStartCount++;
                    // Recorded after StartKernel returns, so the 30 s gap is measured from the end
                    // of the previous attempt, which itself can take up to 30 s.
                    m_LastStartKernel = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // Other failures are swallowed and the next tick tries again; only an exception
                // with message ARRET reaches DoWork.
                if (ex.Message == "ARRET")
                    throw ex;
            }
        }

        private static void KillKernel()
        {
            // Only the first process with that name is killed, and the lost count is reset only
            // when one was found.
            System.Diagnostics.Process[] p = Process.GetProcessesByName(SERVICE_PROCESSNAME);
            if (p != null && p.Length > 0 && p[0] != null)
            {
                p[0].Kill();
                m_CallsLostCount = 0;
            }
        }

        /// <summary>
        /// Vérification du status du service accessible depuis les autres composants.
        /// </summary>
        /// <returns></returns>
        private static bool IsServiceRunning()
        {
            bool IsRunning = false;
            try
            {
                // Requires exactly one service with that name in Running; if the query throws, the
                // error is raised and false is returned, which DoWork treats like a stopped
                // service.
                IsRunning = ServiceController.GetServices().Count(p => (p.ServiceName.Equals(SERVICENAME) && p.Status == ServiceControllerStatus.Running)) == 1;
            }
            catch (Exception ex)
            {
                if (OnErrorOccured != null) OnErrorOccured(null, new GenericEventArgs<Exception>(ex));
            }
            return IsRunning;
        }

        static bool IsServiceStarting()
        {
            bool IsStarting = false;
            try
            {
                // A query error yields false, so it does not hold back the kill in
                // KeepAliveDoWork.
                IsStarting = ServiceController.GetServices().Count(p => (p.ServiceName.Equals(SERVICENAME) && p.Status == ServiceControllerStatus.StartPending)) == 1;
            }
            catch (Exception ex)
            {
                if (OnErrorOccured != null) OnErrorOccured(null, new GenericEventArgs<Exception>(ex));
            }
            return IsStarting;
        }


        /// <summary>
        /// Stop du watchdog.
        /// </summary>
        internal static void Suspend()
        {
            // Keeps the timers and m_IsInit, unlike Stop.
            m_WatchdogState = AutomateState.Stopped;
            m_CallsLostCount = 0;
            if (m_WchdgTimer != null)  m_WchdgTimer.Stop();
            if (m_KeepAliveTimer != null) m_KeepAliveTimer.Stop();
        }

        /// <summary>
        /// Stop du watchdog.
        /// </summary>
        internal static void Stop()
        {
            // Disposes the timers; m_IsInit goes back to false so a later Start initializes again.
            m_WatchdogState = AutomateState.Stopped;
            m_IsInit = false;
            m_CallsLostCount = 0;
            if (m_WchdgTimer != null)
            {
                m_WchdgTimer.Dispose();
                // Nulling makes the null checks in Suspend and Start skip the old timers until
                // Initialize creates new ones.
                m_WchdgTimer = null;
            }
            if (m_KeepAliveTimer != null)
            {
                m_KeepAliveTimer.Dispose();
                m_KeepAliveTimer = null;
            }
        }

        /// <summary>
        /// Récupération du nom du service.
        /// </summary>
        /// <returns></returns>
        private static string GetServiceName()
        {
            // Builds FriendlyName plus .config in the executing assembly's folder and reads the
            // serviceName app setting; if the key is absent, element is null and reading Value
            // throws.
            string configFile = AppDomain.CurrentDomain.FriendlyName + ".config";
            string configPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            configMap.ExeConfigFilename = configPath + configFile;
            Configuration currentConfig = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            KeyValueConfigurationElement element = currentConfig.AppSettings.Settings["serviceName"];
            return element.Value;
        }

        internal static void KernelAlive()
        {
            // Same lock as the timer callbacks, so a reset cannot land between a tick's increment
            // and its comparison.
            lock (m_Lock)
            {
                m_CallsLostCount = 0;
                m_LastServerCallDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Démarrage du kernel, on retourne True si le service a démarrer sans erreur
        /// </summary>
        /// <param name="degrade"> Démarrage en mode dégradé sans plug = false, avec plug = true</param>
        /// <returns> Démarrage réussi = true </returns>
        private static bool StartKernel(bool degrade)
        {
            bool RunResult = true;
            try
            {
                // Every start attempt begins with a fresh lost-heartbeat count.
                m_CallsLostCount = 0;
                if (!degrade)
                {
                    // Normal starts pass the argument watchdog, the degrade branch passes
                    // watchdogsafemode; Start is called only when the status reads Stopped.
                    string[] SvcArgs = new string[1] { "watchdog" };
                    if (m_SvcNT.Status == ServiceControllerStatus.Stopped)
                        m_SvcNT.Start(SvcArgs);

                    DateTime d = DateTime.Now;
                    Console.WriteLine(d.ToString("hh:mm:ss.fff") + "[ServerStateBusiness] StartKernel attente demarrage Kernel... ");
                    // Waits at most 30 s; on timeout WaitForStatus throws, which the catch below
                    // turns into false.
                    m_SvcNT.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, MAX_DELAY_BETWEEN_2STARTS));
                    if (m_SvcNT.Status == ServiceControllerStatus.Running)
                        RunResult = true;
                    else RunResult = false;
                }
                else
                {
                    string[] SvcArgs = new string[1] { "watchdogsafemode" };
                    if (m_SvcNT.Status == ServiceControllerStatus.Stopped)
                        m_SvcNT.Start(SvcArgs);

                    m_SvcNT.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, MAX_DELAY_BETWEEN_2STARTS));
                    if (m_SvcNT.Status == ServiceControllerStatus.Running)
                        RunResult = true;
                    else
                        RunResult = false;
                }
            }
            catch (Exception ex)
            {
                RunResult = false;
            }
            return RunResult;
        }
        #endregion Method
    }
}
