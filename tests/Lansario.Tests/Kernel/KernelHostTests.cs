using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Galdabex.Lansario.Application.Kernel.Kernel.Service;
using Galdabex.Lansario.Kernel.Business;
using Xunit;

namespace Lansario.Tests.Kernel
{
    /// <summary>
    /// The kernel's programs (004 console, 007 NT service) run from a copy of their output folder, with the dongle
    /// stand-in: the licence check refuses the start, the worker raises Stopping and the host ends.
    /// </summary>
    [Collection("Kernel service processes")]
    public class KernelHostTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder is the folder holding the project folders
        /// whose bin/Debug Copy reads.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        const string SERVICE = "STAKernelNTService.exe";
        /// <summary>
        /// Each test instance gets its own folder, so File.Copy never meets an existing file and no
        /// other run's logs can satisfy WaitLog.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "kernel-" + Guid.NewGuid().ToString("N"));

        // the service's process (mono-service's lock file holds its pid); 0 when it has ended
        int ServicePid()
        {
            try
            {
                string pid = File.ReadAllText(Path.Combine(m_Dir, "lock")).Trim();
                // A process that has exited but not been reaped keeps its /proc entry with state
                // zombie, so it counts as ended. A missing lock file, a missing /proc entry or an
                // unreadable pid all give 0.
                return File.ReadAllText("/proc/" + pid + "/status").Contains("zombie") ? 0 : int.Parse(pid);
            }
            catch (Exception) { return 0; }
        }

        // mono-service catches SIGTERM once OnStart has returned
        bool ServiceRunning()
        {
            int pid = ServicePid();
            string caught = pid == 0 ? null : File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7).Trim();
            // SigCgt is a hex mask in which bit n-1 stands for signal n, so bit 14 is SIGTERM
            // (15).
            return caught != null && (Convert.ToUInt64(caught, 16) & (1UL << 14)) != 0;
        }

        void StopService()
        {
            int pid = ServicePid();
            if (pid != 0)
                Process.Start("kill", "-TERM " + pid).WaitForExit();
            // Waits at most 50 × 200 ms = 10 s for the process to go. Callers assert on the
            // outcome.
            for (int i = 0; i < 50 && ServicePid() != 0; i++)
                Thread.Sleep(200);
        }

        public void Dispose()
        {
            StopService();
            // A failed delete is ignored so that cleanup never replaces the test's own result.
            try { Directory.Delete(m_Dir, true); } catch (Exception) { }
        }

        string Copy(string project)
        {
            string bin = Path.Combine(Root, project, "bin", "Debug");
            // Log is skipped so that a log left in bin/Debug by an earlier run cannot satisfy
            // WaitLog. The relative part keeps its leading separator, hence "/Log/".
            foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories).Where(f => !f.Substring(bin.Length).StartsWith("/Log/")))
            {
                // The + 1 drops that separator. If Path.Combine were given a rooted second path it
                // would discard m_Dir.
                string target = Path.Combine(m_Dir, file.Substring(bin.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return m_Dir;
        }

        Process Run(string file, string args, bool redirect = false)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = redirect, RedirectStandardOutput = redirect };
            // Lets Mono resolve paths written with backslashes or in another letter case.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // the SCM stand-in's database for -install/-uninstall
            psi.EnvironmentVariables["LANSARIO_SCM_DIR"] = Path.Combine(m_Dir, "scm");
            return Process.Start(psi);
        }

        string Log(string name)
        {
            string file = Path.Combine(m_Dir, "Log", name + ".log");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        void WaitLog(string name, string text)
        {
            // Polls for at most 150 × 200 ms = 30 s. The final Assert.Contains then shows the log
            // text if the line never came.
            for (int i = 0; i < 150 && !Log(name).Contains(text); i++)
                Thread.Sleep(200);
            Assert.Contains(text, Log(name));
        }

        [Theory]
        [InlineData("004_GaldabexLansarioApplicationKerne", "Galdabex.Lansario.Application.Kernel.Kernel.Console.exe", "")]
        [InlineData("007_GaldabexLansarioApplicationKerne", SERVICE, "-console")]
        public void Console_StartRefusedByLicence_PrintsEndMessage(string project, string exe, string args)
        {
            Copy(project);
            // ReadKey needs a terminal: the program runs under script; Enter answers the end message's key, then quits.
            using (Process p = Run("script", "-qfec \"cd " + m_Dir + " && mono " + exe + " " + args + "\" /dev/null", true))
            {
                WaitLog("Superviseur", "Stop: Invalid protection key");
                // 007 ends with the end message's key; 004 waits for Enter in its loop
                for (int i = 0; i < 3 && !p.WaitForExit(1500); i++)
                {
                    p.StandardInput.Write("\r");
                    p.StandardInput.Flush();
                }
                // After up to three Enters (1.5 s each), the program gets 20 s more to end.
                Assert.True(p.WaitForExit(20000));
                Assert.Contains("Kernel.Console : Fin", p.StandardOutput.ReadToEnd());
            }
            Assert.Contains("Start-up: Initialization", Log("Superviseur"));
        }

        // as the SCM stand-in starts it: under mono-service, the start argument picking the mode
        void StartService(string mode)
        {
            Copy("007_GaldabexLansarioApplicationKerne");
            // -l writes the pid file that ServicePid reads. WaitForExit only waits for the
            // launcher, so readiness is polled below.
            Run("mono-service", "-l:" + Path.Combine(m_Dir, "lock") + " -d:" + m_Dir + " " + Path.Combine(m_Dir, SERVICE) + " " + mode).WaitForExit();
            for (int i = 0; i < 150 && !ServiceRunning(); i++)
                Thread.Sleep(200);
            Assert.True(ServiceRunning());
            // This first stop request follows the licence refusal. The mode test expects a second
            // one after SIGTERM.
            WaitLog("DebugFile", "Request to stop the service");
        }

        [Theory]
        [InlineData("watchdog", "Start-up on watchdog request: Initialization.")]
        [InlineData("w", "Start-up on watchdog request: Initialization.")]
        [InlineData("watchdogsafemode", "without recovery file and without context file")]
        [InlineData("systray", "Start-up on user request")]
        public void Service_StartArgumentPicksMode_RefusedAndStopped(string mode, string startLine)
        {
            // The context exists before the start, so the assertion below can tell which modes
            // keep it.
            Directory.CreateDirectory(Path.Combine(m_Dir, "Context"));
            File.WriteAllText(Path.Combine(m_Dir, "Context", "RTU1.ctx"), "");

            StartService(mode);

            Assert.Contains(startLine, Log("Superviseur"));
            Assert.Contains("Stop: Invalid protection key", Log("Superviseur"));
            // only the safe mode starts without the saved contexts
            Assert.Equal(mode != "watchdogsafemode", File.Exists(Path.Combine(m_Dir, "Context", "RTU1.ctx")));

            // SIGTERM stops the service (OnStop) and ends mono-service
            StopService();
            Assert.Equal(0, ServicePid());
            // One request comes from the refusal (awaited in StartService) and one from SIGTERM.
            Assert.Equal(2, Log("DebugFile").Split('\n').Count(l => l.Contains("Request to stop the service")));
        }

        [Fact]
        public void ServiceInteraction_OverWcf()
        {
            StartService("watchdog");
            // The port is fixed. Tests in one xUnit collection run one at a time, so two services
            // never bind it together.
            IServiceInteraction kernel = new ChannelFactory<IServiceInteraction>(new BasicHttpBinding(),
                new EndpointAddress("http://localhost:8734/Galdabex.Lansario.Application.Kernel.Kernel.NTService.ServiceInteraction")).CreateChannel();
            kernel.InitInteraction();

            // stopped by the licence check; no licence read: no expiry date nor limits
            Assert.Equal(EnumWorkerState.STOPPED, kernel.GetKernelState());
            Assert.Equal(new DateTime().ToString(), kernel.GetExpiryDate());
            Assert.Equal("0", kernel.GetMaxPLNumber());
            Assert.Equal("0", kernel.GetMaxDLNumer());
            Assert.Equal("False", kernel.GetConfigurationOption());

            // the selector's start is a start on user request, refused again
            kernel.Start();
            WaitLog("Superviseur", "Start-up on user request");
            // One refusal comes from the watchdog start and one from Start().
            Assert.Equal(2, Log("Superviseur").Split('\n').Count(l => l.Contains("Stop: Invalid protection key")));
            Assert.Equal(EnumWorkerState.STOPPED, kernel.GetKernelState());
            kernel.Stop();
            Assert.Equal(EnumWorkerState.STOPPED, kernel.GetKernelState());
        }

        [Fact]
        public void InstallUninstall_RegisterWithScmStandIn()
        {
            Copy("007_GaldabexLansarioApplicationKerne");
            string services = Path.Combine(m_Dir, "scm", "services.txt");
            Run("mono", Path.Combine(m_Dir, SERVICE) + " -install").WaitForExit();
            // Each registration line is a space, the service name, a tab and the executable's full
            // path.
            Assert.Contains(" STAKernelNTService\t" + Path.Combine(m_Dir, SERVICE), File.ReadAllLines(services));

            Run("mono", Path.Combine(m_Dir, SERVICE) + " -uninstall").WaitForExit();
            // Uninstall leaves the file in place, empty. ReadAllLines would throw if the file were
            // gone.
            Assert.Empty(File.ReadAllLines(services));
        }
    }
}
