/*
 * Runs the kernel as a Windows service. The constructor fixes a start mode from the launch flags,
 * and OnStart lets a start argument override it. OnStart then initialises and starts the shared
 * WorkerService singleton and opens a WCF host for ServiceInteraction clients. OnStop stops the
 * worker with the NTService stop mode, and the worker's static Stopping event is wired to Stop, so
 * a worker that stops itself takes the service down too. KernelServiceInstaller registers the
 * process to run as LocalSystem with automatic start.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;

using Galdabex.Lansario.Application.Kernel.Kernel.Service;
using Galdabex.Lansario.Kernel.Business;

namespace Galdabex.Lansario.Application.Kernel.Kernel.NTService
{
    public class KernelService : ServiceBase
    {
        #region Constructeurs

        /// <summary>
        /// When several flags are true, Systray wins over WatchdogSafeMode, which wins over
        /// Watchdog; Program's safe-mode switch passes (false, true, true) and so yields
        /// WatchdogSafeMode. With no flag set the field keeps NTService.
        /// </summary>
        public KernelService(bool LaunchedBySystray, bool LaunchedByWatchdog, bool LaunchedByWatchdogSafeMode)
        {
            InitializeComponent();

            // Mode given by the command line switch; a start argument read in OnStart overrides it.
            if (LaunchedBySystray)
                m_StartMode = EnumWorkerStarMode.Systray;
            else if (LaunchedByWatchdogSafeMode)
                m_StartMode = EnumWorkerStarMode.WatchdogSafeMode;
            else if (LaunchedByWatchdog)
                m_StartMode = EnumWorkerStarMode.Watchdog;

            // Stopping is static, so this attaches one handler per KernelService instance, and
            // nothing here detaches it.
            WorkerService.Stopping += WorkerService_Stopping;
        }

        private EnumWorkerStarMode m_StartMode = EnumWorkerStarMode.NTService;

        /// <summary>
        /// The worker stopped itself (licence, configuration): the service stops too, and so does the worker, also when a
        /// client's start (ServiceInteraction) refused it after the service had let the worker go.
        /// </summary>
        private void WorkerService_Stopping(object sender, EventArgs e)
        {
            worker = WorkerService.Instance;
            Stop();
        }

        /// <summary>
        /// Set in OnStart and in the Stopping handler, and cleared by OnStop.
        /// </summary>
        private WorkerService worker;

        protected override void OnStart(string[] args)
        {
            try
            {
                EnumWorkerStarMode mode = m_StartMode;

                // Only the first start argument selects the mode, compared case-insensitively. Any
                // other value keeps the mode of the command line.
                if (args != null && args.Count() > 0 && args[0] != null && args[0].Length > 0)
                {
                    // For example, an argument of "WSM" lowers to "wsm" and selects
                    // WatchdogSafeMode, while "console" falls to default and leaves the mode
                    // unchanged.
                    switch (args[0].ToLower())
                    {
                        case "systray":
                        case "s":
                            mode = EnumWorkerStarMode.Systray;
                            break;
                        case "watchdog":
                        case "w":
                            mode = EnumWorkerStarMode.Watchdog;
                            break;
                        case "watchdogsafemode":
                        case "wsm":
                            mode = EnumWorkerStarMode.WatchdogSafeMode;
                            break;
                        default:
                            break;
                    }
                }

                worker = WorkerService.Instance;

                // Init runs before Start. The interaction host opens only after both return, so if
                // either throws, the catch below runs and no host is opened.
                worker.Init();

                worker.Start(mode);

                InitHostInteraction();
            }
            catch (Exception ex)
            {
                var message = $"Unhandled exception: {ex}\n";
                // Appends each nested inner exception on its own line after the top-level text.
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    message += $"{inner}\n";
                }
                File.WriteAllText("C:\\OpcUaError.txt", message);

                Galdabex.Lansario.Framework.Logger.LogHandler.Write(0, 0, string.Format("Unhandled exception: {0}", ex), "DebugFile", Framework.Logger.SeverityLevel.Error);
                // Requesting a stop here runs OnStop, which stops the worker only if the singleton
                // was obtained before the failure.
                Stop();
            }

        }

        private ServiceHost m_HostInteraction;
        private void InitHostInteraction()
        {
            // Built from the type alone, the host takes its endpoints from the application
            // configuration.
            m_HostInteraction = new ServiceHost(typeof(ServiceInteraction));
            try
            {
                if (m_HostInteraction != null)
                {
                    m_HostInteraction.Open();
                }
            }
            catch (Exception ex)
            {
                // A failed Open is logged but not rethrown, so the service keeps running with the
                // worker started but without client interaction.
                File.WriteAllText("C:\\OpcUaError2.txt", string.Format("Exception in the service: {0}", ex));

                Galdabex.Lansario.Framework.Logger.LogHandler.Write(0, 0, "Exception in the service: " + ex, "DebugFile", Framework.Logger.SeverityLevel.Error);
            }
        }

        protected override void OnStop()
        {
            Galdabex.Lansario.Framework.Logger.LogHandler.Write(0, 0, "Request to stop the service", "DebugFile", Framework.Logger.SeverityLevel.Warning);

            // Clearing the field after stopping makes a repeated stop request skip the worker
            // call.
            if (worker != null)
            {
                worker.Stop(EnumWorkerStopMode.NTService);
                worker = null;
            }
        }

        #endregion

        #region Methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        private IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "LANSARIO";
        }
    }
}

namespace Galdabex.Lansario.Application.Kernel.Kernel.NTService
{

    [RunInstaller(true)]
    public class KernelServiceInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Shared with SelfInstaller, which registers and unregisters the service under this name.
        /// </summary>
        public const string SERVICENAME = " STAKernelNTService";

        public KernelServiceInstaller()
        {
            System.ServiceProcess.ServiceProcessInstaller ProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            ProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

            // Starts the service automatically under the LocalSystem account set above, with the
            // same text as name and display name.
            System.ServiceProcess.ServiceInstaller ServiceInstaller = new ServiceInstaller { StartType = ServiceStartMode.Automatic, ServiceName = SERVICENAME, DisplayName = " STAKernelNTService", Description = "GALDABEX LANSARIO Noyau du Serveur OPC-UA" };
            this.Installers.Add(ServiceInstaller);
            this.Installers.Add(ProcessInstaller);

        }
    }
}
