extern alias scm;
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace Galdabex.Lansario.Application.Kernel.Kernel.NTService
{
    public static class SelfInstaller
    {
        /// <summary>
        /// Path of this assembly. The install helper runs the installers marked RunInstaller in it,
        /// such as KernelServiceInstaller.
        /// </summary>
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;

        public static bool InstallMe()
        {
            try
            {
                // Any failure is swallowed, and only the return value reports it. Main ignores
                // that value.
                // Mono's ManagedInstallerClass throws NotImplementedException: the service is
                // registered with the SCM stand-in (stubs/ServiceController) instead.
                scm::System.ServiceProcess.ServiceRegistry.Register(KernelServiceInstaller.SERVICENAME, _exePath);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static bool UninstallMe()
        {
            try
            {
                scm::System.ServiceProcess.ServiceRegistry.Unregister(KernelServiceInstaller.SERVICENAME);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool IsInstalled(string serviceName)
        {
            // Service names are compared exactly, so the match is case-sensitive.
            if (!ServiceController.GetServices().Any(s => s.ServiceName == serviceName))
            {
                return false;
            }
            return true;
        }
    }

}
