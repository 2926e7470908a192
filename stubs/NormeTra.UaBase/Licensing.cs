// Stand-in for the OPC UA SDK licence manager. No licence ships with the project and the stand-in knows no licence format,
// so no licence is ever found: the SDK's own rule (ServerBase.ScheduleIncomingRequest) then allows 60 minutes from process
// start, as with a missing licence file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace NormeTra.UaBase
{
    public class ApplicationLicense
    {
        public string OwnerName { get; set; }
        public string OwnerCompanyName { get; set; }
        public bool ClientSDK { get; set; }
        public bool ServerSDK { get; set; }
        public bool IsTrial { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string ProductUriClient { get; set; }
        public string ProductUriServer { get; set; }
    }

    public class ApplicationLicenseException : Exception
    {
        public ApplicationLicenseException(string message) : base(message) { }
    }

    public static class ApplicationLicenseManager
    {
        private static readonly List<ApplicationLicense> s_licenses = new List<ApplicationLicense>();

        // reads the licence resource of the process; a licence this stand-in cannot verify is not added.
        public static void AddProcessLicenses(Assembly assembly, string resourceName)
        {
            if (assembly == null) assembly = Assembly.GetEntryAssembly();
            if (assembly == null) return;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                {
                    TraceBase<TraceStackModuleInfo>.Warning("Licence resource {0} cannot be verified; running as trial.", name);
                }
            }
        }

        public static ApplicationLicense GetAvailableLicense()
        {
            lock (s_licenses) { return (s_licenses.Count > 0) ? s_licenses[0] : null; }
        }

        public static ApplicationLicense FindLicense(string licenseCertificate)
        {
            return GetAvailableLicense();
        }

        // a licence restricted to a product uri must match the application's.
        public static void CheckProductUri(ApplicationDescription description)
        {
            ApplicationLicense license = GetAvailableLicense();
            if (license != null && !String.IsNullOrEmpty(license.ProductUriServer) && license.ProductUriServer != description.ProductUri)
            {
                throw new ApplicationLicenseException("License is restricted to the Product URI '" + license.ProductUriServer + "'.");
            }
        }
    }
}
