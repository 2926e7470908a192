/*
 * Validates a server TLS certificate against expected name, root thumbprint, IP address and key
 * usage, and reports whether it is acceptable together with a short user-facing message and a
 * detailed technical log. Three public overloads funnel into one implementation; the shorter ones
 * pass a null root thumbprint, which turns the thumbprint check off. A null certificate, a
 * name-mismatch policy error or a wrong root thumbprint ends the check at once. Every later check
 * only clears the result and keeps going, so one call collects all problems. The first significant
 * message becomes the user-facing log, and everything accumulates in a StringBuilder that is
 * returned as the technical log.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Galdabex.Uranus.Framework.TlsCallback.Properties;

namespace Galdabex.Uranus.Framework.TlsCallback
{
    /// <summary>
    /// Has no fields, so one instance can serve many callbacks; each call keeps its state in locals
    /// and out parameters.
    /// </summary>
    public class CertificateValidationCallback
    {
        /// <summary>
        /// Check pour validation de certificat GALDABEX
        /// </summary>
        /// <param name="certificate">le certificat à valider</param>
        /// <param name="chain">sa chaine de validation</param>
        /// <param name="sslPolicyErrors">ses erreurs de validations</param>
        /// <param name="commonName">le nom censé être dans le CommonName</param>
        /// <param name="ipAddress">l'adresse ip de l'appelé</param>
        /// <param name="usageFlags">les flags d'usages censés être dans l'extension d'usages</param>
        /// <param name="hardFail"></param>
        /// <param name="errorLog">l'objet out dans lequel on va temporer des détails utiles du checking dans le cadre d'une éventuelle historisation d'exception</param>
        /// <returns></returns>
        public bool ServerCertificateValidation(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors,
      string commonName, string ipAddress, X509KeyUsageFlags usageFlags,bool hardFail, out string errorLog)
        {
            // Receives the technical detail from the full overload and then drops it, so callers
            // of this overload only see the first significant message.
            string technicalErrorLog;
            // Passing null as rootThumbprint disables the root thumbprint comparison for this
            // overload.
            return ServerCertificateValidation(certificate, chain, sslPolicyErrors, commonName, null, ipAddress, usageFlags,
                hardFail, out errorLog, out technicalErrorLog);
        }

        /// <summary>
        /// Check pour validation de certificat GALDABEX
        /// </summary>
        /// <param name="certificate">le certificat à valider</param>
        /// <param name="chain">sa chaine de validation</param>
        /// <param name="sslPolicyErrors">ses erreurs de validations</param>
        /// <param name="commonName">le nom censé être dans le CommonName</param>
        /// <param name="ipAddress">l'adresse ip de l'appelé</param>
        /// <param name="usageFlags">les flags d'usages censés être dans l'extension d'usages</param>
        /// <param name="hardFail"></param>
        /// <param name="errorLog">le premier message d'erreur significatif</param>
        /// <param name="technicalErrorLog">le détail technique complet du checking</param>
        /// <returns></returns>
        public bool ServerCertificateValidation(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors,
      string commonName, string ipAddress, X509KeyUsageFlags usageFlags, bool hardFail, out string errorLog, out string technicalErrorLog)
        {
            // Same as the overload above but exposes the technical log; the root thumbprint check
            // is still disabled by the null argument.
            return ServerCertificateValidation(certificate, chain, sslPolicyErrors, commonName, null, ipAddress, usageFlags,
                hardFail, out errorLog, out technicalErrorLog);
        }

        /// <summary>
        /// Check pour validation de certificat GALDABEX
        /// </summary>
        /// <param name="certificate">le certificat à valider</param>
        /// <param name="chain">sa chaine de validation</param>
        /// <param name="sslPolicyErrors">ses erreurs de validations</param>
        /// <param name="commonName">le nom censé être dans le CommonName</param>
        /// <param name="rootThumbprint">l'empreinte attendue du certificat racine de la chaine</param>
        /// <param name="ipAddress">l'adresse ip de l'appelé</param>
        /// <param name="usageFlags">les flags d'usages censés être dans l'extension d'usages</param>
        /// <param name="hardFail"></param>
        /// <param name="errorLog">le premier message d'erreur significatif</param>
        /// <param name="technicalErrorLog">le détail technique complet du checking</param>
        /// <returns></returns>
        public bool ServerCertificateValidation(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors,
      string commonName, string rootThumbprint, string ipAddress, X509KeyUsageFlags usageFlags, bool hardFail, out string errorLog, out string technicalErrorLog)
        {
            // Starts as accepted and is only ever set to false; after the early returns, no check
            // sets it back to true.
            var result = true;
            errorLog = string.Empty;
            technicalErrorLog = string.Empty;
            string customLog;
            var technicalLog = new StringBuilder();
            // Early returns leave both out logs equal to the single message; the StringBuilder
            // detail is only produced when the method runs to the end.
            if (certificate == null)
            {
                // An empty string takes the subject slot because there is no certificate to read
                // it from; the error code is the enum's numeric value, 0.
                customLog = string.Format(Resources.TlsCallback_Other, ipAddress, string.Empty, Convert.ToInt32(InternalError.NullServerCertificate));
                errorLog = customLog;
                technicalErrorLog = customLog;
                return false;
            }

            // The chain is read without a null check, so callers must always supply one; the count
            // is used for the log header and to locate the root.
            var countChainElements=chain.ChainElements.Count;
            customLog = string.Format("Server chain check : WaitedCN={0} / HardFail={1} / ChainSize={2}", commonName, hardFail, countChainElements);
            technicalLog.AppendLine(customLog);

            // HasFlag tests one bit, so a name mismatch fails even when other policy errors are
            // also set; other policy error bits are not examined here.
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                customLog = string.Format(Resources.TlsCallback_RemoteCertificateNameMismatch, ipAddress, certificate.Subject);
                errorLog = customLog;
                technicalErrorLog = customLog;
                return false;
            }

            // check de l'empreinte du certificat racine de la chaine
            if (rootThumbprint != null && countChainElements > 0)
            {
                // X509Chain orders its elements from the leaf to the root, so the last element is
                // the root; the count check above keeps this index from going to -1 on an empty
                // chain.
                var rootCertificate = chain.ChainElements[countChainElements - 1].Certificate;
                var receivedThumbprint = rootCertificate.Thumbprint;
                // Plain string equality is ordinal and case-sensitive, and Thumbprint returns
                // uppercase hex without spaces, so the expected value must be written in that
                // form.
                if (receivedThumbprint != rootThumbprint)
                {
                    var thumbprintLog = string.Format(" Empreinte RootCA attendue ({0}) / reçue ({1})", rootThumbprint, receivedThumbprint);
                    // Reported as an untrusted root: for example ChainStatusFlag 6 and
                    // UntrustedRoot 32 give "6-32". The expected and received thumbprints go only
                    // to the technical log.
                    var customerLog = string.Format("{0}-{1}", Convert.ToInt32(InternalError.ChainStatusFlag), Convert.ToInt32(X509ChainStatusFlags.UntrustedRoot));
                    customLog = string.Format(Resources.TlsCallback_NonCompliantAuthority, ipAddress, certificate.Subject, customerLog);
                    errorLog = customLog;
                    technicalErrorLog = customLog + thumbprintLog;
                    return false;
                }
            }

            //4265 : pour éviter les plantages ailleurs dans le code
            var x509Certificate2 = certificate as X509Certificate2;
            // Serial number and validity dates exist only on X509Certificate2, so a plain
            // X509Certificate gets a shorter log line, and the IP and usage checks below are
            // skipped.
            if (x509Certificate2 != null)
                customLog = string.Format("Certificate : SerialNumber={0} / Subject={1} / Issuer={2} / NotBefore={3} / NotAfter={4}", x509Certificate2.SerialNumber, certificate.Subject, certificate.Issuer, x509Certificate2.NotBefore, x509Certificate2.NotAfter);
            else customLog = string.Format("Certificate : certificate2 is NULL / Subject={0} / Issuer={1}", certificate.Subject, certificate.Issuer);
            technicalLog.AppendLine(customLog);
            //fin 4265

            // 201910254773 : check du commonname sur le certificate passé
            if (!string.IsNullOrEmpty(commonName))
            {
                // A plain X509Certificate is wrapped in an X509Certificate2 just for this lookup.
                // SimpleName returns the subject CN when present and otherwise falls back to
                // another name. The CN must start with the expected prefix ("product."), ignoring case.
                var certificateCommonName = (x509Certificate2 ?? new X509Certificate2(certificate)).GetNameInfo(X509NameType.SimpleName, false);
                // A prefix test, so an expected name of "abc" also accepts a CN of "abcdef"; an
                // empty or null expected name skips the check entirely.
                if (!certificateCommonName.StartsWith(commonName, StringComparison.OrdinalIgnoreCase))
                {
                    var customerLog = string.Format("{0}-{1}", Convert.ToInt32(InternalError.BadCommonName), commonName);
                    customLog = string.Format(Resources.TlsCallback_NonCompliantCertificate, ipAddress, certificate.Subject,
                        customerLog);
                    // This guard keeps the first failure as the user-facing message; each later
                    // failure only adds to the technical log.
                    if (string.IsNullOrEmpty(errorLog)) errorLog = customLog;
                    technicalLog.AppendLine(customLog);
                    result = false;
                }
            }

            // 201910254773 : check que le certificat n'est pas autosigné (OpenVPN)
            if (certificate.Subject == certificate.Issuer)//enfin si c'est le cas ;)
            {
                var customerLog = string.Format("{0}-{1}", Convert.ToInt32(InternalError.SelfSignedCertificate), certificate.Issuer);
                customLog = string.Format(Resources.TlsCallback_NonCompliantCertificate, ipAddress, certificate.Subject,
                    customerLog);
                if (string.IsNullOrEmpty(errorLog)) errorLog = customLog;
                technicalLog.AppendLine(customLog);
                result = false;
            }

            // Skipped when no address is given; without an X509Certificate2 the extensions cannot
            // be read, so the check is only noted in the log.
            if (!string.IsNullOrEmpty(ipAddress))
            {
                if (x509Certificate2 != null)
                {
                    if (!FindIpAddress(x509Certificate2, ipAddress))
                    {
                        // The code is the bare enum value 4, not a "code-detail" pair as in the
                        // other messages.
                        customLog = string.Format(Resources.TlsCallback_NonCompliantCertificate, ipAddress,
                            certificate.Subject, Convert.ToInt32(InternalError.NoIpMatching));
                        if (string.IsNullOrEmpty(errorLog)) errorLog = customLog;
                        technicalLog.AppendLine(customLog);
                        result = false;
                    }
                }
                else technicalLog.AppendLine("Certificate : certificate2 is NULL / No IPAddress control");
            }

            // Runs even when usageFlags is None; KeyUsageHasUsage then decides from the
            // certificate version and extensions.
            if (x509Certificate2 != null)
            {
                if (!KeyUsageHasUsage(x509Certificate2, usageFlags))
                {
                    // Detail pairs the error code with the numeric usage mask, e.g. BadUsages 5
                    // and DigitalSignature 128 give "5-128".
                    var customerLog = string.Format("{0}-{1}", Convert.ToInt32(InternalError.BadUsages),
                        Convert.ToInt32(usageFlags));
                    customLog = string.Format(Resources.TlsCallback_NonCompliantCertificate, ipAddress,
                        certificate.Subject, customerLog);
                    if (string.IsNullOrEmpty(errorLog)) errorLog = customLog;
                    technicalLog.AppendLine(customLog);
                    result = false;
                }
            }
            else technicalLog.AppendLine("Certificate : certificate2 is NULL / No usageFlags control");

            //201910254773 : check de la chaine : la racine doit être celle indiquée => si problème de chaine on sait ou chercher
            technicalLog.AppendLine("CHAINE : ");
            // Only the listed structural flags fail here, and they are not put in the user-facing
            // message. Every other flag is logged and left for the per-element loop below to
            // decide on, using each element's own statuses.
            foreach (var status in chain.ChainStatus)
            {
                var customerLog = string.Format("{0}-{1}", Convert.ToInt32(InternalError.ChainStatusFlag), Convert.ToInt32(status.Status));
                technicalLog.AppendLine(customerLog);
                switch (status.Status)
                {
                    case X509ChainStatusFlags.UntrustedRoot:
                    case X509ChainStatusFlags.Cyclic:
                    case X509ChainStatusFlags.InvalidExtension:
                    case X509ChainStatusFlags.InvalidPolicyConstraints:
                    case X509ChainStatusFlags.InvalidBasicConstraints:
                    case X509ChainStatusFlags.InvalidNameConstraints:
                    case X509ChainStatusFlags.PartialChain:
                        result = false;
                        break;
                }
            }

            technicalLog.AppendLine("ELEMENTS DE LA CHAINE : ");
            // Walks from the leaf to the root, logging every element so a broken chain shows where
            // it breaks.
            var chainElementEnumerator = chain.ChainElements.GetEnumerator();
            while (chainElementEnumerator.MoveNext())
            {
                var chainElement = chainElementEnumerator.Current;
                customLog = string.Format("Chain : SerialNumber={0} / Subject={1} / Issuer={2} / NotBefore={3} / NotAfter={4}", chainElement.Certificate.SerialNumber, chainElement.Certificate.Subject, chainElement.Certificate.Issuer, chainElement.Certificate.NotBefore, chainElement.Certificate.NotAfter);
                technicalLog.AppendLine(customLog);
                foreach (var elementStatus in chainElement.ChainElementStatus)
                {
                    var customerLog = string.Format("{0}-{1}", Convert.ToInt32(InternalError.ChainStatusFlag), Convert.ToInt32(elementStatus.Status));
                    // Reset for each status so that NoError, which sets nothing, is not logged
                    // with the previous status's text.
                    customLog = "";
                    // Marks statuses that may supply the user-facing message; soft-fail entries
                    // are logged but never become that message.
                    var addToNiceLog = false;
                    switch (elementStatus.Status)
                    {
                        // An unknown or incomplete root is reported as a non-compliant authority,
                        // e.g. "6-32" for UntrustedRoot on any element.
                        case X509ChainStatusFlags.UntrustedRoot:
                        case X509ChainStatusFlags.PartialChain:
                            customLog = string.Format(Resources.TlsCallback_NonCompliantAuthority, ipAddress,
                                certificate.Subject, customerLog);
                            addToNiceLog = true;
                            result = false;
                            break;

                        case X509ChainStatusFlags.Revoked:
                            customLog = string.Format(Resources.TlsCallback_Revoked, ipAddress, certificate.Subject,
                                customerLog);
                            addToNiceLog = true;
                            result = false;
                            break;

                        // Revocation that cannot be checked only fails when hardFail is set;
                        // otherwise it is logged with a soft-fail prefix and the result is
                        // unchanged.
                        case X509ChainStatusFlags.RevocationStatusUnknown:
                        case X509ChainStatusFlags.OfflineRevocation:
                            if (hardFail)
                            {
                                customLog = string.Format(Resources.TlsCallback_Other, ipAddress, certificate.Subject,
                                    customerLog);
                                result = false;
                                addToNiceLog = true;
                            }
                            else
                            {
                                customLog = "(SoftFail => info) : " + string.Format(Resources.TlsCallback_Other, ipAddress, certificate.Subject,
                                    customerLog);
                            }

                            break;

                        // An expired or not-yet-valid element always fails, whatever hardFail
                        // says.
                        case X509ChainStatusFlags.NotTimeValid:
                            customLog = string.Format(Resources.TlsCallback_CertificateNotTimeValid, ipAddress,
                                certificate.Subject, customerLog);
                            addToNiceLog = true;
                            result = false;
                            break;

                        // An out-of-date certificate trust list follows the same hardFail rule as
                        // unknown revocation.
                        case X509ChainStatusFlags.CtlNotTimeValid:
                            if (hardFail)
                            {
                                customLog = string.Format(Resources.TlsCallback_CtlNotTimeValid, ipAddress,
                                    certificate.Subject, customerLog);
                                result = false;
                                addToNiceLog = true;
                            }
                            else
                            {
                                customLog = "(SoftFail => info) : " + string.Format(Resources.TlsCallback_CtlNotTimeValid, ipAddress,
                                    certificate.Subject, customerLog);
                            }
                            break;
                        case X509ChainStatusFlags.NoError: break;
                        // Any flag not listed above fails, so new or unusual chain flags are
                        // refused rather than ignored.
                        default:
                            customLog = string.Format(Resources.TlsCallback_Other, ipAddress, certificate.Subject,
                                customerLog);
                            addToNiceLog = true;
                            result = false;
                            break;
                    }

                    // An empty message means NoError, which adds nothing to either log.
                    if (!string.IsNullOrEmpty(customLog))
                    {
                        if (addToNiceLog && string.IsNullOrEmpty(errorLog)) errorLog = customLog;
                        technicalLog.AppendLine(customLog);
                    }
                }
            }

            // Replaces the empty string set at the start only on this path; early returns have
            // already set it to their single message.
            technicalErrorLog = technicalLog.ToString();
            return result;
        }


        /// <summary>
        /// Erreurs gérées par FR4484
        /// </summary>
        private enum InternalError
        {
            /// <summary>
            /// The numeric values appear in the logged codes, e.g. "2-" before the expected name,
            /// so renumbering changes what readers of the logs see.
            /// </summary>
            NullServerCertificate = 0,
            EmptyCommonName = 1,
            BadCommonName = 2,
            SelfSignedCertificate = 3,
            NoIpMatching =4,
            BadUsages = 5,
            ChainStatusFlag = 6
        }

        /// <summary>
        /// Fonction de recherche de l'adresse ip parmi les extensions du certificat
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        private bool FindIpAddress(X509Certificate2 cert, string ipAddress)
        {
            IPAddress expected;
            // If the address does not parse, expectedBytes stays null and only the DNS-name
            // comparison below can match. Parsed IPv4 gives 4 bytes and IPv6 gives 16.
            var expectedBytes = IPAddress.TryParse(ipAddress.Trim(), out expected) ? expected.GetAddressBytes() : null;
            var extensions = cert.Extensions.GetEnumerator();

            while (extensions.MoveNext())
            {
                var @ext = extensions.Current;
                // The OID of the Subject Alternative Name extension; every other extension is
                // skipped.
                if (@ext.Oid == null || @ext.Oid.Value != "2.5.29.17") continue;

                var data = @ext.RawData;
                var pos = 0;
                // The extension value must start with a DER SEQUENCE tag (0x30); anything shorter
                // or different is skipped rather than treated as an error.
                if (data == null || data.Length < 2 || data[pos++] != 0x30) continue;
                int seqLength;
                if (!TryReadDerLength(data, ref pos, out seqLength)) continue;
                // Bounds the walk to the declared sequence, so trailing bytes after it are
                // ignored.
                var end = pos + seqLength;

                while (pos < end)
                {
                    var tag = data[pos++];
                    int len;
                    // A malformed entry ends the scan of this extension but not of the others; the
                    // end check keeps an entry from reaching past the sequence.
                    if (!TryReadDerLength(data, ref pos, out len) || pos + len > end) break;

                    if (tag == 0x87 && expectedBytes != null && len == expectedBytes.Length
                        && data.Skip(pos).Take(len).SequenceEqual(expectedBytes))
                        return true;

                    // Context tag [2] is dNSName; a name entry equal to the given text, ignoring
                    // case, also counts as a match.
                    if (tag == 0x82 && string.Equals(Encoding.ASCII.GetString(data, pos, len), ipAddress.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;

                    // Moves past this entry's content to the next tag; entries of any other tag
                    // are stepped over the same way.
                    pos += len;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a DER length at pos and advances pos past it. Returns false if the bytes run out
        /// or the length exceeds the remaining data.
        /// </summary>
        private static bool TryReadDerLength(byte[] data, ref int pos, out int length)
        {
            length = 0;
            if (pos >= data.Length) return false;
            int first = data[pos++];
            // Short form: one byte below 0x80 is the length itself, e.g. 0x1E gives 30.
            if (first < 0x80)
            {
                length = first;
            }
            else
            {
                // Long form: the low seven bits count the length bytes that follow, e.g. 82 01 2C
                // gives count 2 and length 0x012C = 300.
                var count = first & 0x7F;
                // Limiting the count to 3 bytes keeps the shift within an int; zero, the
                // indefinite form, is refused.
                if (count == 0 || count > 3 || pos + count > data.Length) return false;
                for (var i = 0; i < count; i++)
                    length = (length << 8) | data[pos++];
            }
            // Checked against what is left after the length bytes, so callers can read length
            // bytes from pos without going past the array.
            return length <= data.Length - pos;
        }

        /// <summary>
        /// Fonction de vérification des usages
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        private bool KeyUsageHasUsage(X509Certificate2 cert, X509KeyUsageFlags flag)
        {
            //If the cert is v1 or v2 then there's no usage
            if (cert.Version < 3)
                return true;

            // Only the first key usage extension is used if there are several.
            var keyUsages = cert.Extensions.OfType<X509KeyUsageExtension>().ToList();
            // With no key usage extension, any requested usage is accepted except exactly CrlSign
            // or exactly KeyCertSign.
            if (!keyUsages.Any())
                return ((flag != X509KeyUsageFlags.CrlSign) && (flag != X509KeyUsageFlags.KeyCertSign));

            //Otherwise, go get 'em
            var useful = keyUsages[0];

            var usage = (int)useful.KeyUsages;
            var test = (int)flag;

            // Passes if any requested bit is present, not all of them: asking for
            // DigitalSignature|KeyEncipherment (0xA0) passes with DigitalSignature (0x80) alone,
            // while asking for None (0) always fails here.
            var has = (usage & test) > 0;

            return has;
        }
    }
}
