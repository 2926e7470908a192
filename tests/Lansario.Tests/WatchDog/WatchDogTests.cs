using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Galdabex.Lansario.Application.WatchDog.WatchDog.Business;
using Xunit;

namespace Lansario.Tests.WatchDog
{
    /// <summary>
    /// The watchdog (009 Worker, as 002 starts it) in its own AppDomain (its WCF config, fresh static state), watching a
    /// fake kernel registered as " STAKernelNTService" in a temporary SCM stand-in folder.
    /// </summary>
    // The watchdog kills kernel processes by name: it must not run beside the kernel host tests.
    [Collection("Kernel service processes")]
    public class WatchDogTests : IDisposable
    {
        const string SERVICENAME = " STAKernelNTService";

        // Logs each start's argument and each stop; with the file "exit" beside it, it dies 1.5 s after starting (and
        // when the test process is gone).
        const string FAKE_KERNEL = @"using System; using System.IO; using System.ServiceProcess; using System.Threading;
class K : ServiceBase {
  protected override void OnStart(string[] a) {
    File.AppendAllText(""starts.log"", string.Join("" "", a) + ""\n"");
    bool exit = File.Exists(""exit"");
    new Thread(() => { Thread.Sleep(1500); while (!exit && File.ReadAllText(""/proc/self/stat"").Split(')')[1].Split(' ')[2] != ""1"") Thread.Sleep(1000); Environment.Exit(0); }) { IsBackground = true }.Start();
  }
  protected override void OnStop() { File.AppendAllText(""starts.log"", ""stop\n""); }
  static void Main() { ServiceBase.Run(new K()); }
}";

        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "wdtest-" + Guid.NewGuid().ToString("N"));
        readonly ServiceController m_Kernel = new ServiceController(SERVICENAME);
        string m_Url;
        AppDomain m_Domain;
        WatchDogRunner m_Runner;

        public WatchDogTests()
        {
            Directory.CreateDirectory(m_Dir);
            Environment.SetEnvironmentVariable("LANSARIO_SCM_DIR", m_Dir);
            string exe = Path.Combine(m_Dir, "STAKernelNTService.exe");
            CompilerParameters p = new CompilerParameters(new[] { "System.dll", "System.ServiceProcess.dll" }, exe) { GenerateExecutable = true };
            Assert.False(new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(p, FAKE_KERNEL).Errors.HasErrors);
            ServiceRegistry.Register(SERVICENAME, exe);
        }

        void StartWatchDog()
        {
            // 002's config, on a free port.
            string port = Loopback.FreePort().ToString();
            string bin = AppDomain.CurrentDomain.BaseDirectory, config = Path.Combine(m_Dir, "WatchDog.config");
            string text = File.ReadAllText(Path.Combine(bin, "WatchDog", "Data", "WatchDog.config"));
            File.WriteAllText(config, text.Replace("18733", port));
            m_Url = Regex.Match(text, "http://[^\"]*").Value.Replace("18733", port);
            m_Domain = AppDomain.CreateDomain("watchdog", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
            m_Runner = (WatchDogRunner)m_Domain.CreateInstanceAndUnwrap(typeof(WatchDogRunner).Assembly.FullName, typeof(WatchDogRunner).FullName);
            m_Runner.Start();
        }

        IServerStateService Client()
        {
            return new ChannelFactory<IServerStateService>(new BasicHttpBinding(), new EndpointAddress(m_Url)).CreateChannel();
        }

        string[] Starts()
        {
            string log = Path.Combine(m_Dir, "starts.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        string[] WaitStarts(int count, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Starts().Count(l => l != "stop") < count && DateTime.Now < end) Thread.Sleep(200);
            return Starts();
        }

        [Fact]
        public void StoppedKernelIsRestarted()
        {
            StartWatchDog();
            Assert.Equal(ServiceControllerStatus.Running, m_Kernel.Status);
            m_Kernel.Stop();
            Assert.Equal(new[] { "watchdog", "stop", "watchdog" }, WaitStarts(2, 20));
        }

        [Fact]
        public void QuickRestartsGoToSafeModeThenStopTheWatchDog()
        {
            File.WriteAllText(Path.Combine(m_Dir, "exit"), "");
            StartWatchDog();
            // The start, quick restarts 1-3, the 4th in safe mode; the 5th stops the watchdog and tells its owner.
            Assert.Equal(new[] { "watchdog", "watchdog", "watchdog", "watchdog", "watchdogsafemode" }, WaitStarts(5, 60));
            Thread.Sleep(12000);
            Assert.Equal(5, Starts().Length);
            Assert.True(m_Runner.StopRaised);
        }

        [Fact]
        public void RestartAfterALongRun_IsNotAQuickOne()
        {
            File.WriteAllText(Path.Combine(m_Dir, "exit"), "");
            StartWatchDog();
            // The start and 2 quick restarts die; the 3rd restart lives over 30 s with its heartbeat, then stops: the
            // next restart starts a new count, so it is a normal one, not the safe mode.
            WaitStarts(3, 30);
            Thread.Sleep(500);
            File.Delete(Path.Combine(m_Dir, "exit"));
            WaitStarts(4, 30);
            IServerStateService client = Client();
            for (int i = 0; i < 16; i++)
            {
                client.IAmAlive();
                Thread.Sleep(2000);
            }
            m_Kernel.Stop();
            Assert.Equal(new[] { "watchdog", "watchdog", "watchdog", "watchdog", "stop", "watchdog" }, WaitStarts(5, 20));
        }

        [Fact]
        public void SilentKernelIsKilledAndRestarted()
        {
            StartWatchDog();
            // 2 missed IAmAlive (age limit 1.5 x 2 s) kill it: no OnStop, so no "stop" line before the restart.
            Client().SetParameters(2, 2);
            Assert.Equal(new[] { "watchdog", "watchdog" }, WaitStarts(2, 30));
        }

        [Fact]
        public void SetStateAndStopMeFromTheKernel()
        {
            StartWatchDog();
            IServerStateService client = Client();
            client.SetState(false);
            m_Kernel.Stop();
            Thread.Sleep(7000);
            Assert.Equal(new[] { "watchdog", "stop" }, Starts());

            // Watching again after a SetState(false): starts the kernel.
            client.SetState(true);
            Assert.Equal(new[] { "watchdog", "stop", "watchdog" }, WaitStarts(2, 20));

            client.StopMe();
            m_Kernel.Stop();
            Thread.Sleep(7000);
            Assert.Equal(new[] { "watchdog", "stop", "watchdog", "stop" }, Starts());
        }

        public void Dispose()
        {
            if (m_Domain != null)
            {
                try { Client().SetState(false); } catch (Exception) { }
                // Not unloaded: unloading a domain that had a WCF host crashes Mono later.
                m_Runner.Stop();
            }
            if (m_Kernel.CanStop) m_Kernel.Stop();
            m_Kernel.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            Directory.Delete(m_Dir, true);
        }
    }

    /// <summary>What 002's Main does, inside the watchdog's AppDomain.</summary>
    public class WatchDogRunner : MarshalByRefObject
    {
        Worker m_Worker = new Worker();

        public bool StopRaised { get; private set; }

        public void Start()
        {
            m_Worker.OnServiceStop += (s, e) => StopRaised = true;
            m_Worker.Start();
        }

        public void Stop()
        {
            m_Worker.Stop();
            m_Worker.Dispose();
        }
    }
}
