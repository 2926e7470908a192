/*
 * Validates a peer certificate and, when given, its chain. The issuer chain is rebuilt from the
 * supplied chain, the trusted store and the issuer store, with store-based revocation checks along
 * the way. It then runs a platform X509Chain over those issuers, and checks the application URI,
 * the application-certificate flag and the host name. Each failure is merged into one combined
 * StatusCode by AddValidationError. Errors from a fixed set are offered to CertificateValidation
 * handlers, which may accept them; anything refused or outside that set throws StatusException,
 * and untrusted certificates are written to a capped rejected store. Accepted results are cached
 * by thumbprint under m_lock, and InternalValidate consults that cache before doing any chain
 * work.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using NormeTra.UaSchema;

namespace NormeTra.UaBase
{
    /// <summary>
    /// One instance serves one application, or one endpoint when an endpoint configuration is
    /// given. All mutable state is guarded by m_lock, so a single instance may be shared across
    /// channels.
    /// </summary>
    public class CertificateValidator
    {
        /// <summary>
        /// Per-thumbprint check settings; may be null, in which case every check applies to every
        /// certificate.
        /// </summary>
        private CertificateCheckSettings m_settings;
        /// <summary>
        /// Cache of certificates keyed by thumbprint, filled by Accept and by Validate after
        /// handlers accept the errors. Each entry stores the errors already accepted so later
        /// checks can tell new ones apart.
        /// </summary>
        private Dictionary<string, CertificateWrapper> m_validatedCertificates;
        /// <summary>
        /// Serializes the whole of InternalValidate, every cache read and write, rejected-store
        /// writes with pruning, and replacement of the application certificate.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Searched first for explicit trust and for issuers; a certificate found here counts as
        /// trusted.
        /// </summary>
        private ICertificateStore m_trustedCertificateStore;
        /// <summary>
        /// Searched for issuers only when the trusted store has no match; a certificate found only
        /// here does not make the chain trusted.
        /// </summary>
        private ICertificateStore m_issuerCertificateStore;
        /// <summary>
        /// Receives certificates rejected as untrusted; when null, rejections are only logged.
        /// </summary>
        private ICertificateStore m_rejectedCertificateStore;
        /// <summary>
        /// Compared byte-for-byte with the peer certificate so that the application's own
        /// certificate is not reported as untrusted.
        /// </summary>
        private ICertificate m_applicationCertificate;
        /// <summary>
        /// Set only from an endpoint configuration, so it stays null for application-wide
        /// validators; it is handed to each CertificateValidation event.
        /// </summary>
        private string m_endpointUrl;

        /// <summary>
        /// The application supplies the stores and certificate, and a non-null endpoint then
        /// overrides the trusted store, issuer store and certificate, but never the rejected store.
        /// The override is unconditional, so a null store on the endpoint replaces the
        /// application's store with null. A null settings argument is allowed.
        /// </summary>
        public CertificateValidator(ApplicationInstance application, NormeTra.UaSchema.EndpointConfiguration endpoint, CertificateCheckSettings settings)
        {
            if (application == null) { throw new ArgumentNullException("application"); }
            m_settings = settings;
            m_validatedCertificates = new Dictionary<string, CertificateWrapper>();

            m_trustedCertificateStore = application.TrustedStore;
            m_issuerCertificateStore = application.IssuerStore;
            m_rejectedCertificateStore = application.RejectedStore;
            m_applicationCertificate = application.ApplicationCertificate;

            if (endpoint != null)
            {
                m_endpointUrl = endpoint.EndpointUrl;
                m_trustedCertificateStore = endpoint.TrustedStore;
                m_issuerCertificateStore = endpoint.IssuerStore;
                m_applicationCertificate = endpoint.Certificate;
            }
        }

        /// <summary>
        /// Null unless an endpoint configuration was passed to the constructor.
        /// </summary>
        public String EndpointUrl { get { return m_endpointUrl; } }

        /// <summary>
        /// Handlers are attached to the private backing delegate m_CertificateValidation and are
        /// invoked once for each bad sub-code that Validate lets through to them.
        /// </summary>
        public event CertificateValidationEventHandler CertificateValidation
        {
            add { m_CertificateValidation += value; }
            remove { m_CertificateValidation -= value; }
        }

        /// <summary>
        /// Adapts raw X509Certificate2 values to ICertificate. An empty chain array is passed on as
        /// null, so issuers then come only from the stores.
        /// </summary>
        internal virtual void Validate(X509Certificate2 certificate, X509Certificate2[] chain)
        {
            if (chain == null || chain.Length == 0)
            {
                Validate(new Certificate(certificate), null, null, null);
                return;
            }

            // Order is kept: GetIssuers treats element 0 as the direct issuer of the leaf, element
            // 1 as the issuer of element 0, and so on.
            var certChain = new ICertificate[chain.Length];

            for (int i = 0; i < certChain.Length; i++)
            {
                certChain[i] = new Certificate(chain[i]);
            }

            Validate(new Certificate(certificate), certChain, null, null);
        }

        /// <summary>
        /// Runs every check except the application URI and host-name checks, because both strings
        /// are null.
        /// </summary>
        public virtual void Validate(ICertificate certificate)
        {
            Validate(certificate, null, null);
        }

        /// <summary>
        /// Without a chain, all issuers must be found in the trusted or issuer store.
        /// </summary>
        public virtual void Validate(ICertificate certificate, String applicationUri, String endpointUrl)
        {
            Validate(certificate, null, applicationUri, endpointUrl);
        }

        /// <summary>
        /// Merges newError into the running error. The first error simply becomes the result and
        /// sets the flag. After that, BadSecurityChecksFailed always goes first, and
        /// BadCertificateUntrusted goes first unless the old value is BadSecurityChecksFailed; any
        /// other new error goes after the old value. Example: old TimeInvalid and new Untrusted
        /// gives StatusCode(Untrusted, TimeInvalid); old SecurityChecksFailed and new Untrusted
        /// gives StatusCode(SecurityChecksFailed, Untrusted).
        /// </summary>
        private StatusCode AddValidationError(StatusCode newError, StatusCode oldValidationError, ref bool validationErrorSet)
        {
            if (validationErrorSet)
            {
                if (newError == StatusCodes.BadSecurityChecksFailed ||
                   (newError == StatusCodes.BadCertificateUntrusted && oldValidationError != StatusCodes.BadSecurityChecksFailed))
                {
                    oldValidationError = new StatusCode(newError, oldValidationError);
                }
                else
                {
                    oldValidationError = new StatusCode(oldValidationError, newError);
                }
            }
            else
            {
                oldValidationError = newError;
                validationErrorSet = true;
            }

            return oldValidationError;
        }

        /// <summary>
        /// Every rejection is traced, but the certificate is saved only when validationError
        /// compares equal to BadCertificateUntrusted.
        /// </summary>
        private void RejectCertificate(ICertificate certificate, StatusCode validationError)
        {
            TraceBase<TraceStackModuleInfo>.Error("Certificate '{0}' rejected. Reason={1}", certificate.SubjectName, validationError);

            if (validationError == StatusCodes.BadCertificateUntrusted)
            {
                // The lock keeps concurrent rejections from interleaving the store write with the
                // pruning of old files.
                lock (m_lock)
                {
                    if (m_rejectedCertificateStore != null)
                    {
                        TraceBase<TraceStackModuleInfo>.System("Writing rejected certificate to directory: {0}", m_rejectedCertificateStore.StorePath);
                        SaveCertificateInRejectedStore(certificate);
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point that throws StatusException on failure and returns normally on
        /// success or acceptance. InternalValidate runs first and its exception is caught, so the
        /// URI, usage and domain checks can still add their errors. The combined result is then
        /// screened: any non-suppressible sub-code throws at once, while suppressible ones go to
        /// the event handlers and are cached if accepted.
        /// </summary>
        public virtual void Validate(ICertificate certificate, ICertificate[] chain, String applicationUri, String endpointUrl)
        {
            if (certificate == null) { throw new ArgumentNullException("certificate"); }

            SingleCertificateCheckSettings settings = null;

            if (m_settings != null)
            {
                // A missing entry yields null, which the checks below treat as all checks enabled.
                settings = m_settings.Find(certificate.Thumbprint);
            }

            StatusCode validationError = StatusCodes.Good;
            bool validationErrorSet = false;

            try
            {
                // Throws with the combined chain and trust errors; catching here keeps them as the
                // starting value for the checks that follow.
                InternalValidate(certificate, chain, settings);
            }
            catch (StatusException pex)
            {
                validationError = pex.StatusCode;
                validationErrorSet = true;
            }

            // check ApplicationURI.
            if (settings == null || !settings.DisableApplicationUriCheck)
            {
                // Skipped when the caller passes no URI. The comparison is exact string equality
                // against the URI read from the certificate.
                if (!String.IsNullOrEmpty(applicationUri))
                {
                    string certificateApplicationUri = SecurityUtils.GetApplicationUriFromCertficate(certificate.InternalCertificate);

                    if (certificateApplicationUri != applicationUri)
                    {
                        validationError = AddValidationError(new StatusCode(StatusCodes.BadCertificateUriInvalid, "Certificate Application URI is {0}. It does not match the expected URI.", certificateApplicationUri, applicationUri), validationError, ref validationErrorSet);
                    }
                }
            }

            // This check runs whatever the settings are; no setting disables it.
            if (!certificate.IsApplicationCertificate)
            {
                validationError = AddValidationError(new StatusCode(StatusCodes.BadCertificateUseNotAllowed, "Certificate is not an ApplicationInstanceCertificate"), validationError, ref validationErrorSet);
            }

            // check domains
            if (settings == null || !settings.DisableDomainCheck)
            {
                // Skipped when no endpoint URL is passed, as happens for WCF channel validation.
                if (!String.IsNullOrEmpty(endpointUrl))
                {
                    // A malformed URL is reported as a host-name error instead of letting the Uri
                    // constructor throw.
                    if (!Uri.IsWellFormedUriString(endpointUrl, UriKind.Absolute))
                    {
                        validationError = AddValidationError(new StatusCode(StatusCodes.BadCertificateHostNameInvalid, "Cannot check certificate host name because the supplied endpoint URL is invalid: {0}", endpointUrl), validationError, ref validationErrorSet);
                    }
                    else if (!SecurityUtils.DoesUrlMatchCertificate(certificate.InternalCertificate, new Uri(endpointUrl)))
                    {
                        // The domains are read only to fill the error message; the match itself
                        // was decided by DoesUrlMatchCertificate.
                        IList<string> domains = SecurityUtils.GetDomainsFromCertficate(certificate.InternalCertificate);
                        validationError = AddValidationError(new StatusCode(StatusCodes.BadCertificateHostNameInvalid, "Certificate domains are {0}. They do not match the expected endpoint URL {1}.", new Variant(domains), endpointUrl), validationError, ref validationErrorSet);
                    }
                }
            }

            // set validation error.            
            if (validationErrorSet)
            {
                // The first bad sub-code outside this list throws the whole combined error at
                // once, with no event and no rejected-store write. Example: BadCertificateInvalid
                // from a TreatAsInvalid trust entry, BadCertificateRevoked, or
                // BadSecurityChecksFailed all land in the switch's fall-through and throw here.
                foreach (StatusCode subCode in validationError.Flattened)
                {
                    if (!subCode.IsGood())
                    {
                        switch (subCode.CodeBits)
                        {
                            case StatusCodes.BadCertificateTimeInvalid:
                            case StatusCodes.BadCertificateIssuerTimeInvalid:
                            case StatusCodes.BadCertificateHostNameInvalid:
                            case StatusCodes.BadCertificateUriInvalid:
                            case StatusCodes.BadCertificateUseNotAllowed:
                            case StatusCodes.BadCertificateIssuerUseNotAllowed:
                            case StatusCodes.BadCertificateUntrusted:
                            case StatusCodes.BadCertificateRevocationUnknown:
                            case StatusCodes.BadCertificateIssuerRevocationUnknown:
                            case StatusCodes.BadCertificateChainIncomplete:
                            {
                                // validation may be diabled these error conditions so just continue;
                                continue;
                            }
                        }

                        throw new StatusException(validationError);
                    }
                }

                // Copying the delegate into a local gives a fixed handler list for the loop below,
                // even if handlers are added or removed meanwhile.
                CertificateValidationEventHandler validator = m_CertificateValidation;

                if (validator != null)
                {
                    // Handlers are asked once per bad sub-code. Accept passes only that code,
                    // while AcceptAll ends the loop and passes the rest. Example: for Untrusted
                    // plus HostNameInvalid, a handler that sets only Accept is called twice, once
                    // for each code.
                    foreach (StatusCode subCode in validationError.Flattened)
                    {
                        if (subCode.IsGood())
                        {
                            continue;
                        }

                        var args = new CertificateValidationEventArgs(m_endpointUrl, m_trustedCertificateStore, m_issuerCertificateStore, subCode, certificate, chain);
                        validator(this, args);

                        if (!args.Accept && !args.AcceptAll)
                        {
                            // The rejected store is judged on the whole combined error, but the
                            // exception carries only the sub-code the handler refused.
                            RejectCertificate(certificate, validationError);
                            throw new StatusException(subCode);
                        }

                        if (args.AcceptAll)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // With no handlers, every error in the screened set is fatal.
                    RejectCertificate(certificate, validationError);
                    throw new StatusException(validationError);
                }

                // Reached only after every bad sub-code was accepted. The accepted errors are
                // recorded so the cache path in InternalValidate can skip them next time; an
                // existing entry has the new errors appended. A certificate that passed with no
                // error at all is not cached here.
                lock (m_lock)
                {
                    CertificateWrapper old = null;

                    if (m_validatedCertificates.TryGetValue(certificate.Thumbprint, out old))
                    {
                        old.ValidationError = new StatusCode(old.ValidationError, validationError);
                    }
                    else
                    {
                        m_validatedCertificates[certificate.Thumbprint] = new CertificateWrapper() { Certificate = certificate, ValidationError = validationError };
                    }
                }
            }
        }

        private SingleCertificateCheckSettings UpdateCertificateCheckSettings(string thumbprint, StatusCode status, SingleCertificateCheckSettings settings)
        {
            if (settings == null || settings.Thumbprint != thumbprint)
            {
                SingleCertificateCheckSettings copy = new SingleCertificateCheckSettings() { Thumbprint = thumbprint };

                if (settings != null)
                {
                    copy.DisableApplicationUriCheck = settings.DisableApplicationUriCheck;
                    copy.DisableDomainCheck = settings.DisableDomainCheck;
                    copy.DisableCertificateTimeInvalid = settings.DisableCertificateTimeInvalid;
                    copy.DisableCertificateIssuerTimeInvalid = settings.DisableCertificateIssuerTimeInvalid;
                    copy.DisableCertificateRevocationUnknown = settings.DisableCertificateRevocationUnknown;
                    copy.DisableCertificateIssuerRevocationUnknown = settings.DisableCertificateIssuerRevocationUnknown;
                }

                settings = copy;
            }

            switch (status.CodeBits)
            {
                case StatusCodes.BadCertificateTimeInvalid:
                {
                    settings.DisableCertificateTimeInvalid = true;
                    break;
                }

                case StatusCodes.BadCertificateIssuerTimeInvalid:
                {
                    settings.DisableCertificateIssuerTimeInvalid = true;
                    break;
                }

                case StatusCodes.BadCertificateHostNameInvalid:
                {
                    settings.DisableDomainCheck = true;
                    break;
                }

                case StatusCodes.BadCertificateUriInvalid:
                {
                    settings.DisableApplicationUriCheck = true;
                    break;
                }

                case StatusCodes.BadCertificateRevocationUnknown:
                {
                    settings.DisableCertificateRevocationUnknown = true;
                    break;
                }

                case StatusCodes.BadCertificateIssuerRevocationUnknown:
                {
                    settings.DisableCertificateIssuerRevocationUnknown = true;
                    break;
                }

                default:
                {
                    return null;
                }
            }

            return settings;
        }

        /// <summary>
        /// Caches the certificate as having no accepted errors, so later cache hits still report
        /// expiry.
        /// </summary>
        public void Accept(ICertificate certificate)
        {
            Accept(certificate, StatusCodes.Good);
        }

        /// <summary>
        /// Replaces any existing entry for the thumbprint. The stored validationError lists errors
        /// treated as already accepted; for example, passing BadCertificateTimeInvalid stops the
        /// cache path from raising expiry for this certificate.
        /// </summary>
        public void Accept(ICertificate certificate, StatusCode validationError)
        {
            if (certificate == null) { throw new ArgumentNullException("certificate"); }

            lock (m_lock)
            {
                m_validatedCertificates[certificate.Thumbprint] = new CertificateWrapper()
                {
                    Certificate = certificate,
                    ValidationError = validationError
                };
            }

            TraceBase<TraceStackModuleInfo>.System("Certificate has been programmatically added to the validation list. Certificate={0}/{1}", certificate.SubjectName, certificate.Thumbprint);
        }

        /// <summary>
        /// Removing a thumbprint that is not cached does nothing; afterwards the next validation
        /// runs the full checks.
        /// </summary>
        public void RemoveAcceptance(ICertificate certificate)
        {
            lock (m_lock)
            {
                m_validatedCertificates.Remove(certificate.Thumbprint);
            }

            TraceBase<TraceStackModuleInfo>.System("Certificate has been programmatically removed from the TrustList. Certificate={0}/{1}", certificate.SubjectName, certificate.Thumbprint);
        }

        /// <summary>
        /// Swapped under the lock so InternalValidate sees either the old or the new certificate
        /// when it runs its own-certificate exemption.
        /// </summary>
        public void ChangeApplicationCertificate(ICertificate certificate)
        {
            lock (m_lock)
            {
                m_applicationCertificate = certificate;
            }
        }

        /// <summary>
        /// A failed write is only traced, so rejection still reaches its throw. Pruning applies
        /// only when the store is a DirectoryCertificateStore.
        /// </summary>
        private void SaveCertificateInRejectedStore(ICertificate certificate)
        {
            try
            {
                m_rejectedCertificateStore.Add(certificate, true, false);
            }
            catch (Exception e)
            {
                TraceBase<TraceStackModuleInfo>.System(e, "Could not write certificate to directory: {0}", m_rejectedCertificateStore);
            }

            DirectoryCertificateStore store = m_rejectedCertificateStore as DirectoryCertificateStore;

            if (store != null)
            {
                // With exceptions suppressed, an unresolvable path gives null and pruning is
                // skipped.
                string absolutePath = FilePathUtils.GetAbsoluteDirectoryPath(store.StorePath, new FilePathSettings() {SuppressExceptions = true });

                if (absolutePath != null)
                {
                    // Only .der files count towards the limit; other files in the directory are
                    // ignored.
                    FileInfo[] files = new DirectoryInfo(absolutePath).GetFiles("*.der");

                    // only save the last 100 files.
                    while (files.Length > 100)
                    {
                        // Each pass deletes the single file with the earliest CreationTime and
                        // then rescans. Example: 103 files take three passes to reach 100.
                        FileInfo oldestFile = null;

                        foreach (FileInfo file in files)
                        {
                            if (oldestFile == null || oldestFile.CreationTime > file.CreationTime)
                            {
                                oldestFile = file;
                            }
                        }

                        if (oldestFile != null)
                        {
                            try
                            {
                                oldestFile.Delete();
                            }
                            catch (Exception e)
                            {
                                TraceBase<TraceStackModuleInfo>.System(e, "Could not delete certificate from rejected certifiate directory: {0}", m_rejectedCertificateStore);
                                // Leaving the loop on a failed delete stops the loop from retrying
                                // the same file forever.
                                break;
                            }
                        }

                        // Rescanning picks up the deletion and any files written meanwhile.
                        files = new DirectoryInfo(absolutePath).GetFiles("*.der");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the peer certificate only when the trusted store holds a certificate with the
        /// same thumbprint and identical raw bytes; a thumbprint match alone is not enough. The
        /// store's ValidationOptions are copied onto the peer certificate, and later checks read
        /// TreatAsInvalid, SuppressRevocationStatusUnknown and SuppressCertificateExpired from
        /// there.
        /// </summary>
        private ICertificate GetTrustedCertificate(ICertificate certificate)
        {
            certificate.Thumbprint.ToUpper(System.Globalization.CultureInfo.InvariantCulture);

            if (m_trustedCertificateStore != null)
            {
                ICertificate trustedCertificate = m_trustedCertificateStore.Find(certificate.Thumbprint);

                if (trustedCertificate != null && TypeUtils.IsEqual(trustedCertificate.GetRawData(), certificate.GetRawData()))
                {
                    certificate.ValidationOptions = m_trustedCertificateStore.ValidationOptions;
                    return certificate;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first extension whose OID is either of the two listed values, rewrapped as
        /// an authority key identifier. Null means issuers are matched by subject name alone.
        /// </summary>
        private X509AuthorityKeyIdentifierExtension FindAuthorityKeyIdentifier(ICertificate certificate)
        {
            for (int ii = 0; ii < certificate.Extensions.Count; ii++)
            {
                X509Extension extension = certificate.Extensions[ii];

                switch (extension.Oid.Value)
                {
                    case "2.5.29.1":
                    case "2.5.29.35":
                    {
                        return new X509AuthorityKeyIdentifierExtension(extension, extension.Critical);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first extension already typed as a subject key identifier, or null if there
        /// is none.
        /// </summary>
        private X509SubjectKeyIdentifierExtension FindSubjectKeyIdentifierExtension(ICertificate certificate)
        {
            for (int ii = 0; ii < certificate.Extensions.Count; ii++)
            {
                X509SubjectKeyIdentifierExtension extension = certificate.Extensions[ii] as X509SubjectKeyIdentifierExtension;

                if (extension != null)
                {
                    return extension;
                }
            }

            return null;
        }

        /// <summary>
        /// A candidate is rejected if any basic-constraints extension says it is not a CA; a
        /// candidate with no such extension passes that test. Its subject must match the expected
        /// issuer name. The serial number and key id are compared only when given, and the key id
        /// only when the candidate has a subject key identifier.
        /// </summary>
        private bool IsIssuer(ICertificate certificate, String subjectName, String serialNumber, String authorityKeyId)
        {
            if (certificate == null)
            {
                return false;
            }

            X509BasicConstraintsExtension constraints = new X509BasicConstraintsExtension();

            for (int ii = 0; ii < certificate.Extensions.Count; ii++)
            {
                constraints = certificate.Extensions[ii] as X509BasicConstraintsExtension;

                if (constraints != null)
                {
                    if (!constraints.CertificateAuthority)
                    {
                        return false;
                    }
                }
            }

            if (!SecurityUtils.CompareDistinguishedName(certificate.SubjectName, subjectName))
            {
                return false;
            }

            // check serial number.
            if (!String.IsNullOrEmpty(serialNumber))
            {
                if (certificate.SerialNumber != serialNumber)
                {
                    return false;
                }
            }

            // check authority key.
            if (!String.IsNullOrEmpty(authorityKeyId))
            {
                // find SKI.
                X509SubjectKeyIdentifierExtension subjectId = FindSubjectKeyIdentifierExtension(certificate);

                if (subjectId != null)
                {
                    if (subjectId.SubjectKeyIdentifier != authorityKeyId)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks from the certificate up to a self-signed issuer using only the trusted and issuer
        /// stores, with no revocation checks. The starting certificate is not included. The walk
        /// stops when a lookup fails, so a broken chain returns the issuers found so far and an
        /// empty list means no direct issuer was found.
        /// </summary>
        public List<ICertificate> GetIssuers(ICertificate certificate)
        {
            ICertificate issuer = null;
            List<ICertificate> issuers = new List<ICertificate>();

            do
            {
                String subjectName = certificate.IssuerName;
                String akid = null;
                String serial = null;

                X509AuthorityKeyIdentifierExtension aki = FindAuthorityKeyIdentifier(certificate);

                if (aki != null)
                {
                    akid = aki.KeyId;
                    serial = aki.SerialNumber;
                }

                // The revocation status from these lookups is discarded, since checking is off.
                StatusCode revocationUnknownStatus = StatusCodes.Good;

                // check the store for the issuer.
                issuer = GetIssuer(certificate, m_trustedCertificateStore, subjectName, akid, serial, false, null, ref revocationUnknownStatus);

                if (issuer == null)
                {
                    issuer = GetIssuer(certificate, m_issuerCertificateStore, subjectName, akid, serial, false, null, ref revocationUnknownStatus);
                }

                if (issuer != null)
                {
                    issuers.Add(issuer);

                    bool isRootIssuer = false;

                    // An issuer whose subject equals its issuer name is taken as the root, and the
                    // walk ends after adding it.
                    if (SecurityUtils.CompareDistinguishedName(issuer.SubjectName, issuer.IssuerName))
                    {
                        isRootIssuer = true;
                    }

                    if (isRootIssuer)
                    {
                        break;
                    }

                    certificate = issuer;
                }
            }
            while (issuer != null);

            return issuers;
        }

        /// <summary>
        /// Builds the issuer list for validation and returns true when at least one issuer came
        /// from the trusted store. firstTrustedCertificate is set to the nearest such issuer.
        /// Revocation is checked at each step and the worst status is reported through
        /// revocationUnknownStatus. Example: leaf, intermediate at chain[0], and a root found in
        /// the trusted store give issuers [intermediate, root] and true; a self-signed leaf gives
        /// an empty list and false.
        /// </summary>
        protected bool GetIssuers(ICertificate certificate, List<ICertificate> issuers, ICertificate[] chain, int chainIndex, SingleCertificateCheckSettings settings, ref ICertificate firstTrustedCertificate, ref StatusCode revocationUnknownStatus)
        {
            bool issuerFound = false;
            ICertificate issuer = null;

            do
            {
                bool isRootIssuer = false;

                // The loop stops before searching when the current certificate is self-signed, so
                // a root is added as an issuer but never searched past.
                if (SecurityUtils.CompareDistinguishedName(certificate.SubjectName, certificate.IssuerName))
                {
                    isRootIssuer = true;
                }

                if (isRootIssuer)
                {
                    break;
                }

                String subjectName = certificate.IssuerName;
                String akid = null;
                String serial = null;

                X509AuthorityKeyIdentifierExtension aki = FindAuthorityKeyIdentifier(certificate);

                if (aki != null)
                {
                    akid = aki.KeyId;
                    serial = aki.SerialNumber;
                }

                // Chain elements are used in order while they keep matching; chainIndex tracks the
                // next unused element.
                if (chain != null && chain.Length != 0 && chain.Length > chainIndex)
                {
                    issuer = chain[chainIndex];
                    if (IsIssuer(issuer, subjectName, serial, akid))
                    {
                        // don't check the revocation status on intermediate certs because it requires access to the private key.
                        issuer = CheckRevocationStatus(null, issuer, certificate, true, settings, ref revocationUnknownStatus);
                    }
                    else
                    {
                        // don't use anything left in the chain because they don't form a valid chain.
                        chainIndex = chain.Length;

                        // Setting chainIndex to chain.Length and then incrementing it keeps the
                        // chain condition false for the rest of the walk, so every later step
                        // searches the stores.
                        issuer = GetIssuer(certificate, m_trustedCertificateStore, subjectName, akid, serial, true, settings, ref revocationUnknownStatus);

                        if (issuer == null)
                        {
                            issuer = GetIssuer(certificate, m_issuerCertificateStore, subjectName, akid, serial, true, settings, ref revocationUnknownStatus);
                        }
                    }

                    // use the next cert in the chain the issuer next time.
                    chainIndex++;
                }
                else
                {
                    // search for explicitly trusted certs via the cert thumbprint first as the expected issuer (which is necesssary
                    // for root certificates because the subject and issuer from the cert chain can't be trusted for self-signed certs).
                    issuer = GetIssuer(certificate, m_trustedCertificateStore, subjectName, akid, serial, true, settings, ref revocationUnknownStatus);

                    if (issuer == null)
                    {
                        // check the store for the issuer.
                        issuer = GetIssuer(certificate, m_issuerCertificateStore, subjectName, akid, serial, true, settings, ref revocationUnknownStatus);
                    }
                }

                if (issuer != null)
                {
                    // Store path equality marks an issuer as coming from the trusted store. Chain
                    // elements found in that store take its path through CheckRevocationStatus,
                    // but an unmatched chain element has an empty path and does not count.
                    if (issuer.StorePath == m_trustedCertificateStore.StorePath)
                    {
                        if (firstTrustedCertificate == null)
                        {
                            firstTrustedCertificate = issuer;
                        }

                        issuerFound = true;
                    }

                    // An issuer is added even when it is untrusted, so the list also feeds the
                    // platform chain build.
                    issuers.Add(issuer);
                    certificate = issuer;
                }
            }
            while (issuer != null);

            return issuerFound;
        }

        /// <summary>
        /// Issuers taken from a peer chain have no store path and are swapped for the copy held in
        /// the trusted store, or failing that the issuer store. If neither holds it, revocation is
        /// marked unknown and the chain copy is returned unchecked. Otherwise the store's IsRevoked
        /// decides. An unknown status is recorded only if nothing was recorded before, while any
        /// other bad status such as revoked overwrites whatever was there.
        /// </summary>
        private ICertificate CheckRevocationStatus(ICertificateStore store, ICertificate issuer, ICertificate certificate, bool checkRevocationStatus, SingleCertificateCheckSettings settings, ref StatusCode revocationUnknownStatus)
        {
            // search for trusted issuer.
            if (String.IsNullOrEmpty(issuer.StorePath))
            {
                // if the cert is an intermdiate cert then issuer is a serialized version.
                ICertificate foundIssuer = m_trustedCertificateStore.Find(issuer.Thumbprint);

                if (foundIssuer == null)
                {
                    // look up in issuer store if not the issuer certificate file is not in the trusted store.
                    foundIssuer = m_issuerCertificateStore.Find(issuer.Thumbprint);

                    if (foundIssuer == null)
                    {
                        // don't set error if revocation status is unknown.
                        if (revocationUnknownStatus.IsGood())
                        {
                            // The variant depends on the certificate being checked: when that
                            // certificate is itself a CA, its unknown status is reported as an
                            // issuer revocation problem.
                            if (certificate.IsCertificateAuthority)
                            {
                                if (settings == null || !settings.DisableCertificateIssuerRevocationUnknown)
                                {
                                    revocationUnknownStatus = StatusCodes.BadCertificateIssuerRevocationUnknown;
                                }
                            }
                            else
                            {
                                if (settings == null || !settings.DisableCertificateRevocationUnknown)
                                {
                                    revocationUnknownStatus = StatusCodes.BadCertificateRevocationUnknown;
                                }
                            }
                        }

                        return issuer;
                    }
                }

                // revocation must be checked for the actual issuer (which is stored on disk since it has a private key)
                // because an attacker may steal the public key from the certificate and use it impersonate 
                // the issuer if the cert chain is sent instead of the store contents. This attack may result
                // in a self-signed certificate validating if it uses a legitimate certificates as an issuer
                // in the certificate chain.
                issuer = foundIssuer;
            }

            // check revocation status.
            if (store == null)
            {
                // A null store happens only for chain-derived issuers; a directory store is opened
                // over the found issuer's own path so its revocation lists can be read.
                store = new DirectoryCertificateStore(issuer.StorePath, true);
            }

            if (checkRevocationStatus)
            {
                // The issuer is passed with the certificate it signed, so the store can look up
                // the revocation list that issuer published.
                StatusCode statusCode = store.IsRevoked(issuer, certificate);

                // BadNotSupported is ignored, so stores that cannot check revocation do not fail
                // validation.
                if (StatusCode.IsBad(statusCode) && statusCode != StatusCodes.BadNotSupported)
                {
                    if (statusCode == StatusCodes.BadCertificateRevocationUnknown)
                    {
                        // don't set error if revocation status is unknown.
                        if (revocationUnknownStatus.IsGood())
                        {
                            if (certificate.IsCertificateAuthority)
                            {
                                if (settings == null || !settings.DisableCertificateIssuerRevocationUnknown)
                                {
                                    revocationUnknownStatus = StatusCodes.BadCertificateIssuerRevocationUnknown;
                                }
                            }
                            else
                            {
                                if (settings == null || !settings.DisableCertificateRevocationUnknown)
                                {
                                    revocationUnknownStatus = StatusCodes.BadCertificateRevocationUnknown;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A definite bad status such as revoked replaces any earlier unknown
                        // status.
                        revocationUnknownStatus = statusCode;
                    }
                }
            }

            return issuer;
        }

        /// <summary>
        /// Scans the store linearly and uses the first certificate that IsIssuer accepts. Only that
        /// match is checked for revocation; if it is revoked, later candidates are not tried. Null
        /// entries in the store are skipped, and a null store or no match returns null.
        /// </summary>
        private ICertificate GetIssuer(ICertificate target, ICertificateStore storeToSearch, String expectedSubjectName, String expectedKeyId, String exceptedSerialNumber, bool checkRevocationStatus, SingleCertificateCheckSettings settings, ref StatusCode revocationUnknownStatus)
        {
            if (storeToSearch != null)
            {
                // could be many certificates with the same subject name.
                foreach (ICertificate issuer in storeToSearch)
                {
                    if (issuer == null)
                    {
                        continue;
                    }

                    if (IsIssuer(issuer, expectedSubjectName, exceptedSerialNumber, expectedKeyId))
                    {
                        return CheckRevocationStatus(storeToSearch, issuer, target, checkRevocationStatus, settings, ref revocationUnknownStatus);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Backing delegate for the public CertificateValidation event.
        /// </summary>
        private event CertificateValidationEventHandler m_CertificateValidation;

        /// <summary>
        /// Runs the trust and chain checks under m_lock, so validations on one instance run one at
        /// a time. A cached certificate with identical bytes is re-checked only for new expiry.
        /// Otherwise issuers are gathered with revocation checks, a platform chain is built over
        /// them, and each element's status is mapped. All errors are merged and thrown together at
        /// the end.
        /// </summary>
        protected virtual void InternalValidate(ICertificate certificate, ICertificate[] certificateChain, SingleCertificateCheckSettings settings)
        {
            lock (m_lock)
            {
                StatusCode validationError = StatusCodes.Good;
                bool validationErrorSet = false;

                // check for previously validated certificate.                
                CertificateWrapper entry = null;

                // A cached thumbprint counts only when the raw bytes also match; a mismatch falls
                // through to full validation.
                if (m_validatedCertificates.TryGetValue(certificate.Thumbprint, out entry))
                {
                    ICertificate validatedCertificate = entry.Certificate;

                    if (TypeUtils.IsEqual(validatedCertificate.GetRawData(), certificate.GetRawData()))
                    {
                        StatusCode error = StatusCodes.Good;

                        // Expiry is checked against local time, but only for errors not already
                        // accepted. Example: a certificate cached by Accept with Good that has
                        // since expired throws BadCertificateTimeInvalid; Validate treats this as
                        // suppressible and asks the handlers again.
                        if (validatedCertificate.ValidTo < DateTime.Now)
                        {
                            if (!entry.ValidationError.Flattened.Contains(StatusCodes.BadCertificateTimeInvalid))
                            {
                                error = StatusCodes.BadCertificateTimeInvalid;
                            }
                        }

                        // Only ValidTo is compared. Each expired chain element appends another
                        // BadCertificateIssuerTimeInvalid to error.
                        if (certificateChain != null)
                        {
                            if (!entry.ValidationError.Flattened.Contains(StatusCodes.BadCertificateIssuerTimeInvalid))
                            {
                                foreach (ICertificate issuer in certificateChain)
                                {
                                    if (issuer.ValidTo < DateTime.Now)
                                    {
                                        error = error.IsGood() ? StatusCodes.BadCertificateIssuerTimeInvalid : new StatusCode(error, StatusCodes.BadCertificateIssuerTimeInvalid);
                                    }
                                }
                            }
                        }

                        if (error.IsGood())
                        {
                            TraceBase<TraceStackModuleInfo>.System("Certificate is trusted because it was previously verified. Certificate={0}/{1}", certificate.SubjectName, certificate.Thumbprint);
                            // A cache hit with no new expiry skips the issuer, trust and
                            // revocation checks entirely.
                            return;
                        }

                        throw new StatusException(error);
                    }
                }

                // always used the store certificate.
                ICertificate trusted = GetTrustedCertificate(certificate);

                // A trust entry marked TreatAsInvalid fails at once; Validate does not offer
                // BadCertificateInvalid to handlers.
                if (trusted != null && (trusted.ValidationOptions & CertificateValidationOptions.TreatAsInvalid) != 0)
                {
                    throw new StatusException(StatusCodes.BadCertificateInvalid, "Certificate is not valid.\r\nSubjectName: {0}\r\nIssuerName: {1}", certificate.SubjectName, certificate.IssuerName);
                }

                List<ICertificate> issuers = new List<ICertificate>();
                ICertificate firstTrustedCertificate = null;
                StatusCode revocationUnknownStatus = StatusCodes.Good;
                // Index 0 starts the walk at the first supplied chain element.
                bool issuerFound = GetIssuers(certificate, issuers, certificateChain, 0, settings, ref firstTrustedCertificate, ref revocationUnknownStatus);

                // A revocation found when neither the certificate nor any issuer is trusted is
                // upgraded to BadSecurityChecksFailed, which AddValidationError always places
                // first. Example: an untrusted leaf whose store issuer reports it revoked yields
                // BadSecurityChecksFailed.
                if (revocationUnknownStatus == StatusCodes.BadCertificateRevoked || revocationUnknownStatus == StatusCodes.BadCertificateIssuerRevoked)
                {
                    // untrusted certificates always fail revocation check.
                    if (trusted == null && !issuerFound)
                    {
                        revocationUnknownStatus = StatusCodes.BadSecurityChecksFailed;
                    }

                    validationError = AddValidationError(new StatusCode(revocationUnknownStatus.Code, "Certificate is not trusted AND revoked. SubjectName={0} Thumbprint={1}", certificate.SubjectName, certificate.Thumbprint), validationError, ref validationErrorSet);
                }              

                // Issuer revocation unknown is added here and reset to Good, so it is not added a
                // second time after the chain-element checks.
                if (revocationUnknownStatus == StatusCodes.BadCertificateIssuerRevocationUnknown)
                {
                    // untrusted certificates always fail revocation check.
                    if (trusted == null && !issuerFound)
                    {
                        revocationUnknownStatus = StatusCodes.BadSecurityChecksFailed;
                    }

                    validationError = AddValidationError(new StatusCode(revocationUnknownStatus.Code, "Certificate Issuer Revocation Unknown. SubjectName={0} Thumbprint={1}", certificate.SubjectName, certificate.Thumbprint), validationError, ref validationErrorSet);
                    revocationUnknownStatus = StatusCodes.Good;
                }

                // check revocation status.
                X509ChainPolicy policy = new X509ChainPolicy();
                // NoCheck turns off the platform's own revocation lookups; revocation comes only
                // from the store checks above.
                policy.RevocationFlag = X509RevocationFlag.EntireChain;
                policy.RevocationMode = X509RevocationMode.NoCheck;
                policy.VerificationFlags = X509VerificationFlags.NoFlag;

                foreach (ICertificate issuer in issuers)
                {
                    // A single issuer with SuppressRevocationStatusUnknown sets the ignore flags
                    // for the whole chain build.
                    if ((issuer.ValidationOptions & CertificateValidationOptions.SuppressRevocationStatusUnknown) != 0)
                    {
                        policy.VerificationFlags |= X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                        policy.VerificationFlags |= X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;
                        policy.VerificationFlags |= X509VerificationFlags.IgnoreEndRevocationUnknown;
                        policy.VerificationFlags |= X509VerificationFlags.IgnoreRootRevocationUnknown;
                    }

                    policy.RevocationMode = X509RevocationMode.NoCheck;
                    // The issuers are supplied as extra certificates so the chain can be built
                    // without installing them in a system store.
                    policy.ExtraStore.Add(issuer.InternalCertificate);
                }

                // build the chain policy.
                X509Chain chain = new X509Chain();
                chain.ChainPolicy = policy;
                // The bool returned by Build is not used; the outcome is read from ChainStatus and
                // each element's status.
                chain.Build(certificate.InternalCertificate);

                for (int ii = 0; ii < chain.ChainStatus.Length; ii++)
                {
                    X509ChainStatus chainStatus = chain.ChainStatus[ii];

                    // An incomplete chain is reported once here; CheckChainStatus maps
                    // PartialChain to Good for each element so it is not reported again.
                    if (chainStatus.Status == X509ChainStatusFlags.PartialChain)
                    {
                        validationError = AddValidationError(new StatusCode(StatusCodes.BadCertificateChainIncomplete, "Cannot validate certificate because the chain is not available."), validationError, ref validationErrorSet);
                    }
                }

                // issuerId is the certificate whose own options and self-signed state
                // CheckChainStatus consults. It starts as the trusted copy or the leaf and then
                // moves to each element's store certificate.
                ICertificate issuerId = trusted;

                if (issuerId == null)
                {
                    issuerId = certificate;
                }

                // check if issuer is trusted.
                if (trusted == null && !issuerFound)
                {
                    // The application's own certificate is exempt from the untrusted error when
                    // its bytes match exactly.
                    bool isApplicationInstanceCertificate = false;

                    if (m_applicationCertificate != null)
                    {
                        if (TypeUtils.IsEqual(m_applicationCertificate.GetRawData(), certificate.GetRawData()))
                        {
                            isApplicationInstanceCertificate = true;
                        }
                    }

                    if (!isApplicationInstanceCertificate)
                    {
                        validationError = AddValidationError(new StatusCode(StatusCodes.BadCertificateUntrusted, "Certificate is not trusted. SubjectName={0} Thumbprint={1}", certificate.SubjectName, certificate.Thumbprint), validationError, ref validationErrorSet);
                    }
                }
                else if (trusted != null)
                {
                    TraceBase<TraceStackModuleInfo>.System("Certificate is Trusted explicitly. Certificate={0}/{1}", trusted.SubjectName, trusted.Thumbprint);
                }
                // check is first issuer is explictly trusted.
                else if (firstTrustedCertificate != null)
                {
                    // Only logs; a trusted issuer adds no error.
                    TraceBase<TraceStackModuleInfo>.System("Certificate chain is Trusted. Issuer={0}/{1}.", firstTrustedCertificate.SubjectName, firstTrustedCertificate.Thumbprint);
                }

                // check each element in the chain.
                for (int ii = 0; ii < chain.ChainElements.Count; ii++)
                {
                    // Element ii is paired with issuers[ii], the certificate that signed it.
                    // Example: for elements leaf, intermediate and root with issuers
                    // [intermediate, root], the leaf sees the intermediate, the intermediate sees
                    // the root, and the root sees null.
                    X509ChainElement element = chain.ChainElements[ii];

                    ICertificate issuer = null;

                    if (ii < issuers.Count)
                    {
                        issuer = issuers[ii];
                    }

                    foreach (X509ChainStatus status in element.ChainElementStatus)
                    {
                        // Every element after the first is treated as an issuer, which selects the
                        // Issuer variants of the mapped codes.
                        StatusCode error = CheckChainStatus(status, issuerId, issuer, (ii != 0), settings);

                        if (StatusCode.IsBad(error))
                        {
                            validationError = AddValidationError(error, validationError, ref validationErrorSet);
                        }
                    }

                    if (issuer != null)
                    {
                        issuerId = issuer;
                    }
                }

                // Adds any status still left, such as leaf revocation unknown or a revocation from
                // the store checks.
                if (revocationUnknownStatus.IsBad())
                {
                    validationError = AddValidationError(revocationUnknownStatus, validationError, ref validationErrorSet);
                }

                if (validationErrorSet)
                {
                    // All gathered errors leave in one exception so Validate can screen each
                    // sub-code.
                    throw new StatusException(validationError);
                }
            }
        }

        /// <summary>
        /// Return a X509 channel validator to be used in a WCF channel.
        /// </summary>
        /// <returns></returns>
        public X509CertificateValidator GetChannelValidator()
        {
            // Each call creates a new wrapper over this same instance, so it shares the cache,
            // stores and event handlers.
            return new WcfValidatorWrapper(this);
        }

        /// <summary>
        /// Adapts the validator to WCF's X509CertificateValidator. No chain, application URI or
        /// endpoint URL is passed, so issuers come from the stores and the URI and host checks are
        /// skipped.
        /// </summary>
        private class WcfValidatorWrapper : X509CertificateValidator
        {
            private CertificateValidator m_validator;

            public WcfValidatorWrapper(CertificateValidator validator)
            {
                m_validator = validator;
            }

            public override void Validate(X509Certificate2 certificate)
            {
                try
                {
                    m_validator.Validate(new Certificate(certificate));
                }
                catch (Exception e)
                {
                    // Every failure, including StatusException from handlers or checks, is
                    // rethrown as the exception type WCF expects, with the original kept as the
                    // inner exception.
                    throw new SecurityTokenValidationException("Could not validate certificate.", e);
                }
            }
        }

        /// <summary>
        /// Maps one platform chain status to a StatusCode, returning Good for statuses that are
        /// ignored or disabled. id is the element's own certificate and issuer is the one that
        /// signed it. isIssuer is true for every element except the leaf.
        /// </summary>
        private static StatusCode CheckChainStatus(X509ChainStatus status, ICertificate id, ICertificate issuer, bool isIssuer, SingleCertificateCheckSettings settings)
        {
            switch (status.Status)
            {
                // Trust was already decided by the store checks, so an untrusted root is not an
                // error here; PartialChain is reported by the caller, and OfflineRevocation is
                // ignored.
                case X509ChainStatusFlags.NoError:
                case X509ChainStatusFlags.UntrustedRoot:
                case X509ChainStatusFlags.PartialChain:
                case X509ChainStatusFlags.OfflineRevocation:
                {
                    return StatusCodes.Good;
                }

                // Bad basic constraints matter only on certificates acting as issuers.
                case X509ChainStatusFlags.InvalidBasicConstraints:
                {
                    if (!isIssuer)
                    {
                        return StatusCodes.Good;
                    }

                    return new StatusCode(StatusCodes.BadCertificateIssuerUseNotAllowed, "Certificate may not be used as a certificate authority. {0}: {1}", status.Status, status.StatusInformation);
                }

                case X509ChainStatusFlags.NotValidForUsage:
                {
                    return new StatusCode((isIssuer) ? StatusCodes.BadCertificateIssuerUseNotAllowed : StatusCodes.BadCertificateUseNotAllowed, "Certificate may not be used as an application instance certificate. {0}: {1}", status.Status, status.StatusInformation);
                }

                case X509ChainStatusFlags.RevocationStatusUnknown:
                {
                    // if the issuer is explicitly trusted then ignore the revocation status unknown error.

                    // if the ID is self-signed then ignore the revocation status unknown error.
                    // it is not clear how a certificate revolk can do any good in this case,
                    // but anyways if it is self-signed then an attacker can steal a legitamte
                    // self-signed cert and revoke the issuer certs share the same subject name as the 
                    // good cert then it becomes impossible to make a connection. 
                    // So the correct thing to do here is to ignore revocke on self-signed certs.
                    if ((issuer != null && (issuer.ValidationOptions & CertificateValidationOptions.SuppressRevocationStatusUnknown) != 0) ||
                        SecurityUtils.CompareDistinguishedName(id.IssuerName, id.SubjectName))
                    {
                        return StatusCodes.Good;
                    }

                    if (settings != null)
                    {
                        if (isIssuer && settings.DisableCertificateIssuerRevocationUnknown)
                        {
                            return StatusCodes.Good;
                        }

                        if (!isIssuer && settings.DisableCertificateRevocationUnknown)
                        {
                            return StatusCodes.Good;
                        }
                    }

                    return new StatusCode((isIssuer) ? StatusCodes.BadCertificateIssuerRevocationUnknown : StatusCodes.BadCertificateRevocationUnknown, "Certificate revocation status cannot be verified. {0}: {1}", status.Status, status.StatusInformation);
                }

                // Revocation cannot be disabled by settings or validation options.
                case X509ChainStatusFlags.Revoked:
                {
                    return new StatusCode((isIssuer) ? StatusCodes.BadCertificateIssuerRevoked : StatusCodes.BadCertificateRevoked, "Certificate has been revoked. {0}: {1}", status.Status, status.StatusInformation);
                }

                case X509ChainStatusFlags.NotTimeNested:
                {
                    // Both suppressions apply whatever isIssuer is, since a nesting error involves
                    // the issuer's validity period.
                    if (id != null && (id.ValidationOptions & CertificateValidationOptions.SuppressCertificateExpired) != 0)
                    {
                        return StatusCodes.Good;
                    }

                    if (settings != null && settings.DisableCertificateIssuerTimeInvalid)
                    {
                        return StatusCodes.Good;
                    }

                    return new StatusCode(StatusCodes.BadCertificateIssuerTimeInvalid, "Certificate issuer validatity time does not overhas is expired or not yet valid. {0}: {1}", status.Status, status.StatusInformation);
                }

                case X509ChainStatusFlags.NotTimeValid:
                {
                    // SuppressCertificateExpired on the element's own certificate overrides
                    // settings for both the leaf and its issuers.
                    if (id != null && (id.ValidationOptions & CertificateValidationOptions.SuppressCertificateExpired) != 0)
                    {
                        return StatusCodes.Good;
                    }

                    if (settings != null)
                    {
                        if (isIssuer && settings.DisableCertificateIssuerTimeInvalid)
                        {
                            return StatusCodes.Good;
                        }

                        if (!isIssuer && settings.DisableCertificateTimeInvalid)
                        {
                            return StatusCodes.Good;
                        }
                    }
                    return new StatusCode((isIssuer) ? StatusCodes.BadCertificateIssuerTimeInvalid : StatusCodes.BadCertificateTimeInvalid, "Certificate has is expired or not yet valid. {0}: {1}", status.Status, status.StatusInformation);
                }

                default:
                {
                    // Any unlisted flag becomes BadCertificateInvalid, which Validate never offers
                    // to handlers. Example: a NotSignatureValid status always fails validation.
                    return new StatusCode(StatusCodes.BadCertificateInvalid, "Certificate validation failed. {0}: {1}", status.Status, status.StatusInformation);
                }
            }
        }

        /// <summary>
        /// Cache entry holding the validated certificate and the combined errors that were accepted
        /// for it; InternalValidate reads these errors to decide which expiry errors are new.
        /// </summary>
        private class CertificateWrapper
        {
            public ICertificate Certificate { get; set; }
            public StatusCode ValidationError { get; set; }
        }
    }
}
