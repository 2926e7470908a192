// Stand-in for System.ServiceProcess.ServiceController (Windows SCM client). Services come from ServiceRegistry;
// Start runs the exe under mono-service (lock file = pid file), Status reads that pid, Stop sends it SIGTERM
// (mono-service then calls OnStop). The process runs from a copy of the mono binary named after the exe, so that
// Process.GetProcessesByName(<exe name>) finds the service's own process, as on Windows.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// Read live from the pid file and the process (Refresh has nothing cached to drop): Running once mono-service
        /// catches SIGTERM, which it sets up when OnStart has returned; StartPending before.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                int pid;
                return GetStatus(out pid);
            }
        }

        public bool CanStop { get { return Status == ServiceControllerStatus.Running; } }

        public void Refresh()
        {
        }

        public static ServiceController[] GetServices()
        {
            return ServiceRegistry.Read().Keys.Select(n => new ServiceController(n)).ToArray();
        }

        public void Start()
        {
            Start(new string[0]);
        }

        public void Start(string[] args)
        {
            string exePath;
            if (!ServiceRegistry.Read().TryGetValue(ServiceName, out exePath))
                throw new InvalidOperationException("Service " + ServiceName + " was not found.");
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("An instance of the service " + ServiceName + " is already running.");

            // mono's install: <prefix>/lib/mono/4.5/mscorlib.dll, <prefix>/lib/mono/4.5/mono-service.exe, <prefix>/bin/mono
            string monoLib = Path.GetDirectoryName(typeof(object).Assembly.Location);
            string mono = Path.GetFullPath(Path.Combine(monoLib, "../../../bin/mono"));
            string host = Path.Combine(ServiceRegistry.Folder, Path.GetFileNameWithoutExtension(exePath));
            if (!File.Exists(host)) File.Copy(mono, host);

            string pidFile = ServiceRegistry.FilePath(ServiceName, ".pid");
            File.Delete(pidFile);
            string[] cmd = new[] { Path.Combine(monoLib, "mono-service.exe"), "-l:" + pidFile, "-d:" + Path.GetDirectoryName(exePath), Path.GetFileName(exePath) }
                .Concat(args ?? new string[0]).ToArray();
            // Started straight from the host (no shell between), so that mono names the process after it, in a session of
            // its own (the service outlives the program and terminal that start it): setsid execs it, from a copy named
            // after the host, the name mono keeps for the children it starts. The exe is named relative to its folder
            // (-d:), so that the domain's FriendlyName is its file name, as on Windows.
            string session = Path.Combine(ServiceRegistry.Folder, "session", Path.GetFileName(host));
            Directory.CreateDirectory(Path.GetDirectoryName(session));
            if (!File.Exists(session)) File.Copy("/usr/bin/setsid", session);
            ProcessStartInfo psi = new ProcessStartInfo(session, string.Join(" ", new[] { host }.Concat(cmd).Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        public void Stop()
        {
            int pid;
            if (GetStatus(out pid) != ServiceControllerStatus.Running)
                throw new InvalidOperationException("The service " + ServiceName + " cannot accept control messages at this time.");
            kill(pid, SIGTERM);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>Stopped when there is no pid file, or its process is gone or a zombie.</summary>
        ServiceControllerStatus GetStatus(out int pid)
        {
            pid = 0;
            try
            {
                pid = int.Parse(File.ReadAllText(ServiceRegistry.FilePath(ServiceName, ".pid")).Trim());
                string[] status = File.ReadAllLines("/proc/" + pid + "/status");
                if (status.First(l => l.StartsWith("State:")).Contains("zombie"))
                    return ServiceControllerStatus.Stopped;
                ulong caught = Convert.ToUInt64(status.First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16);
                return (caught & (1UL << (SIGTERM - 1))) != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
            }
            catch (Exception)
            {
                return ServiceControllerStatus.Stopped;
            }
        }
    }
}
