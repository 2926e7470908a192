using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Represents an X.509 certificate.
    /// </summary>
    public class Certificate : ICertificate, IFormattable
    {
        #region Constructors
        /// <summary>
        /// Creates a new instance using the specified file.
        /// </summary>
        public Certificate(string fileName)
        {
            m_certificate = new X509Certificate2(fileName);
        }

        /// <summary>
        /// Creates a new instance using the PKCS#12 encoded private key.
        /// </summary>
        public Certificate(byte[] privateKey, string password)
        {
            // Keys loaded this way are marked exportable so they can be exported again later.
            m_certificate = new X509Certificate2(privateKey, FormatPassword(password), X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Creates a new instance using the PKCS#12 encoded private key.
        /// </summary>
        public Certificate(string fileName, string password)
        {
            m_certificate = new X509Certificate2(fileName, FormatPassword(password), X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Creates a new instance using the der encoding.
        /// </summary>
        public Certificate(byte[] bytes)
        {
            m_certificate = new X509Certificate2(bytes);
        }

        /// <summary>
        /// Creates a new instance using the certificate provided.
        /// </summary>
        public Certificate(X509Certificate2 certificate)
        {
            // A null argument yields an empty certificate instead of a null inner instance.
            if (certificate != null)
            {
                m_certificate = certificate;
                return;
            }

            m_certificate = new X509Certificate2();
        }

        /// <summary>
        /// Creates a new instance using the handle to a native certificate context.
        /// </summary>
        internal Certificate(IntPtr handle)
        {
            m_certificate = new X509Certificate2(handle);
        }
#endregion

#region Private Members
        /// <summary>
        /// Creates an empty certificate. 
        /// </summary>
        private Certificate()
        {
        }
#endregion

        #region Public Properties
        /// <summary>
        /// Gets the certificate common name.
        /// </summary>
        public string CommonName
        {
            get
            {
                // The name is worked out once and cached; a subject with no CN field is cached as
                // "(unknown)".
                if (String.IsNullOrEmpty(m_commonName))
                {
                    m_commonName = "(unknown)";

                    foreach (string field in SecurityUtils.ParseDistinguishedName(m_certificate.Subject))
                    {
                        if (field.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Three characters are skipped for the "CN=" prefix, e.g. "CN=Server1"
                            // becomes "Server1".
                            m_commonName = field.Substring(3);
                            break;
                        }
                    }
                }

                return m_commonName;
            }
        }

        /// <summary>
        /// Gets the certificate public key thumbprint.
        /// </summary>
        public string Thumbprint
        {
            get { return m_certificate.Thumbprint; }
        }

        /// <summary>
        /// Gets the certificate subject name.
        /// </summary>
        public string SubjectName
        {
            get { return m_certificate.Subject; }
        }

        /// <summary>
        /// Gets the certificate issuer name.
        /// </summary>
        public string IssuerName
        {
            get { return m_certificate.Issuer; }
        }

        /// <summary>
        /// Gets the expiration date for the certificate.
        /// </summary>
        public DateTime ValidTo
        {
            get { return m_certificate.NotAfter; }
        }

        /// <summary>
        /// Gets the effective date for the certificate.
        /// </summary>
        public DateTime ValidFrom
        {
            get { return m_certificate.NotBefore; }
        }

        /// <summary>
        /// Returns the serial number assigned by the CA.
        /// </summary>
        public string SerialNumber
        {
            get { return m_certificate.SerialNumber; }
        }

        /// <summary>
        /// Returns TRUE if the certificate has a private key attached.
        /// </summary>
        public bool HasPrivateKey
        {
            get { return m_certificate.HasPrivateKey; }
        }
         
        /// <summary>
        /// Checks if the certificate issuer is a certificate authority.
        /// </summary>
        public bool IsCertificateAuthority {
            get {
                foreach (X509Extension extension in m_certificate.Extensions)
                {
                    X509BasicConstraintsExtension constraints = extension as X509BasicConstraintsExtension;

                    if (constraints != null)
                    {                           
                        // Only the first basic constraints extension is looked at; a CA flag does
                        // not count when the certificate carries an application URI.
                        if (constraints.CertificateAuthority && !IsApplicationCertificate)
                        {
                            return true;
                        }

                        break;
                    }
                }

                return false;
            }
        }
        /// <summary>
        /// Checks if the certificate is an application instance certificate.
        /// </summary>
        public bool IsApplicationCertificate {
            get {
                return !String.IsNullOrEmpty(SecurityUtils.GetApplicationUriFromCertficate(m_certificate));
            }
        }

        /// <summary>
        /// Gets a collection of exensions supported by the certificate.
        /// </summary>
        public X509ExtensionCollection Extensions
        {
            get { return m_certificate.Extensions; }
        }

        /// <summary>
        /// Tries to find the application uri in the certificate.
        /// </summary> 
        public string ApplicationUri
        {
            get { return SecurityUtils.GetApplicationUriFromCertficate(m_certificate); }
        }

        /// <summary>
        /// the domains names of an application instance certificate
        /// </summary>
        public IEnumerable<string> DomainNames
        {
            get { return SecurityUtils.GetDomainsFromCertficate(m_certificate); }
        }
#endregion

#region Public Methods
        /// <summary>
        /// Returns a copy of the certificate in DER encoded form.
        /// </summary>
        public byte[] GetRawData()
        {
            return m_certificate.GetRawCertData();
        }

#endregion

#region ICertificate Members

        /// <summary>
        /// Gets or sets the path to the store containing the certificate.
        /// </summary>
        public string StorePath { get; set; }
                                 
        /// <summary>
        /// Gets or sets the certificate validation options.
        /// </summary>
        public CertificateValidationOptions ValidationOptions { get; set; }

        /// <summary>
        /// Gets the underlying .NET certificate instance.
        /// </summary>
        public X509Certificate2 InternalCertificate
        {
            get { return m_certificate; }
        }
        #endregion

        #region Public Operators
        /// <summary>
        /// Conversion from a Certificate to the .NET type.
        /// </summary>
        public static explicit operator X509Certificate2(Certificate certificate)
        {
            if (certificate != null)
            {
                return certificate.m_certificate;
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Returns the password use to protect the private key.
        /// </summary>
        private static string FormatPassword(string password)
        {
            // Null and empty both become the empty string.
            if (String.IsNullOrEmpty(password))
            {
                return String.Empty;
            }

            return password;
        }

        /// <summary>
        /// Loads persistent certificate from a file.
        /// </summary>
        public static Certificate LoadPrivateKey(string filePath, string password)
        {
            // check if the certificate is already loaded.                      
            lock (s_certificates)
            {
                X509Certificate2 certificate;
                bool loadOntoMachine = false;

                // The user key set is tried first; any failure there leads to the machine key set,
                // and an error in that second load is not caught.
                try
                {
                    certificate = new X509Certificate2(
                        filePath,
                        password,
                        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                }
                catch (Exception)
                {
                    certificate = new X509Certificate2(
                        filePath,
                        password,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

                    loadOntoMachine = true;
                }

                Certificate instance = null;

                // Only instances added below are cached, so a repeated load returns the cached
                // instance only for machine keys that had no key file.
                if (s_certificates.TryGetValue(certificate.Thumbprint, out instance))
                {
                    return instance;
                }

                RSACryptoServiceProvider rsaPrivateKey = certificate.PrivateKey as RSACryptoServiceProvider;

                // check if the persisted key exists in the machine key folder.
                if (loadOntoMachine && rsaPrivateKey != null)
                {
                    // The machine key folder is built from the common application data path plus
                    // the fixed Microsoft\Crypto\RSA\MachineKeys subfolder.
                    StringBuilder keyFilePath = new StringBuilder();

                    keyFilePath.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    keyFilePath.Append(@"\Microsoft\Crypto\RSA\MachineKeys\"); 

                    string filename = keyFilePath.ToString() + rsaPrivateKey.CspKeyContainerInfo.UniqueKeyContainerName;
                    if (!File.Exists(filename))
                    {
                        // When the key file is missing, the certificate is exported and loaded
                        // again into the machine key set, and the result is cached by thumbprint
                        // for later calls.
                        instance = new Certificate(
                            new X509Certificate2(
                                certificate.Export(X509ContentType.Pfx, String.Empty),
                                String.Empty,
                                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable));

                        s_certificates[certificate.Thumbprint] = instance;
                        return instance;
                    }
                }

                return new Certificate(certificate);
            }
        }

        #region Public Methods
        /// <summary>
        /// Formats the object as a string.
        /// </summary>
        public override string ToString()
        {
            return ToString(null, null);
        }

        /// <summary>
        /// Formats the object as a string.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // The subject name is shown when present, otherwise the thumbprint; the format and
            // provider are not used.
            string _CommonName = SubjectName;
            if (_CommonName != null)
                return _CommonName;
            return Thumbprint;
        }
        #endregion

        #region Private Fields
        private X509Certificate2 m_certificate;
        static private Dictionary<string, Certificate> s_certificates = new Dictionary<string,Certificate>();
        private string m_commonName;
        #endregion
    }
}
