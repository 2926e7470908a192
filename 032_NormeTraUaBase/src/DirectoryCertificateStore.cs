#region Using Directives

using System;
using System.IO;
using System.Text;
using System.ServiceModel;
using System.Collections.Generic;
using NormeTra.UaBase;

#endregion

namespace NormeTra.UaBase
{
    /// <summary>
    /// A certificate store that keeps its certificates in a directory.
    /// </summary>
    /// <remarks>
    /// The directory, certs, is populated with DER encoded certificates. The directory, 
    /// private, is populated with PKCS #12 encoded certificates.
    /// </remarks>
    public class DirectoryCertificateStore : 
        ICertificateStore, 
        System.Collections.Generic.IEnumerable<ICertificate>, 
        IDisposable
    {
        #region Public Fields

        #endregion

        #region Private Fields
        private string m_storePath;
        private DirectoryInfo m_publicKeys;
        private DirectoryInfo m_privateKeys;
        private bool m_noPrivateKeys;
        #endregion
        #region Constructors

        /// <summary>
        /// Sets the default values.
        /// </summary>
        public DirectoryCertificateStore(string storePath)
        :
            this(storePath, false)
        {
        }

        /// <summary>
        /// Sets the default values.
        /// </summary>
        public DirectoryCertificateStore(string storePath, bool noPrivateKeys)
        {
            if (string.IsNullOrEmpty(storePath))
            { 
                throw new StatusException(
                    StatusCodes.BadConfigurationError,
                    "No store path provided.");
            }           
            // The path is made absolute without throwing and is accepted even if the folder does
            // not exist yet; it is then normalised through DirectoryInfo.FullName.
            m_storePath = FilePathUtils.GetAbsoluteDirectoryPath(
                 storePath, new FilePathSettings() { SuppressExceptions = true, ReturnValidButMissing = true });
            DirectoryInfo info = new DirectoryInfo(m_storePath);
            m_storePath = info.FullName;

            // Public keys go in "certs" and private keys in "private" under the store root;
            // backslash is used as the separator here.
            m_publicKeys = new DirectoryInfo(info.FullName + "\\certs");
            m_privateKeys = new DirectoryInfo(info.FullName + "\\private");
            m_noPrivateKeys = noPrivateKeys;
            NoPrivateKeys = noPrivateKeys;
            // With noPrivateKeys set and no certs subfolder, the store root itself is used as the
            // public key folder if it already holds any .der file; the loop only tests that at
            // least one exists and exits on the first.
            if (noPrivateKeys
                && !m_publicKeys.Exists
                && m_publicKeys.Parent.Exists)
            {
                FileInfo[] fileInfos = m_publicKeys.Parent.GetFiles("*.der");
                foreach (FileInfo fileInfo in fileInfos)
                {
                    m_publicKeys = m_publicKeys.Parent;
                    break;
                }
            }
            if (!info.Exists)
            {
                info.Create();
            }

            if (!m_publicKeys.Exists)
            {
                m_publicKeys.Create();
            }

            // The private folder is created only when private keys are allowed.
            if (!noPrivateKeys)
            {
                if (!m_privateKeys.Exists)
                {
                    m_privateKeys.Create();
                }
            }
        }
        #endregion

        #region ICertificateStore Members

        /// <summary>
        /// Releases all resources used by the store.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources used by the object.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> releases all resources.</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Gets the type string that identifies the certificate store.
        /// </summary>
        /// <value>The type string.</value>
        public string StoreType
        {
            get { return "Directory"; }
        }

        /// <summary>
        /// Gets the location of the store.
        /// </summary>
        /// <value>The store path.</value>
        public string StorePath
        {
            get { return m_storePath; }
        }

        /// <summary>
        /// Finds a certificate by thumbprint.
        /// </summary>
        /// <overloads>
        /// <summary>
        /// Finds the best match for the criteria specified.
        /// </summary>
        /// </overloads>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <returns>
        /// The specified certificate.
        /// </returns>
        public ICertificate Find(string thumbprint)
        {
            return Find(null, thumbprint, false);
        }

        /// <summary>
        /// Finds a certificate by thumbprint.
        /// </summary>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <param name="needPrivateKey">if set to <c>true</c> the certificate must contain the private key.</param>
        /// <returns>
        /// The specified certificate.
        /// </returns>
        public ICertificate Find(string thumbprint, bool needPrivateKey)
        {
            return Find(null, thumbprint, needPrivateKey, null);
        }

        /// <summary>
        /// Finds a certificate by subject name name and thumbprint.
        /// </summary>
        /// <param name="subjectName">The subject name to match. The subject name is a Distinguished Name. Partial matches are allowed.</param>
        /// <param name="thumbprint">The thumbprint to match. If a partial match is supported the thumbprint.</param>
        /// <param name="needPrivateKey">if set to <c>true</c> the certificate must contain the private key.</param>
        /// <remarks>
        /// Selects the best match. A complete match on subject name and thumbprint will be
        /// chosen over a partial match on just the thumbprint.
        /// </remarks>
        /// <returns>The specified certificate.</returns>
        public ICertificate Find(string subjectName, string thumbprint, bool needPrivateKey)
        {
            return Find(subjectName, thumbprint, needPrivateKey, null);
        }

        /// <summary>
        /// Finds a private key by subject name name and thumbprint.
        /// </summary>
        /// <param name="subjectName">The subject name to match. The subject name is a Distinguished Name. Partial matches are allowed.</param>
        /// <param name="thumbprint">The thumbprint to match. If a partial match is supported the thumbprint.</param>
        /// <param name="password">The password.</param>
        /// <remarks>
        /// Selects the best match. A complete match on subject name and thumbprint will be
        /// chosen over a partial match on just the thumbprint.
        /// </remarks>
        /// <returns>
        /// The specified certificate.
        /// </returns>
        public ICertificate Find(string subjectName, string thumbprint, string password)
        {
            return Find(subjectName, thumbprint, true, password);
        }

        /// <summary>
        /// Loads the PFX file
        /// </summary>
        /// <param name="file">The PFX file.</param>
        /// <param name="password">The password.</param>
        /// <returns>The certificate; null if it could not be loaded.</returns>
        private Certificate LoadPFXFile(FileInfo file, string password)
        {
            try
            {
                // A null password is passed as an empty string, so keys exported by Add with an
                // empty password load without one.
                return Certificate.LoadPrivateKey(file.FullName, string.IsNullOrEmpty(password) ? string.Empty : password);
            }
            catch (Exception e)
            {
                // invalid passwords are not reported.
                if (!(e is System.Security.Cryptography.CryptographicException
                    && e.HResult == -2147024810))
                {
                    TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                }
                return null;

            }
        }

        /// <summary>
        /// Finds the certificate by subject name and thumbprint.
        /// </summary>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <param name="needPrivateKey">if set to <c>true</c> [need private key].</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        private ICertificate Find(string subjectName, string thumbprint, bool needPrivateKey, string password)
        {
            // Private key lookups read only .pfx files and public lookups only .der files; a
            // certificate stored only as .der is never returned when a private key is needed.
            if (needPrivateKey)
            {
                // enumerate the private keys.
                if (!m_noPrivateKeys && m_privateKeys != null)
                {
                    // Refresh drops cached directory state so files added or removed since the
                    // last call are seen.
                    m_privateKeys.Refresh();

                    if (m_privateKeys.Exists)
                    {
                        FileInfo[] files = m_privateKeys.GetFiles("*.pfx");
                        
                        // load the private key.
                        foreach (FileInfo file in files)
                        {
                            try
                            {
                                Certificate certificate = LoadPFXFile(file, password);

                                // skip certificates that are not loadable.
                                if (certificate == null)
                                {
                                    continue;
                                }

                                // check for match.
                                if (Match(certificate, subjectName, thumbprint))
                                {
                                    // The returned certificate is stamped with this store's path
                                    // so callers can tell where it came from.
                                    certificate.StorePath = StorePath;
                                    return certificate;
                                }
                            }
                            catch (Exception e)
                            {
                                TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                            }
                        }
                    }
                }
            }
            else
            {
                // enumerate the public keys.
                m_publicKeys.Refresh();

                if (m_publicKeys.Exists)
                {
                    FileInfo[] files = m_publicKeys.GetFiles("*.der");

                    // load the public key.
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            Certificate certificate = new Certificate(file.FullName);

                            // check for match.
                            if (Match(certificate, subjectName, thumbprint))
                            {
                                certificate.StorePath = StorePath;
                                return certificate;
                            }
                        }
                        catch (Exception e)
                        {
                            TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a certificate as a DER file and, when asked and allowed, as a PKCS #12 file; throws
        /// if the thumbprint is already present and replaceExisting is false.
        /// </summary>
        public void Add(ICertificate certificate, bool replaceExisting, bool savePrivateKey)
        {
            // Existence is decided by parsing every .der file for a matching thumbprint, not by
            // the file name, so a file renamed on disk is still found.
            string publicKeyPath = GetPublicKeyFilePath(certificate.Thumbprint);
            string fileName;
            string privateKeyPath;


            // Asking to save a private key in a store opened with noPrivateKeys throws before
            // any file is written or deleted.
            if (certificate.HasPrivateKey && savePrivateKey && m_noPrivateKeys)
            {
                throw new StatusException(StatusCodes.Bad, "Store does not allow private keys to be saved.");
            }

            if (!string.IsNullOrEmpty(publicKeyPath))
            {
                if (!replaceExisting)
                {
                    throw new StatusException(StatusCodes.Bad, "Certificate already exists in store.");
                }

                // The private key path is looked up while the public key file still exists,
                // because GetPrivateKeyFilePath derives the private file name from the public key
                // path.
                privateKeyPath = GetPrivateKeyFilePath(certificate.Thumbprint);

                // delete public key.
                File.Delete(publicKeyPath);

                // delete private key.
                if (!string.IsNullOrEmpty(privateKeyPath))
                {
                    File.Delete(privateKeyPath);
                }
            }

            // The file name comes from the common name plus thumbprint, so a replaced certificate
            // is written under its current name even if the deleted files had another.
            fileName = GetFileName(certificate);

            // save private key.
            if (certificate.HasPrivateKey && savePrivateKey)
            {
                // create directory if it does not exist.
                if (!m_privateKeys.Exists)
                {
                    m_privateKeys.Create();
                }

                // save in PKCS #12 format.
                byte[] data = certificate.InternalCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, string.Empty);
                File.WriteAllBytes(m_privateKeys.FullName + Path.DirectorySeparatorChar + fileName + ".pfx", data);
            }

            // create directory if it does not exist.
            if (!m_publicKeys.Exists)
            {
                m_publicKeys.Create();
            }

            // save in DER format.
            File.WriteAllBytes(m_publicKeys.FullName + Path.DirectorySeparatorChar + fileName + ".der", certificate.GetRawData());
        }

        /// <summary>
        /// Removes the specified certificate from the store.
        /// </summary>
        /// <param name="thumbprint">The thumbprint.</param>
        public void Remove(string thumbprint)
        {
            FileInfo publicKeyFile = null;

            Certificate publicKey = null;

            // delete the public key file.
            if (m_publicKeys.Exists)
            {
                FileInfo[] files = m_publicKeys.GetFiles("*.der");

                foreach (FileInfo file in files)
                {
                    try
                    {
                        // publicKey keeps the last certificate parsed even when none matched, so
                        // the CRL step below also requires that a matching file was deleted.
                        publicKey = new Certificate(file.FullName);

                        // check for match.
                        if (thumbprint == publicKey.Thumbprint)
                        {
                            file.Delete();
                            publicKeyFile = file;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                    }
                }
            }

            // delete any CRLs for an issuer.
            if (publicKeyFile != null && publicKey != null && publicKey.IsCertificateAuthority)
            {
                // CRLs live in a "crl" subfolder of the store root, which the constructor does not
                // create.
                DirectoryInfo crlDirectory = new DirectoryInfo(m_storePath + Path.DirectorySeparatorChar + "crl");

                if (crlDirectory.Exists)
                {
                    FileInfo[] files = crlDirectory.GetFiles("*.crl");

                    foreach (FileInfo file in files)
                    {
                        X509CRL crl = new X509CRL(file.FullName);

                        // check if CRL was signed by the issuer.
                        if (SecurityUtils.CompareDistinguishedName(crl.Issuer, publicKey.SubjectName) &&
                            crl.VerifySignature(publicKey, false))
                        {
                            file.Delete();
                        }
                    }
                }
            }

            // delete the private key file.
            if (publicKeyFile != null && m_privateKeys != null && m_privateKeys.Exists)
            {
                string prefix = string.Empty;

                // handle old style private key filenames.
                prefix += publicKeyFile.Name.Substring(0, publicKeyFile.Name.Length - 4);
                prefix += ".*";

                FileInfo[] files = m_privateKeys.GetFiles(prefix);

                foreach (FileInfo file in files)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceStackModuleInfo>.Warning("Could not delete private key from store: " + file.Name + " " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the certificate has been revoked.
        /// </summary>
        /// <param name="issuer">The issuer.</param>
        /// <param name="certificate">The certificate.</param>
        /// <returns></returns>
        public StatusCode IsRevoked(ICertificate issuer, ICertificate certificate)
        {
            // A null issuer returns Good without reading any CRL.
            if (issuer == null)
            {
                return StatusCodes.Good;
            }

            if (certificate == null)
            {
                return StatusCodes.BadCertificateInvalid;
            }

            DirectoryInfo crlDirectory = new DirectoryInfo(m_storePath + Path.DirectorySeparatorChar + "crl");

            // Without a crl folder revocation cannot be decided, which is reported as unknown
            // rather than good.
            if (!crlDirectory.Exists)
            {
                return StatusCodes.BadCertificateRevocationUnknown;
            }

            bool hasCrl = false;

            // check any CRLs for the certificate.
            FileInfo[] files = crlDirectory.GetFiles("*.crl");

            // check all CRLs in the directory.
            foreach (FileInfo file in files)
            {
                try
                {
                    X509CRL crl = new X509CRL(file.FullName);   

                    // check if CRL was signed by the issuer.
                    if (!SecurityUtils.CompareDistinguishedName(crl.Issuer, issuer.SubjectName))
                    {
                        continue;
                    }

                    if (!crl.VerifySignature(issuer, false))
                    {
                        continue;
                    }

                    // found signed CRL.
                    if (crl.IsRevoked(certificate))
                    {
                        // found revoked certificate.
                        if (certificate.IsCertificateAuthority)
                        {
                            return StatusCodes.BadCertificateIssuerRevoked;
                        }

                        return StatusCodes.BadCertificateRevoked;
                    }

                    // hasCrl is set only after a signed CRL was checked and did not list the
                    // certificate; a CRL that fails to parse does not count.
                    hasCrl = true;
                }
                catch (Exception e)
                {
                    TraceBase<TraceStackModuleInfo>.Warning("Invalid CRL found in store: " + file.Name + " " + e.Message.Trim());
                }
            }

            // Good needs at least one valid CRL from the issuer; if none was found the status is
            // unknown even though nothing was revoked.
            if (!hasCrl)
            {
                return StatusCodes.BadCertificateRevocationUnknown;
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Gets or sets the certificate validation options.
        /// </summary>
        /// <value>
        /// The validation options.
        /// </value>
        /// <remarks>
        /// This value is provided by the store but the caller must ensure validation is bypassed.
        /// </remarks>
        public CertificateValidationOptions ValidationOptions { get; set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="DirectoryCertificateStore"/> does not store private key.
        /// </summary>
        /// <value><c>true</c> if no private key is stored; otherwise, <c>false</c>.</value>
        public bool NoPrivateKeys { get; private set; }

        /// <summary>
        /// Gets the file path for the public key matching the specified thumbprint.
        /// </summary>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <returns>The full path; null if the thumbprint is not recognized.</returns>
        public string GetPublicKeyFilePath(string thumbprint)
        {
            // enumerate the public keys.
            if (m_publicKeys.Exists)
            {
                m_publicKeys.Refresh();
                FileInfo[] files = m_publicKeys.GetFiles("*.der");

                foreach (FileInfo file in files)
                {
                    try
                    {
                        Certificate certificate = new Certificate(file.FullName);

                        // check for match.
                        if (Match(certificate, null, thumbprint))
                        {
                            return file.FullName;
                        }
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the file path for the private key matching the specified thumbprint.
        /// </summary>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <returns>The full path; null if the thumbprint is not recognized.</returns>
        public string GetPrivateKeyFilePath(string thumbprint)
        {
            // enumerate the private keys.
            if (!m_noPrivateKeys && m_privateKeys != null)
            {
                m_privateKeys.Refresh();

                if (m_privateKeys.Exists)
                {
                    // The private key file is found through the matching public key file, so a
                    // private key without a .der counterpart yields null.
                    string fileName = GetPublicKeyFilePath(thumbprint);

                    if (string.IsNullOrEmpty(fileName))
                    {
                        return null;
                    }

                    // The extension and directory part are removed from the public path, leaving
                    // the base name used as a ".*" search pattern in the private folder.
                    int index = fileName.LastIndexOf('.');

                    if (index > 0)
                    {
                        fileName = fileName.Substring(0, index);
                    }

                    // Only a backslash is treated as the path separator here.
                    index = fileName.LastIndexOf('\\');

                    if (index > 0)
                    {
                        fileName = fileName.Substring(index + 1);
                    }

                    fileName += ".*";

                    FileInfo[] files = m_privateKeys.GetFiles(fileName);

                    // The first file matching the base name is returned; with several matching
                    // files the choice follows GetFiles order.
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            return file.FullName;
                        }
                        catch (Exception e)
                        {
                            TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the file paths for the CRLs matching the specified certificate thumbprint.
        /// </summary>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <returns>The file paths.</returns>
        public string[] GetCrlFilePaths(string thumbprint)
        {
            List<string> crlPaths = new List<string>();

            // The issuer is looked up among public keys by thumbprint only; an unknown thumbprint
            // returns an empty array.
            ICertificate certificate = Find(thumbprint);

            if (certificate != null)
            {
                // get directory where the CRLs are stored.
                DirectoryInfo crlDirectory = new DirectoryInfo(m_storePath + Path.DirectorySeparatorChar + "crl");

                if (!crlDirectory.Exists)
                {
                    return crlPaths.ToArray();
                }

                // get all the files in the directory.
                FileInfo[] files = crlDirectory.GetFiles("*.crl");

                // check all CRLs in the directory.
                foreach (FileInfo file in files)
                {
                    X509CRL crl = null;

                    try
                    {
                        crl = new X509CRL(file.FullName);
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceStackModuleInfo>.Error(e, "Could not parse CRL file.");
                        continue;
                    }

                    // check if CRL was signed by the issuer.
                    if (SecurityUtils.CompareDistinguishedName(crl.Issuer, certificate.SubjectName))
                    {
                        if (crl.VerifySignature(certificate, false))
                        {
                            crlPaths.Add(file.FullName);
                        }
                    }
                }
            }

            return crlPaths.ToArray();
        }

        /// <summary>
        /// Gets the CRLs associated with an certificate authority.
        /// </summary>
        /// <param name="issuer">The issuer.</param>
        /// <returns>The list of valid CRLs.</returns>
        public List<X509CRL> EnumerateCRLs(ICertificate issuer)
        {
            List<X509CRL> crls = new List<X509CRL>();

            // get directory where the CRLs are stored.
            DirectoryInfo crlDirectory = new DirectoryInfo(m_storePath + Path.DirectorySeparatorChar + "crl");

            if (crlDirectory.Exists)
            {
                // get all the files in the directory.
                FileInfo[] files = crlDirectory.GetFiles("*.crl");

                // check all CRLs in the directory.
                foreach (FileInfo file in files)
                {
                    // A CRL that fails to parse is not caught here, so one bad file makes the
                    // whole enumeration throw.
                    X509CRL crl = new X509CRL(file.FullName);

                    // Only CRLs signed by the issuer and currently in effect are returned: issued
                    // at or before now, and with no next update time (MinValue) or one not yet
                    // passed. A null issuer gives an empty list.
                    if (issuer != null && SecurityUtils.CompareDistinguishedName(crl.Issuer, issuer.SubjectName) &&
                        crl.VerifySignature(issuer, false) &&
                        crl.UpdateTime <= DateTime.UtcNow &&
                        (crl.NextUpdateTime == DateTime.MinValue || crl.NextUpdateTime >= DateTime.UtcNow))
                    {
                        crls.Add(crl);
                    }
                }
            }

            return crls;
        }

        /// <summary>
        /// Adds a CRL to the store.
        /// </summary>
        /// <param name="crl">The CRL.</param>
        /// <exception cref="ArgumentNullException"><paramref name="crl"/> is <c>null</c>.</exception>
        public void AddCRL(X509CRL crl)
        {
            if (crl == null) throw new ArgumentNullException("crl");

            ICertificate issuer = null;

            // find the issuer.
            foreach (ICertificate certificate in this)
            {
                if (SecurityUtils.CompareDistinguishedName(certificate.SubjectName, crl.Issuer))
                {
                    if (crl.VerifySignature(certificate, false))
                    {
                        issuer = certificate;
                        break;
                    }
                }
            }

            if (issuer == null)
            {
                throw new StatusException(StatusCodes.BadCertificateInvalid, "Could not find issuer of the CRL.");
            }

            // construct crl file path.
            StringBuilder buffer = new StringBuilder();
            buffer.Append(m_storePath);
            buffer.Append(Path.DirectorySeparatorChar);
            buffer.Append("crl");
            buffer.Append(Path.DirectorySeparatorChar);
            // The CRL file is named after the issuer, so adding a newer CRL from the same issuer
            // overwrites the previous one.
            buffer.Append(GetFileName(issuer));
            buffer.Append(".crl");

            // save the crl.
            FileInfo file = new FileInfo(buffer.ToString());

            // The crl folder is created on first use.
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }

            File.WriteAllBytes(file.FullName, crl.RawData);
        }

        /// <summary>
        /// Deletes a CRL from the store.
        /// </summary>
        /// <param name="crl">The CRL.</param>
        /// <returns>
        /// True if the CRL was deleted.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="crl"/> is <c>null</c>.</exception>
        public bool DeleteCRL(X509CRL crl)
        {
            if (crl == null) throw new ArgumentNullException("crl");

            // get directory where the CRLs are stored.
            DirectoryInfo crlDirectory = new DirectoryInfo(m_storePath + Path.DirectorySeparatorChar + "crl");

            if (crlDirectory.Exists)
            {
                // get all the files in the directory.
                FileInfo[] files = crlDirectory.GetFiles("*.crl");

                // delete the matching file.
                foreach (FileInfo file in files)
                {
                    // Comparing file length first skips reading files that cannot be byte-equal to
                    // the CRL.
                    if (file.Length != crl.RawData.Length)
                    {
                        continue;
                    }

                    // A CRL is deleted only on an exact byte match; only the first matching file
                    // is removed.
                    if (Utils.IsEqual(File.ReadAllBytes(file.FullName), crl.RawData))
                    {
                        file.Delete();
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<ICertificate> GetEnumerator()
        {
            // The dictionary is keyed by thumbprint so each certificate appears once even when
            // stored as both .pfx and .der.
            Dictionary<string, ICertificate> collection = new Dictionary<string, ICertificate>();

            // enumerate the private keys.
            // these are better than the public key.
            if (!m_noPrivateKeys && m_privateKeys != null)
            {
                m_privateKeys.Refresh();

                if (m_privateKeys.Exists)
                {
                    FileInfo[] files = m_privateKeys.GetFiles("*.pfx");

                    foreach (FileInfo file in files)
                    {
                        // Private key files are loaded with an empty password; files protected by
                        // another password are skipped.
                        Certificate certificate = LoadPFXFile(file, string.Empty);

                        if (certificate != null)
                        {
                            certificate.StorePath = StorePath;
                            collection[certificate.Thumbprint] = certificate;
                        }
                    }
                }
            }

            // enumerate the public keys.
            m_publicKeys.Refresh();

            if (m_publicKeys.Exists)
            {
                FileInfo[] files = m_publicKeys.GetFiles("*.der");

                // load the public key.
                foreach (FileInfo file in files)
                {
                    try
                    {
                        Certificate certificate = new Certificate(file.FullName);

                        certificate.StorePath = StorePath;

                        // A .der entry never overwrites an entry loaded from a .pfx file, so the
                        // version carrying the private key wins.
                        if (!collection.ContainsKey(certificate.Thumbprint))
                        {
                            collection[certificate.Thumbprint] = certificate;
                        }
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceStackModuleInfo>.Warning("Invalid certificate found in store: " + file.Name + " " + e.Message.Trim());
                    }
                }
            }

            // The enumerator works over a snapshot taken now; later changes on disk are not seen
            // by it.
            return collection.Values.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the base file name as "common name [thumbprint]", e.g. CN=My Server gives "My
        /// Server [&lt;thumbprint&gt;]".
        /// </summary>
        private string GetFileName(ICertificate certificate)
        {
            string commonName = null;

            // fetch the common name.
            List<string> fields = SecurityUtils.ParseDistinguishedName(certificate.SubjectName);

            for (int ii = 0; ii < fields.Count; ii++)
            {
                if (fields[ii].StartsWith("CN="))
                {
                    // The first CN field is used; its value is trimmed after the three-character
                    // "CN=" prefix.
                    commonName = fields[ii].Substring(3).Trim();
                    break;
                }
            }

            // replace any funny characters.
            StringBuilder buffer = new StringBuilder();

            // commonName stays null when the subject has no CN field, so this loop throws for such
            // a certificate.
            for (int ii = 0; ii < commonName.Length; ii++)
            {
                char ch = commonName[ii];

                // Characters not allowed in Windows file names are replaced with '+', e.g. "a/b"
                // becomes "a+b".
                if ("<>:\"/\\|?*".IndexOf(ch) != -1)
                {
                    ch = '+';
                }

                buffer.Append(ch);
            }

            // add the thumbprint.
            buffer.Append(" [");
            buffer.Append(certificate.Thumbprint);
            buffer.Append("]");

            // return the name.
            return buffer.ToString();
        }

        private bool Match(Certificate certificate, string subjectName, string thumbprint)
        {
            // check the thumbprint.
            if (!string.IsNullOrEmpty(thumbprint))
            {
                // Thumbprints are compared ignoring case, so upper and lower case hex forms of the
                // same thumbprint match.
                if (string.Compare(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return false;
                }
            }

            // check the subject name.
            if (!string.IsNullOrEmpty(subjectName))
            {
                if (!SecurityUtils.CompareDistinguishedName(certificate.SubjectName, subjectName))
                {
                    // A subject name without '=' is treated as a fragment and matches when it is a
                    // substring of the certificate's subject name; a name containing '=' must
                    // match as a whole distinguished name.
                    if (subjectName.Contains("=") || !certificate.SubjectName.Contains(subjectName))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion
    }
}
