// Stand-in for the OPC UA SDK certificate types (ICertificate, ICertificateStore, CRLs, X.509 extensions, RSA helpers,
// certificate settings and events) that 032's certificate code calls. CRLs and extensions are read with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace NormeTra.UaBase
{
    public interface ICertificate
    {
        string Thumbprint { get; }
        string SubjectName { get; }
        string IssuerName { get; }
        DateTime ValidFrom { get; }
        DateTime ValidTo { get; }
        string SerialNumber { get; }
        bool HasPrivateKey { get; }
        bool IsCertificateAuthority { get; }
        bool IsApplicationCertificate { get; }
        X509ExtensionCollection Extensions { get; }
        string ApplicationUri { get; }
        IEnumerable<string> DomainNames { get; }
        byte[] GetRawData();
        string StorePath { get; set; }
        CertificateValidationOptions ValidationOptions { get; set; }
        X509Certificate2 InternalCertificate { get; }
    }

    public interface ICertificateStore : IEnumerable<ICertificate>, IDisposable
    {
        string StoreType { get; }
        string StorePath { get; }
        CertificateValidationOptions ValidationOptions { get; set; }
        ICertificate Find(string thumbprint);
        ICertificate Find(string thumbprint, bool needPrivateKey);
        ICertificate Find(string subjectName, string thumbprint, bool needPrivateKey);
        void Add(ICertificate certificate, bool replaceExisting, bool savePrivateKey);
        void Remove(string thumbprint);
        StatusCode IsRevoked(ICertificate issuer, ICertificate certificate);
        string GetPrivateKeyFilePath(string thumbprint);
    }

    public static class CertificateStoreType
    {
        public const string Directory = "Directory";
        public const string Windows = "Windows";
    }

    public static class CertificateKeyPairStoreType
    {
        public const string PFX = "PFX";
        public const string PEM = "PEM";
    }

    public enum WindowsStoreType { LocalMachine, CurrentUser, User, Service }

    [Flags]
    public enum CertificateValidationOptions
    {
        Default = 0x0,
        SuppressCertificateExpired = 0x1,
        SuppressHostNameInvalid = 0x2,
        SuppressRevocationStatusUnknown = 0x8,
        CheckRevocationStatusOnline = 0x10,
        CheckRevocationStatusOffine = 0x20,
        TreatAsInvalid = 0x40
    }

    public enum HashAlgorithm { Unknown = 0, SHA1 = 1, SHA256 = 2, SHA384 = 3, SHA512 = 4 }

    public enum PublicKeyAlgorithm { Unknown = 0, RSA1024 = 1, RSA2048 = 2, RSA3072 = 3, RSA4096 = 4 }

    public static class Oids
    {
        public const string Sha1WithRsaEncryption = "1.2.840.113549.1.1.5";
        public const string Sha256WithRsaEncryption = "1.2.840.113549.1.1.11";
        public const string Sha384WithRsaEncryption = "1.2.840.113549.1.1.12";
        public const string Sha512WithRsaEncryption = "1.2.840.113549.1.1.13";
    }

    // a certificate with its private key file.
    public class CertificateKeyPair
    {
        public ICertificate Certificate { get; set; }
        public byte[] PrivateKey { get; set; }
        public string PrivateKeyFormat { get; set; }
        public string PrivateKeyPassword { get; set; }
    }

    // a certificate revocation list read from a file.
    public class X509CRL
    {
        public X509CRL(string filePath) : this(File.ReadAllBytes(filePath)) { }

        public X509CRL(byte[] rawData)
        {
            RawData = rawData;
            m_crl = new X509CrlParser().ReadCrl(rawData);
        }

        public byte[] RawData { get; private set; }
        public string Issuer { get { return m_crl.IssuerDN.ToString(); } }
        public DateTime UpdateTime { get { return m_crl.ThisUpdate; } }
        public DateTime NextUpdateTime { get { return (m_crl.NextUpdate != null) ? m_crl.NextUpdate.Value : DateTime.MinValue; } }

        public bool VerifySignature(ICertificate issuer, bool throwOnError)
        {
            try
            {
                m_crl.Verify(new X509CertificateParser().ReadCertificate(issuer.GetRawData()).GetPublicKey());
                return true;
            }
            catch (Exception e)
            {
                if (throwOnError) throw new StatusException(e, StatusCodes.BadCertificateInvalid, "Could not verify signature on CRL.");
                return false;
            }
        }

        public bool IsRevoked(ICertificate certificate)
        {
            return m_crl.IsRevoked(new X509CertificateParser().ReadCertificate(certificate.GetRawData()));
        }

        private X509Crl m_crl;
    }

    // the authority key identifier extension (2.5.29.35).
    public class X509AuthorityKeyIdentifierExtension
    {
        public X509AuthorityKeyIdentifierExtension(System.Security.Cryptography.X509Certificates.X509Extension extension, bool critical)
        {
            AuthorityKeyIdentifier aki = AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(extension.RawData));
            byte[] keyId = aki.GetKeyIdentifier();
            KeyId = (keyId != null) ? BitConverter.ToString(keyId).Replace("-", "") : null;
            SerialNumber = (aki.AuthorityCertSerialNumber != null) ? aki.AuthorityCertSerialNumber.ToString(16).ToUpperInvariant() : null;
        }

        public string KeyId { get; private set; }
        public string SerialNumber { get; private set; }
    }

    // the subject alternative name extension: URIs, DNS names and IP addresses.
    public class X509SubjectAltNameExtension
    {
        public const string SubjectAltNameOid = "2.5.29.7";
        public const string SubjectAltName2Oid = "2.5.29.17";

        public X509SubjectAltNameExtension(System.Security.Cryptography.X509Certificates.X509Extension extension, bool critical)
        {
            Uris = new List<string>();
            DomainNames = new List<string>();
            IPAddresses = new List<string>();
            foreach (GeneralName name in GeneralNames.GetInstance(Asn1Object.FromByteArray(extension.RawData)).GetNames())
            {
                switch (name.TagNo)
                {
                    case GeneralName.UniformResourceIdentifier: Uris.Add(name.Name.ToString()); break;
                    case GeneralName.DnsName: DomainNames.Add(name.Name.ToString()); break;
                    case GeneralName.IPAddress: IPAddresses.Add(new System.Net.IPAddress(Asn1OctetString.GetInstance(name.Name).GetOctets()).ToString()); break;
                }
            }
        }

        public List<string> Uris { get; private set; }
        public List<string> DomainNames { get; private set; }
        public List<string> IPAddresses { get; private set; }
    }

    // RSA encryption and PKCS#1 v1.5 signatures with a certificate's keys.
    public static class RsaUtils
    {
        public static byte[] Encrypt(byte[] plainText, X509Certificate2 certificate, bool useOaep)
        {
            return ((RSACryptoServiceProvider)certificate.PublicKey.Key).Encrypt(plainText, useOaep);
        }

        public static byte[] Decrypt(ArraySegment<byte> cipherText, X509Certificate2 certificate, bool useOaep)
        {
            byte[] data = new byte[cipherText.Count];
            Array.Copy(cipherText.Array, cipherText.Offset, data, 0, cipherText.Count);
            return ((RSACryptoServiceProvider)certificate.PrivateKey).Decrypt(data, useOaep);
        }

        public static byte[] Pkcs15Sha1_Sign(ArraySegment<byte> dataToSign, X509Certificate2 certificate) { return Sign(dataToSign, certificate, "SHA1"); }
        public static byte[] Pkcs15Sha256_Sign(ArraySegment<byte> dataToSign, X509Certificate2 certificate) { return Sign(dataToSign, certificate, "SHA256"); }
        public static bool Pkcs15Sha1_Verify(ArraySegment<byte> dataToVerify, byte[] signature, X509Certificate2 certificate) { return Verify(dataToVerify, signature, certificate, "SHA1"); }
        public static bool Pkcs15Sha256_Verify(ArraySegment<byte> dataToVerify, byte[] signature, X509Certificate2 certificate) { return Verify(dataToVerify, signature, certificate, "SHA256"); }

        private static byte[] Sign(ArraySegment<byte> data, X509Certificate2 certificate, string hash)
        {
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PrivateKey;
            return rsa.SignData(data.Array, data.Offset, data.Count, hash);
        }

        private static bool Verify(ArraySegment<byte> data, byte[] signature, X509Certificate2 certificate, string hash)
        {
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            byte[] bytes = new byte[data.Count];
            Array.Copy(data.Array, data.Offset, bytes, 0, data.Count);
            return rsa.VerifyData(bytes, hash, signature);
        }
    }

    public class SignatureData
    {
        public string Algorithm { get; set; }
        public byte[] Signature { get; set; }
    }

    public class EncryptedData
    {
        public string Algorithm { get; set; }
        public byte[] Data { get; set; }
    }

    public static class XmlSignatureEnums
    {
        public static class Algorithm
        {
            public const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            public const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        }
    }

    public class CreateCertificateSettings
    {
        public string CommonName { get; set; }
        public string ApplicationUri { get; set; }
        public string SubjectName { get; set; }
        public IList<string> DomainNames { get; set; }
        public ushort KeySize { get; set; }
        public ushort HashSizeInBits { get; set; }
        public ushort LifetimeInMonths { get; set; }
        public DateTime StartTime { get; set; }
        public bool IsCA { get; set; }
        public CertificateKeyPair Issuer { get; set; }
        public string IssuerKeyFilePath { get; set; }
        public string IssuerKeyFilePassword { get; set; }
        public string PrivateKeyFormat { get; set; }
        public string PrivateKeyPassword { get; set; }
    }

    public class SignCertificateSettings
    {
        public string ApplicationUri { get; set; }
        public string SubjectName { get; set; }
        public IList<string> DomainNames { get; set; }
        public ushort HashSizeInBits { get; set; }
        public ushort LifetimeInMonths { get; set; }
        public DateTime StartTime { get; set; }
    }

    public class CreateRequestSettings
    {
        public string ApplicationUri { get; set; }
        public string SubjectName { get; set; }
        public IList<string> DomainNames { get; set; }
        public ushort HashSizeInBits { get; set; }
    }

    // the stores and certificate types an application trusts and uses.
    public class CertificateGroup
    {
        public string Name { get; set; }
        public string TrustedStoreLocation { get; set; }
        public string IssuersStoreLocation { get; set; }
        public CertificateType[] CertificateTypes { get; set; }

        public class CertificateType
        {
            public NodeId Id { get; set; }
            public string StorePath { get; set; }
            public string SubjectName { get; set; }
            public string Thumbprint { get; set; }
            public PublicKeyAlgorithm PublicKeyAlgorithm { get; set; }
            public HashAlgorithm HashAlgorithm { get; set; }
        }
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public delegate void CreateCertificateEventHandler(object sender, CreateCertificateEventArgs e);

    // raised when the application certificate is missing; a handler may supply one.
    public class CreateCertificateEventArgs : EventArgs
    {
        public CreateCertificateEventArgs(ApplicationInstance application, NormeTra.UaSchema.CertificateIdentifier settings, List<string> domainNames, bool silent)
        {
            Application = application;
            Settings = settings;
            DomainNames = domainNames;
            Silent = silent;
        }

        public ApplicationInstance Application { get; private set; }
        public NormeTra.UaSchema.CertificateIdentifier Settings { get; private set; }
        public List<string> DomainNames { get; private set; }
        public bool Silent { get; private set; }
        public ICertificate NewCertificate { get; set; }
        public bool UpdateConfiguration { get; set; }
    }

    public delegate void CreateHttpsCertificateEventHandler(object sender, CreateHttpsCertificateEventArgs e);

    public class CreateHttpsCertificateEventArgs : EventArgs
    {
        public CreateHttpsCertificateEventArgs(ApplicationInstance application, Uri url, StatusCode error)
        {
            Application = application;
            Url = url;
            Error = error;
        }

        public ApplicationInstance Application { get; private set; }
        public Uri Url { get; private set; }
        public StatusCode Error { get; private set; }
    }

    public delegate void UntrustedCertificateEventHandler(object sender, UntrustedCertificateEventArgs e);

    // raised when a peer certificate is not trusted; a handler may accept (and persist) it.
    public class UntrustedCertificateEventArgs : EventArgs
    {
        public UntrustedCertificateEventArgs(ApplicationInstance application, CertificateValidationEventArgs e)
        {
            Application = application;
            Certificate = e.Certificate;
            Issuers = e.Issuers;
            Error = e.Error;
        }

        public ApplicationInstance Application { get; private set; }
        public ICertificate Certificate { get; private set; }
        public ICertificate[] Issuers { get; private set; }
        public StatusCode Error { get; private set; }
        public bool Accept { get; set; }
        public bool AcceptAll { get; set; }
        public bool Persist { get; set; }
    }
}
