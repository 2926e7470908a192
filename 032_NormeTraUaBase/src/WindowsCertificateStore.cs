using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.IO;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.Cryptography;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A certificate store on the local system provided by the windows API.
    /// </summary>
    public class WindowsCertificateStore : ICertificateStore, IEnumerable<ICertificate>, IDisposable
    {
        /// <summary>
        /// Initializes the object with a path to the store.
        /// </summary>
        /// <param name="storePath">Location of the store.</param>
        public WindowsCertificateStore(string storePath)
        {
            Parse(storePath);
        }
        #region IDisposable Members
        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // nothing to dispose.
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The symbolic name for the to uniquely identify the store.
        /// </summary>
        /// <value>The thumb print.</value>
        public string SymbolicName
        {
            get { return m_symbolicName; }
        }

        /// <summary>
        /// The type of Windows store.
        /// </summary>
        /// <value>The windows store of the store.</value>
        public WindowsStoreType WindowsStoreType
        {
            get { return m_storeType; }
        }

        /// <summary>
        /// The name of the host associated with the store.
        /// </summary>
        /// <value>The host name.</value>
        public string HostName
        {
            get { return m_hostName; }
        }

        /// <summary>
        /// The name of the service (for CurrentUser store) or the user SID (for User store).
        /// </summary>
        /// <value>The service name or user SID.</value>
        public string ServiceNameOrUserSid
        {
            get { return m_serviceNameOrUserSid; }
        }
        #endregion

        #region ICertificateStore Members
        /// <summary>
        /// The type of store.
        /// </summary>
        public string StoreType
        {
            get { return "Windows"; }
        }

        /// <summary>
        /// The path to the store.
        /// </summary>
        public string StorePath
        {
            get { return Format(); }
        }

        /// <summary>
        /// Finds the certificate with the specified thumb print.
        /// </summary>
        public ICertificate Find(string thumbprint)
        {
            return Find(null, thumbprint, false);
        }

        /// <summary>
        /// Finds the certificate with the specified thumb print.
        /// </summary>
        public ICertificate Find(string thumbprint, bool needPrivateKey)
        {
            return Find(null, thumbprint, needPrivateKey);
        }

        /// <summary>
        /// Finds the certificate and subject name with the specified thumb print.
        /// </summary>
        public ICertificate Find(string subjectName, string thumbprint, bool needPrivateKey)
        {
            IntPtr hStore = IntPtr.Zero;
            IntPtr hContext = IntPtr.Zero;

            try
            {
                // open the store.
                hStore = Win32.OpenStore(
                    m_storeType,
                    m_symbolicName,
                    false,
                    true,
                    true);
                                
                // convert to a .NET X509 store.
                X509Store store = new X509Store(hStore);

                // look for the certificate.
                X509Certificate2 certificate = null;

                // With a subject name the whole store is scanned, and a match is either an equal
                // distinguished name or a subject that merely contains the given text, so a short
                // name can match the first of several certificates.
                if (!String.IsNullOrEmpty(subjectName))
                {
                    X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        X509Certificate2 current = (X509Certificate2)enumerator.Current;

                        if (needPrivateKey && !current.HasPrivateKey)
                        {
                            continue;
                        }

                        if (SecurityUtils.CompareDistinguishedName(subjectName, current.Subject) || current.Subject.Contains(subjectName))
                        {
                            // The thumbprint narrows a subject match only when one is given; an
                            // empty thumbprint accepts the first certificate whose subject
                            // matches.
                            if (!String.IsNullOrEmpty(thumbprint))
                            {
                                // This is an ordinal, case-sensitive comparison against the
                                // thumbprint as the framework reports it, so a thumbprint given in
                                // a different letter case is skipped here.
                                if (current.Thumbprint != thumbprint)
                                {
                                    continue;
                                }
                            }

                            certificate = current;
                            break;
                        }
                    }
                }
                else
                {
                    // Without a subject name the lookup is by thumbprint alone, and the false
                    // argument lets expired or untrusted certificates be returned too.
                    X509Certificate2Enumerator enumerator = store.Certificates.Find(
                        X509FindType.FindByThumbprint,
                        thumbprint,
                        false).GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        X509Certificate2 current = (X509Certificate2)enumerator.Current;

                        // When several certificates share the thumbprint, the first one that meets
                        // the private key demand is taken.
                        if (needPrivateKey && !current.HasPrivateKey)
                        {
                            continue;
                        }

                        certificate = current;
                        break;
                    }
                }

                // check if the certificate was not found.
                if (certificate == null)
                {
                    return null;
                }

                // duplicate the context so it can live independently.
                hContext = Win32.CertDuplicateCertificateContext(certificate.Handle);

                // A zero context means the duplication failed; the last Win32 error is read at
                // once, before any other native call can overwrite it.
                if (hContext == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new StatusException(StatusCodes.BadUnexpectedError, "Could not duplicate the certificate context. Error={0:X8}", error);
                }

                // The new instance is built from the duplicated context before the finally block
                // frees it, so the returned certificate does not depend on the store staying open.
                Certificate found = new Certificate(hContext);
                found.StorePath = Format();
                
                return found;
            }
            finally
            {
                // This releases the duplicate reference taken above on every path, including when
                // the constructor throws.
                if (hContext != IntPtr.Zero)
                {
                    Win32.CertFreeCertificateContext(hContext);
                }

                if (hStore != IntPtr.Zero)
                {
                    Win32.CertCloseStore(hStore, 0);
                }
            }
        }

        /// <summary>
        /// Adds a certificate to the store.
        /// </summary>
        public void Add(ICertificate certificate, bool replaceExisting, bool savePrivateKey)
        {
            IntPtr hStore = IntPtr.Zero;
            IntPtr hContext = IntPtr.Zero;

            try
            {
                // open the store.
                hStore = Win32.OpenStore(
                    m_storeType,
                    m_symbolicName,
                    false,
                    true,
                    true);

                // check if overwrites are allowed.
                if (!replaceExisting)
                {
                    // A hit here only rejects the add; the handle is kept so the finally block can
                    // free it.
                    hContext = Win32.FindCertificate(hStore, certificate.Thumbprint);

                    if (hContext != IntPtr.Zero)
                    {
                        throw new StatusException(
                            StatusCodes.BadUnexpectedError,
                            "Certificate is already in the store.\r\nType={0}, Name={1}, Subject={2}",
                            m_storeType,
                            m_symbolicName,
                            certificate.SubjectName);
                    }
                }

                // when the private key is not to be saved, a copy without the private key is stored.
                if (!savePrivateKey && certificate.HasPrivateKey)
                {
                    // Rebuilding from the DER bytes yields a copy that holds only the public part,
                    // so the private key never reaches the store.
                    certificate = new Certificate(new X509Certificate2(certificate.GetRawData()));
                }

                // add the certificate.
                Win32.AddCertificateToWindowsStore(
                    m_storeType == WindowsStoreType.LocalMachine,
                    m_symbolicName,
                    certificate.InternalCertificate);
            }
            finally
            {
                if (hContext != IntPtr.Zero)
                {
                    Win32.CertFreeCertificateContext(hContext);
                }

                if (hStore != IntPtr.Zero)
                {
                    Win32.CertCloseStore(hStore, 0);
                }
            }
        }

        /// <summary>
        /// Removes the certificate with the specified thumbprint.
        /// </summary>
        public void Remove(string thumbprint)
        {
            IntPtr hStore = IntPtr.Zero;

            try
            {
                // open the store.
                hStore = Win32.OpenStore(
                    m_storeType,
                    m_symbolicName,
                    false,
                    false,
                    false);

                // A store that cannot be opened is treated as having nothing to remove, so this
                // call does not fail for a missing store.
                if (hStore == IntPtr.Zero)
                {
                    return;
                }

                // remove the certificate.
                Win32.RemoveCertificateFromStore(hStore, thumbprint);
            }
            finally
            {
                if (hStore != IntPtr.Zero)
                {
                    Win32.CertCloseStore(hStore, 0);
                }
            }

        }

        /// <summary>
        /// Checks if the certificate has been revoked.
        /// </summary>
        public StatusCode IsRevoked(ICertificate issuer, ICertificate certificate)
        {
            // Windows stores do not support CRLs.
            return StatusCodes.BadCertificateRevocationUnknown;
        }
        
        /// <summary>
        /// Gets or sets the certificate validation options.
        /// </summary>
        public CertificateValidationOptions ValidationOptions
        {
            // These options are fixed for Windows stores; whatever is assigned is ignored.
            get
            {
                return CertificateValidationOptions.Default;
            }

            set
            {
                // do nothing.
            }
        }

        /// <summary>
        /// Gets the path to the file containing the private key.
        /// </summary>
        public string GetPrivateKeyFilePath(string thumbprint)
        {
            // The lock only serializes calls on this one instance; other instances for the same
            // store are not covered.
            lock (m_lock)
            {
                IntPtr hStore = IntPtr.Zero;

                try
                {
                    // open the store.
                    hStore = Win32.OpenStore(
                        m_storeType,
                        m_symbolicName,
                        true,
                        false,
                        true);
                    CspKeyContainerInfo info = (CspKeyContainerInfo)Win32.GetCspKeyContainerInfo(hStore, thumbprint, m_symbolicName, m_storeType);

                    // Null means no key container was found for the thumbprint, for example a
                    // certificate without a private key.
                    if (info == null)
                    {
                        return null;
                    }

                    FileInfo fileInfo = Win32.GetKeyFileInfo(info.UniqueKeyContainerName, WindowsStoreType, ServiceNameOrUserSid);

                    return fileInfo.FullName;
                }
                finally
                {
                    if (hStore != IntPtr.Zero)
                    {
                        Win32.CertCloseStore(hStore, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an IEnumerator that can be used to iterate the collection.
        /// </summary>
        public IEnumerator<ICertificate> GetEnumerator()
        {
            // The certificates are copied into a list while the store is open, so the enumerator
            // stays usable after the handles are closed.
            List<ICertificate> certificates = new List<ICertificate>();

            IntPtr hStore = IntPtr.Zero;
            X509Store store = null;

            try
            {
                // open the store.
                hStore = Win32.OpenStore(
                    m_storeType,
                    m_symbolicName,
                    true,
                    false,
                    false);

                // A store that cannot be opened enumerates as empty instead of throwing.
                if (hStore == IntPtr.Zero)
                {
                    return certificates.GetEnumerator();
                }

                // convert to a .NET X509 store.
                store = new X509Store(hStore);
                // Each copy records this store's formatted path so callers can see where it came
                // from.
                string storePath = Format();

                for (int ii = 0; ii < store.Certificates.Count; ii++)
                {
                    Certificate certificate = new Certificate(store.Certificates[ii]);
                    certificate.StorePath = storePath;
                    certificates.Add(certificate);
                }
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }

                if (hStore != IntPtr.Zero)
                {
                    Win32.CertCloseStore(hStore, 0);
                }
            }

            return certificates.GetEnumerator();
        }

        /// <summary>
        /// Returns an IEnumerator that can be used to iterate the collection.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Lists the certificates stores on the local machine.
        /// </summary>
        public static IList<WindowsCertificateStore> EnumerateStores(WindowsStoreType storeType, string hostName, string serviceNameOrUserSid)
        {
            // Lists the stores of the given type on the given host, for the given service or user
            // where the store type needs one.
            return Win32.EnumerateStores(storeType, hostName, serviceNameOrUserSid);
        }

        /// <summary>
        /// Formats the path to the store.
        /// </summary>
        public string Format()
        {
            // Builds the same shape that Parse accepts, e.g. host "plc1", Service, service
            // "UaSvc", name "My" gives \\plc1\Service\UaSvc\My.
            StringBuilder buffer = new StringBuilder();

            // host name.
            if (!String.IsNullOrEmpty(m_hostName))
            {
                buffer.Append(@"\\");
                buffer.Append(m_hostName);
                buffer.Append(@"\");
            }

            // store type.
            switch(m_storeType)
            {
                case WindowsStoreType.LocalMachine: { buffer.Append("LocalMachine"); break; }
                case WindowsStoreType.CurrentUser: { buffer.Append("CurrentUser"); break; }
                case WindowsStoreType.User: { buffer.Append("User"); break; }
                case WindowsStoreType.Service: { buffer.Append("Service"); break; }
            }

            buffer.Append(@"\");

            // service name or SID.
            if (!String.IsNullOrEmpty(m_serviceNameOrUserSid))
            {
                buffer.Append(m_serviceNameOrUserSid);
                buffer.Append(@"\");
            }

            // symbolic name.
            buffer.Append(m_symbolicName);

            return buffer.ToString();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Parses the path to the store.
        /// </summary>
        private void Parse(string location)
        {
            // Accepted forms are [\\host\]Type\[serviceOrSid\]name, where Type is LocalMachine,
            // CurrentUser, Service or User, compared case-sensitively.
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            // trim the leading and trailing white space.
            location = location.Trim();

            if (String.IsNullOrEmpty(location))
            {
                throw new StatusException(StatusCodes.BadUnexpectedError, "Store Location cannot be a empty string.");
            }

            string hostName = null;
            WindowsStoreType storeType = WindowsStoreType.LocalMachine;
            string serviceName = null;

            //  get the host name.
            int index = 0;

            // With no backslash after the host part, the whole string stays as the host name and
            // is parsed again below, which then fails for lack of a store type.
            if (location.StartsWith(@"\\", StringComparison.Ordinal))
            {
                hostName = location;

                // The search starts at 2 to skip the leading double backslash; for
                // \\plc1\LocalMachine\My it finds 6, giving host "plc1".
                index = location.IndexOf('\\', 2);

                if (index > 0)
                {
                    hostName = hostName.Substring(2, index - 2);
                    location = location.Substring(index + 1);
                }
            }

            // get the store type.
            index = location.IndexOf('\\');

            if (index == -1)
            {
                throw new StatusException(StatusCodes.BadUnexpectedError, "Location does not specify a store name. Location={0}", location);
            }

            string storeTypeStr = location.Substring(0, index);

            if (storeTypeStr == "LocalMachine")
            {
                storeType = WindowsStoreType.LocalMachine;
            }
            else if (storeTypeStr == "CurrentUser")
            {
                storeType = WindowsStoreType.CurrentUser;
            }
            else if (storeTypeStr == "Service")
            {
                storeType = WindowsStoreType.Service;
            }
            else if (storeTypeStr == "User")
            {
                storeType = WindowsStoreType.User;
            }
            else
            {
                throw new StatusException(StatusCodes.BadUnexpectedError, "Location does not specify a valid store type. Location={0}", location);
            }

            // What is left after the type is either the store name or, for Service and User, the
            // service or SID followed by the store name.
            location = location.Substring(index + 1);

            // a service name or user SID is required with service and user certificate stores.
            if (storeType == WindowsStoreType.Service || storeType == WindowsStoreType.User)
            {
                index = location.IndexOf('\\');

                if (index == -1)
                {
                    throw new StatusException(StatusCodes.BadUnexpectedError, "Location does not specify a store name. Location={0}", location);
                }

                serviceName = location.Substring(0, index);
                location = location.Substring(index + 1);
            }

            // find the symbolic name.
            m_hostName = hostName;
            m_storeType = storeType;
            m_serviceNameOrUserSid = serviceName;
            m_symbolicName = location;

            if (String.IsNullOrEmpty(m_symbolicName))
            {
                throw new StatusException(StatusCodes.BadUnexpectedError, "Location does not specify a store name. Location={0}", location);
            }
        }
        #endregion

        #region Private Fields
        private string m_symbolicName;
        private WindowsStoreType m_storeType;
        private string m_hostName;
        private string m_serviceNameOrUserSid;
        private object m_lock = new object();
        #endregion
    }
}
