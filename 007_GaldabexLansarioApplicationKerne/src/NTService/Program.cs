/*
 * Entry point that dispatches on a single switch starting with '-' or '/'. Install and uninstall
 * go to SelfInstaller, console runs the worker in the foreground, and the watchdog, safe-mode and
 * systray switches run the service with matching flags. Any other argument list, such as none, two
 * arguments, or one without the prefix, runs it as a plain service. An unknown prefixed switch
 * does nothing and the process exits.
 */
using System;
using System.ServiceProcess;

using Galdabex.Lansario.Kernel.Business;

namespace Galdabex.Lansario.Application.Kernel.Kernel.NTService
{

    static class Program
    {

        static bool Continue = true;

        static void Main(string[] args)
        {
            // Length above 1 requires text after the prefix; for example "/WSM" becomes "wsm" and
            // launches with (false, true, true).
            if (args != null && args.Length == 1 && args[0].Length > 1 && (args[0][0] == '-' || args[0][0] == '/'))
            {
                switch (args[0].Substring(1).ToLower())
                {
                    case "install":
                    case "i":
                        SelfInstaller.InstallMe();
                        break;

                    case "uninstall":
                    case "u":
                        SelfInstaller.UninstallMe();
                        break;

                    case "console":
                    case "c":
                        {
                            Console();
                        }
                        break;

                    case "watchdog":
                    case "w":
                        LaunchService(false, true, false);
                        break;
                    case "watchdogsafemode":
                    case "wsm":
                        LaunchService(false, true, true);
                        break;
                    case "systray":
                    case "s":
                        LaunchService(true, false, false);
                        break;

                    default:
                        break;
                }
            }
            else
            {
                LaunchService(false, false, false);
            }

        }

        static void LaunchService(bool BySystray, bool ByWatchdog, bool ByWatchdogSafeMode)
        {
            ServiceBase.Run(new ServiceBase[] { new KernelService(BySystray, ByWatchdog, ByWatchdogSafeMode) });
        }

        private static WorkerService worker;
        static void Console()
        {
            System.Console.WriteLine("Kernel.Console : Debut");
            worker = WorkerService.Instance;
            WorkerService.Stopping += new EventHandler(WorkerService_Stopping);
            worker.Init();
            // Console mode starts the worker with the same NTService mode a plain service start
            // uses.
            worker.Start(EnumWorkerStarMode.NTService);

            while (Continue)
            {
                // ReadKey blocks, so a Continue cleared by the Stopping handler is only seen after
                // the next key press.
                if (System.Console.ReadKey().Key == ConsoleKey.Enter)
                {
                    break;
                }
            }
        }

        private static void WorkerService_Stopping(object sender, EventArgs e)
        {
            Continue = false;
            if (worker != null)
            {
                worker.Stop(EnumWorkerStopMode.NTService);
            }

            System.Console.WriteLine("Kernel.Console : Fin");
            // Waits for a key so the end message stays visible before the handler returns.
            System.Console.ReadKey();
        }
    }
}
