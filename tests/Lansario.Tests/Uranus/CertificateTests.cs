using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Galdabex.Uranus.Framework.Environment;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Security;
using Galdabex.Uranus.Framework.TlsCallback;
using Xunit;

namespace Lansario.Tests.Uranus
{
    /// <summary>
    /// A test authority made through 030 (openssl wrapper under OpenSSL/ beside the assemblies) and a device
    /// certificate "product.12345" it signs.
    /// </summary>
    public class CertificateAuthorityFixture
    {
        public const string CaName = "Lansario Test CA";
        public const string DeviceName = "product.12345";

        public CertificateAuthorityFixture()
        {
            Folder = UranusEnvironment.GetApplicationProgramDataSubFolder("CertificateTests");
            CaCertificate = Path.Combine(Folder, "ca.crt");
            CaKey = Path.Combine(Folder, "ca.key");
            DeviceCertificate = Path.Combine(Folder, "device.crt");
            DeviceKey = Path.Combine(Folder, "device.key");
            string csr = Path.Combine(Folder, "device.csr");
            foreach (string file in Directory.GetFiles(Folder))
            {
                File.Delete(file);
            }

            // Mono opens the stores with OpenExistingOnly: a fresh machine has to create them once.
            foreach (StoreName name in new[] { StoreName.My, StoreName.Root, StoreName.CertificateAuthority, StoreName.Disallowed })
            {
                X509Store store = new X509Store(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Close();
            }

            CertificateManager.Initialize(true);
            CertificateManager.InitializeConfigurationFile();
            CaCreated = CertificateManager.CreateRsaSelfSignedCertificate(2048, 30, CaName, CaKey, CaCertificate);
#pragma warning disable 618
            CsrExported = CertificateManager.ExportApplicationRsaCsr(DeviceName, csr, 2048, DeviceKey, "digitalSignature, keyEncipherment", "serverAuth, clientAuth", new List<string> { "127.0.0.1" });
#pragma warning restore 618
            DeviceSigned = CertificateManager.Sign(csr, DeviceCertificate, 30, CaCertificate, CaKey);
        }

        public string Folder { get; }
        public string CaCertificate { get; }
        public string CaKey { get; }
        public string DeviceCertificate { get; }
        public string DeviceKey { get; }
        public bool CaCreated { get; }
        public bool CsrExported { get; }
        public bool DeviceSigned { get; }
    }

    [CollectionDefinition("Uranus")]
    public class UranusCollection : ICollectionFixture<CertificateAuthorityFixture>
    {
    }

    [Collection("Uranus")]
    public class CertificateTests
    {
        private readonly CertificateAuthorityFixture m_Ca;

        public CertificateTests(CertificateAuthorityFixture ca)
        {
            m_Ca = ca;
        }

        [Fact]
        public void SelfSignedAuthority_IsCreated()
        {
            Assert.True(m_Ca.CaCreated);
            X509Certificate2 ca = new X509Certificate2(m_Ca.CaCertificate);
            Assert.Equal("CN=" + CertificateAuthorityFixture.CaName, ca.Subject);
            Assert.Equal(ca.Subject, ca.Issuer);
            Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        }

        [Fact]
        public void DeviceCertificate_IsSignedByTheAuthority()
        {
            Assert.True(m_Ca.CsrExported && m_Ca.DeviceSigned);
            X509Certificate2 device = new X509Certificate2(m_Ca.DeviceCertificate);
            Assert.Equal("CN=" + CertificateAuthorityFixture.DeviceName, device.Subject);
            Assert.Equal("CN=" + CertificateAuthorityFixture.CaName, device.Issuer);
            Assert.True(CertificateManager.IsProductCertificate(m_Ca.DeviceCertificate));
        }

        [Fact]
        public void RevokedCertificate_IsListedInAValidCrl()
        {
            string crl = Path.Combine(m_Ca.Folder, "revoked.crl");
            Assert.True(CertificateManager.RevokeCertificate(m_Ca.DeviceCertificate, m_Ca.CaCertificate, m_Ca.CaKey));
            Assert.True(CertificateManager.ExportCrl(crl, m_Ca.CaCertificate, m_Ca.CaKey));

            Assert.True(CertificateManager.ControlAuthorityRevocationList("CN=" + CertificateAuthorityFixture.CaName, crl));
            // An expected name that is only the start of the issuer's is another authority.
            Assert.False(CertificateManager.ControlAuthorityRevocationList("CN=Lansario Test", crl));
            string serial = new X509Certificate2(m_Ca.DeviceCertificate).SerialNumber;
            Assert.Contains(File.ReadAllLines(Path.Combine(UranusEnvironment.GetApplicationProgramAppDataFolder(), "index.txt")), x => x.StartsWith("R\t") && x.Contains(serial));
        }

        [Fact]
        public void DeviceCertificateAndKey_ArePackagedAndImported()
        {
#pragma warning disable 618
            string subject = CertificateManager.ImportApplicationCertificate(CertificateAuthorityFixture.DeviceName, CertificateBank.CurrentUser, m_Ca.DeviceKey, m_Ca.DeviceCertificate, true, "", false);
#pragma warning restore 618

            // The package stays in Temp (deleteKey false) and Mono reads it with its key; Mono's store itself keeps no
            // private key, so the key is checked on the package.
            string package = Path.Combine(UranusEnvironment.GetApplicationProgramTempFolder(), UranusEnvironment.GetProduct() + ".pfx");
            Assert.Contains(CertificateAuthorityFixture.DeviceName, subject);
            Assert.True(new X509Certificate2(package, "<PKCS8_PASSWORD>").HasPrivateKey);
            Assert.True(CertificateManager.IsApplicationCertificateInStore(CertificateBank.CurrentUser, CertificateAuthorityFixture.DeviceName));
            CertificateManager.RemoveApplicationCertificate(CertificateBank.CurrentUser, CertificateManager.FieldType.SubjectName, subject);
        }

        [Fact]
        public void Crl_IsImportedIntoTheRootStore()
        {
            string crl = Path.Combine(m_Ca.Folder, "import.crl");
            Assert.True(CertificateManager.ExportCrl(crl, m_Ca.CaCertificate, m_Ca.CaKey));

            // Mono keeps the root store ("Trust") of the user under ~/.config/.mono/certs.
            string trust = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), ".mono", "certs", "Trust");
            string[] before = Directory.GetFiles(trust, "*.crl");

            Assert.True(CertificateManager.ImportAuthorityRevokedCertificateList(CertificateBank.CurrentUser, crl, "CN=" + CertificateAuthorityFixture.CaName));
            string[] added = Directory.GetFiles(trust, "*.crl").Except(before).ToArray();
            Assert.Single(added);
            File.Delete(added[0]);
        }

        [Fact]
        public void ExpiredCrl_IsRejected()
        {
            string crl = Path.Combine(m_Ca.Folder, "expired.crl");
            string arguments = string.Format("ca -gencrl -config \"{0}\" -cert \"{1}\" -keyfile \"{2}\" -passin pass:\"<PKCS8_PASSWORD>\" -crl_lastupdate 20200101000000Z -crl_nextupdate 20200105000000Z -out \"{3}\"",
                Path.Combine(UranusEnvironment.GetApplicationProgramTempFolder(), "openssl.cnf"), m_Ca.CaCertificate, m_Ca.CaKey, crl);
            Assert.True(ProcessLauncher.ProcessAction(m_Ca.Folder, "openssl", arguments, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("HOME", UranusEnvironment.GetApplicationProgramTempFolder()) }));

            Assert.False(CertificateManager.ControlAuthorityRevocationList("CN=" + CertificateAuthorityFixture.CaName, crl));
        }

        [Fact]
        public void PackagePassword_IsChanged_WithTheSameCertificateAndKey()
        {
            string package = Path.Combine(m_Ca.Folder, "device.pfx");
            string arguments = string.Format("pkcs12 -export -inkey \"{0}\" -in \"{1}\" -passin pass:\"<PKCS8_PASSWORD>\" -out \"{2}\" -passout pass:old", m_Ca.DeviceKey, m_Ca.DeviceCertificate, package);
            Assert.True(ProcessLauncher.ProcessAction(m_Ca.Folder, "openssl", arguments, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("HOME", UranusEnvironment.GetApplicationProgramTempFolder()) }));

            Assert.True(CertificateManager.ChangePackagePassword(package, "old"));
            X509Certificate2 changed = new X509Certificate2(package, "<PKCS8_PASSWORD>");
            Assert.Equal(new X509Certificate2(m_Ca.DeviceCertificate).Thumbprint, changed.Thumbprint);
            Assert.True(changed.HasPrivateKey);
        }

        [Fact]
        public void EccSelfSignedCertificate_KeyIsWrittenUnderThePassword()
        {
            string key = Path.Combine(m_Ca.Folder, "ecc.key");
            Assert.True(CertificateManager.CreateEccSelfSignedCertificate(30, "Lansario Test ECC", key, Path.Combine(m_Ca.Folder, "ecc.crt")));

            Assert.Contains("BEGIN ENCRYPTED PRIVATE KEY", File.ReadAllText(key));
        }

        [Fact]
        public void FileOpensslCannotRead_IsRejectedAsCrl()
        {
            string crl = Path.Combine(m_Ca.Folder, "garbage.crl");
            File.WriteAllText(crl, "not a revocation list");

            Assert.False(CertificateManager.ControlAuthorityRevocationList("CN=" + CertificateAuthorityFixture.CaName, crl));
        }

        [Fact]
        public void TlsCallback_OnALoopbackHandshake_AcceptsTheProductCertificate_AndRejectsAnotherCommonName()
        {
            Assert.Contains(CertificateAuthorityFixture.CaName, CertificateManager.ImportAuthorityCertificate(CertificateBank.CurrentUser, m_Ca.CaCertificate));
#pragma warning disable 618
            string subject = CertificateManager.ImportApplicationCertificate(CertificateAuthorityFixture.DeviceName, CertificateBank.CurrentUser, m_Ca.DeviceKey, m_Ca.DeviceCertificate, true, "", false);
#pragma warning restore 618
            X509Certificate2 server = new X509Certificate2(Path.Combine(UranusEnvironment.GetApplicationProgramTempFolder(), UranusEnvironment.GetProduct() + ".pfx"), "<PKCS8_PASSWORD>");
            string productLog, otherLog;
            bool product = Handshake(server, "product.", out productLog);
            bool other = Handshake(server, "mngt.", out otherLog);

            X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Remove(new X509Certificate2(m_Ca.CaCertificate));
            root.Close();
            CertificateManager.RemoveApplicationCertificate(CertificateBank.CurrentUser, CertificateManager.FieldType.SubjectName, subject);
            Assert.True(product, productLog);
            Assert.False(other);
            Assert.Contains("2-mngt.", otherLog);
        }

        /// <summary>
        /// The chain Mono's TLS layer hands to the callback holds the leaf only, with null element statuses (the
        /// callback would throw NullReferenceException), so the chain is built again by Mono's X509Chain.
        /// </summary>
        private static X509Chain ManagedChain(X509Certificate certificate)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(new X509Certificate2(certificate));
            return chain;
        }

        /// <summary>
        /// TLS client on loopback checking the server certificate as 016 does (callback of 031, platform errors not passed on).
        /// </summary>
        private static bool Handshake(X509Certificate2 serverCertificate, string commonName, out string errorLog)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task server = Task.Run(() =>
            {
                using (TcpClient peer = listener.AcceptTcpClient())
                using (SslStream stream = new SslStream(peer.GetStream()))
                {
                    try
                    {
                        stream.AuthenticateAsServer(serverCertificate, false, SslProtocols.Tls12, false);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            string log = string.Empty;
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                using (SslStream stream = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) =>
                    new CertificateValidationCallback().ServerCertificateValidation(certificate, ManagedChain(certificate), SslPolicyErrors.None, commonName, "127.0.0.1", X509KeyUsageFlags.DigitalSignature, false, out log)))
                {
                    stream.AuthenticateAsClient("127.0.0.1");
                    return true;
                }
            }
            catch (AuthenticationException)
            {
                return false;
            }
            finally
            {
                errorLog = log;
                server.Wait(5000);
                listener.Stop();
            }
        }
    }
}
