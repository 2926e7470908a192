// Plain stand-ins for the Windows-only parts of the OPC UA SDK that 032 calls: crypt32 store access (Win32), http.sys SSL
// bindings and URL ACLs (HttpAccessRule), the Windows firewall, file ACLs, the service installer and the licence About dialog.
// None of these exists under Mono/Linux: stores do not open, queries find nothing, changes report failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace NormeTra.UaBase
{
    internal static class Win32
    {
        private static StatusException NotAvailable() { return new StatusException(StatusCodes.BadNotSupported, "Windows certificate stores are not available on this platform."); }

        /// <summary>
        /// In this stub every store handle is IntPtr.Zero and no certificate is ever found, while
        /// on Windows crypt32 opens the named store.
        /// </summary>
        public static IntPtr OpenStore(WindowsStoreType storeType, string symbolicName, bool readOnly, bool createAlways, bool includeArchived) { return IntPtr.Zero; }
        public static void CertCloseStore(IntPtr hStore, int flags) { }
        public static IntPtr CertDuplicateCertificateContext(IntPtr hContext) { return IntPtr.Zero; }
        public static void CertFreeCertificateContext(IntPtr hContext) { }
        public static IntPtr FindCertificate(IntPtr hStore, string thumbprint) { return IntPtr.Zero; }
        public static void AddCertificateToWindowsStore(bool localMachine, string symbolicName, X509Certificate2 certificate) { throw NotAvailable(); }
        public static void RemoveCertificateFromStore(IntPtr hStore, string thumbprint) { throw NotAvailable(); }
        public static object GetCspKeyContainerInfo(IntPtr hStore, string thumbprint, string symbolicName, WindowsStoreType storeType) { return null; }
        public static FileInfo GetKeyFileInfo(string uniqueKeyContainerName, WindowsStoreType storeType, string serviceNameOrUserSid) { return null; }
        public static IList<WindowsCertificateStore> EnumerateStores(WindowsStoreType storeType, string hostName, string serviceNameOrUserSid) { return new List<WindowsCertificateStore>(); }
    }

    public enum AccessRight { None = 0, Run = 1, Update = 2, Administer = 3 }

    public class AccessRule
    {
        public IdentityReference Identity { get; set; }
        public AccessRight Right { get; set; }
    }

    // a Windows account or group by name or SID.
    public class AccountInfo
    {
        public string Sid { get; private set; }

        public static AccountInfo Create(string nameOrSid)
        {
            return new AccountInfo { Sid = nameOrSid };
        }

        public IdentityReference GetIdentityReference() { return new NTAccount(Sid); }
    }

    public static class AccessUtils
    {
        public static void SetAccessRules(string path, IList<AccessRule> rules, bool replaceExisting)
        {
            throw new StatusException(StatusCodes.BadNotSupported, "Windows access rules are not available: {0}", path);
        }
    }

    public class SslCertificateBinding
    {
        public IPAddress IPAddress { get; set; }
        public ushort Port { get; set; }
        public string Thumbprint { get; set; }
        public Guid ApplicationId { get; set; }
    }

    public static class HttpAccessRule
    {
        public static List<SslCertificateBinding> GetSslCertificateBindings() { return new List<SslCertificateBinding>(); }

        public static SslCertificateBinding FindSslCertificateBinding(Uri url) { return null; }

        // with no http.sys there is never a certificate bound to an https address.
        public static StatusCode CheckForHttpsCertificate(List<SslCertificateBinding> bindings, Uri url)
        {
            return new StatusCode(StatusCodes.BadNotSupported, "No SSL certificate binding for {0} (http.sys not available).", url);
        }

        public static void SetSslCertificateBinding(SslCertificateBinding binding) { throw new StatusException(StatusCodes.BadNotSupported, "http.sys is not available."); }
        public static void DeleteSslCertificateBinding(IPAddress address, ushort port) { throw new StatusException(StatusCodes.BadNotSupported, "http.sys is not available."); }
        public static void SetAccessRules(Uri url, IList<AccessRule> rules, bool replaceExisting) { throw new StatusException(StatusCodes.BadNotSupported, "http.sys is not available."); }
    }

    public static class FirewallUtils
    {
        public static bool CheckFirewallAccess(string executablePath, IList<string> baseAddresses) { return false; }
        public static void SetFirewallAccess(string applicationName, string executablePath, IList<string> baseAddresses) { throw new StatusException(StatusCodes.BadNotSupported, "The Windows firewall is not available."); }
        public static void RemoveFirewallAccess(string executablePath, IList<string> baseAddresses) { throw new StatusException(StatusCodes.BadNotSupported, "The Windows firewall is not available."); }
    }

    public enum StartMode { Boot = 0, System = 1, Auto = 2, Manual = 3, Disabled = 4 }

    public static class ServiceInstaller
    {
        /// <summary>
        /// Always false here, with delayedAutoStart left as passed, since there is no Windows
        /// service manager to register with.
        /// </summary>
        public static bool InstallService(string executablePath, string serviceName, string displayName, string description, StartMode startMode, string userName, string password, ref bool delayedAutoStart) { return false; }
        public static bool UnInstallService(string serviceName) { return false; }
        public static bool StartService(string serviceName) { return false; }
    }

    // the licence dialog (WinForms); only shown to an interactive user, which Mono never reports.
    public class AboutDlg : IDisposable
    {
        public AboutDlg(ApplicationLicense license) { m_license = license; }

        public void ShowDialog()
        {
            Console.WriteLine((m_license == null) ? "OPC UA SDK: no licence found, 60 minute trial." : "OPC UA SDK licence: " + m_license.OwnerName + " / " + m_license.OwnerCompanyName);
        }

        public void Dispose() { }

        private ApplicationLicense m_license;
    }
}
