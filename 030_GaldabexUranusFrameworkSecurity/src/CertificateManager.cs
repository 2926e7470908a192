using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Galdabex.Uranus.Framework.Environment;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Logger;

namespace Galdabex.Uranus.Framework.Security
{
    /// <summary>
    /// Manage certificate, certificate authority and outil cli openssl
    /// </summary>
    public static class CertificateManager
    {
        #region Constantes

        /// <summary>
        /// Temporary PEM name, shared by every import using the same temp folder.
        /// </summary>
        private const string TEMP_PEM_CERTIFCATE_NAME = "PemCertificate.crt";
        private const string PACKAGE_EXTENSION = "pfx";

        private const string KEY_USAGE = "keyUsage";
        private const string KEY_USAGE_DEFAULT = "keyUsage = digitalSignature";
        private const string EXTENDED_KEY_USAGE = "extendedKeyUsage";
        private const string EXTENDED_KEY_USAGE_DEFAULT = "extendedKeyUsage = clientAuth";
        private const string X509_V3_EXTENSION_CRL_DISTRIBUTION_POINT = "crlDistributionPoints";
        /// <summary>
        /// Written as a commented-out line so that openssl leaves out the extension while the line
        /// stays findable by name.
        /// </summary>
        private const string X509_V3_EXTENSION_CRL_DISTRIBUTION_POINT_DEFAULT = "# crlDistributionPoints";
        public const string EXTENDEDKEYUSAGE_SERVER_AUTH = "1.3.6.1.5.5.7.3.1";
        public const string EXTENDEDKEYUSAGE_CLIENT_AUTH = "1.3.6.1.5.5.7.3.2";

        /// <summary>
        /// Password used for every key file and package this class creates and opens. Changing it
        /// makes existing files unreadable through these methods.
        /// </summary>
        private const string PKCS8 = "<PKCS8_PASSWORD>";
        /// <summary>
        /// Used with a dot and the serial number to form the CN pattern of product certificates.
        /// </summary>
        private const string PRODUCT_COMMON_NAME_ROOT = "product";
        #endregion

        #region Members

        /// <summary>
        /// Fields use for import certificate from pem file
        /// </summary>
        private enum ContentType
        {
            Name,
            CertificateAuthorityName,
            TimeValid,
            TimeExpired,
            TimeNotYetValid,
            Thumbprint
        }

        /// <summary>
        /// Fields use for common certificate approach
        /// </summary>
        public enum FieldType
        {
            SubjectName,
            Thumbprint,
            SerialNumber
        }

        /// <summary>
        /// Fields use for common certificate approach
        /// </summary>
        public enum RdnType
        {
            CommonName,
            SerialNumber,
            State,
            Locality,
            Organization,
            OrganizationalUnit
        }

        /// <summary>
        /// Private feature for handling revoked certificate list (CRL)
        /// </summary>
        public enum StoreType
        {
            Revoked,
            Personnal,
            RootCertificateAuthority,
            IntermediateCertificateAuthority
        }

        #endregion // Members

        #region Application certificate handling

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product's certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationEccCsrCng()")]
        public static bool ExportApplicationEccCsr(string commonName, string csrFullFileName, string privateKeyFullFileName)
        {
            return ExportApplicationEccCsr(commonName, csrFullFileName, privateKeyFullFileName, null, null, null, null);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product's certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="usage">Key usage</param>
        /// <param name="extendedUsage">Key extended usage</param>
        /// <param name="altNames">List of alternate names</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationEccCsrCng()")]
        public static bool ExportApplicationEccCsr(string commonName, string csrFullFileName, string privateKeyFullFileName, string usage, string extendedUsage, List<string> altNames)
        {
            return ExportApplicationEccCsr(commonName, csrFullFileName, privateKeyFullFileName, usage, extendedUsage, altNames, null, null, null, null);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="rdnS">State or Province</param>
        /// <param name="rdnL">Locality (i.e."city")</param>
        /// <param name="rdnO">Organization (i.e."company")</param>
        /// <param name="rdnOu">Organizational Unit (i.e."department")</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationEccCsrCng()")]
        public static bool ExportApplicationEccCsr(string commonName, string csrFullFileName, string privateKeyFullFileName, string rdnS, string rdnL, string rdnO, string rdnOu)
        {
            // The curve parameters are generated first because the CSR step depends on them. If
            // generation fails, no CSR is attempted and the method returns false.
            bool isExportCsr = OpenSslWrapper.CreateEllipticCurve("secp384r1");
            if (isExportCsr)
            {
                isExportCsr = OpenSslWrapper.CreateEccCsr(commonName, csrFullFileName, privateKeyFullFileName, PKCS8, rdnS, rdnL, rdnO, rdnOu);
            }

            // Runs whether or not the CSR step succeeded, so the generated curve file never
            // outlives this call.
            OpenSslWrapper.CleanEllipticCurve();

            return (isExportCsr);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="usage">Key usage</param>
        /// <param name="extendedUsage">Key extended usage</param>
        /// <param name="altNames">List of alternate names</param>
        /// <param name="rdnS">State or Province</param>
        /// <param name="rdnL">Locality (i.e."city")</param>
        /// <param name="rdnO">Organization (i.e."company")</param>
        /// <param name="rdnOu">Organizational Unit (i.e."department")</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationEccCsrCng()")]
        public static bool ExportApplicationEccCsr(string commonName, string csrFullFileName, string privateKeyFullFileName, string usage, string extendedUsage, List<string> altNames, string rdnS, string rdnL, string rdnO, string rdnOu)
        {
            InitializeConfigurationFile();
            // All three steps are joined with a non-short-circuit '&', so the alt-name section,
            // the key usage edit and the CSR export all run even when an earlier one fails. The
            // result is true only if every step returned true. The configuration file is reset
            // first so edits from a previous call do not pile up.
            return (AddAltNameSection(altNames) & ModifyKeyUsageSection(usage, extendedUsage) & ExportApplicationEccCsr(commonName, csrFullFileName, privateKeyFullFileName, rdnS, rdnL, rdnO, rdnOu));
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request, with ECC private key from MsCng storage
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="usage">Key usage</param>
        /// <param name="extendedUsage">Key extended usage</param>
        /// <param name="altNames">List of alternate names</param>
        /// <param name="rdnS">State or Province</param>
        /// <param name="rdnL">Locality (i.e."city")</param>
        /// <param name="rdnO">Organization (i.e."company")</param>
        /// <param name="rdnOu">Organizational Unit (i.e."department")</param>
        /// <param name="keyIdentifier">Use by MsCng to rethrieve the private key in the key storage</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        public static bool ExportApplicationEccCsrCng(string commonName, string csrFullFileName, string usage, string extendedUsage, List<string> altNames, string rdnS, string rdnL, string rdnO, string rdnOu, string keyIdentifier)
        {
            return OpenSslWrapper.CreateEccCsrCng(commonName, csrFullFileName, rdnS, rdnL, rdnO, rdnOu, usage, extendedUsage, altNames, keyIdentifier);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request, with RSA private key from MsCng storage
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="rsaKeyLength">RSA key length</param>
        /// <param name="usage">Key usage</param>
        /// <param name="extendedUsage">Key extended usage</param>
        /// <param name="altNames">List of alternate names</param>
        /// <param name="rdnS">State or Province</param>
        /// <param name="rdnL">Locality (i.e."city")</param>
        /// <param name="rdnO">Organization (i.e."company")</param>
        /// <param name="rdnOu">Organizational Unit (i.e."department")</param>
        /// <param name="keyIdentifier">Use by MsCng to rethrieve the private key in the key storage</param>
        /// <returns>True if success, false if error</returns>
        public static bool ExportApplicationRsaCsrCng(string commonName, string csrFullFileName, int rsaKeyLength, string usage, string extendedUsage, List<string> altNames, string rdnS, string rdnL, string rdnO, string rdnOu, string keyIdentifier)
        {
            return OpenSslWrapper.CreateRsaCsrCng(commonName, csrFullFileName, rsaKeyLength, rdnS, rdnL, rdnO, rdnOu, usage, extendedUsage, altNames, keyIdentifier);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="rsaKeyLength">RSA key length</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationRsaCsrCng()")]
        public static bool ExportApplicationRsaCsr(string commonName, string csrFullFileName, int rsaKeyLength, string privateKeyFullFileName)
        {
            return ExportApplicationRsaCsr(commonName, csrFullFileName, rsaKeyLength, privateKeyFullFileName, null, null, null, null);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="rsaKeyLength">RSA key length</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="usage">Key usage</param>
        /// <param name="extendedUsage">Key extended usage</param>
        /// <param name="altNames">List of alternate names</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationRsaCsrCng()")]
        public static bool ExportApplicationRsaCsr(string commonName, string csrFullFileName, int rsaKeyLength, string privateKeyFullFileName, string usage, string extendedUsage, List<string> altNames)
        {
            return ExportApplicationRsaCsr(commonName, csrFullFileName, rsaKeyLength, privateKeyFullFileName, usage, extendedUsage, altNames, null, null, null, null);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="rsaKeyLength">RSA key length</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="rdnS">State or Province</param>
        /// <param name="rdnL">Locality (i.e."city")</param>
        /// <param name="rdnO">Organization (i.e."company")</param>
        /// <param name="rdnOu">Organizational Unit (i.e."department")</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationRsaCsrCng()")]
        public static bool ExportApplicationRsaCsr(string commonName, string csrFullFileName, int rsaKeyLength, string privateKeyFullFileName, string rdnS, string rdnL, string rdnO, string rdnOu)
        {
            // The key pair is written to privateKeyFullFileName, protected with the PKCS8
            // constant, before the CSR is built from it. If the key step fails, no CSR is
            // attempted.
            bool isExportCsr = OpenSslWrapper.CreateRsaKeyPair(rsaKeyLength, privateKeyFullFileName, PKCS8);
            if (isExportCsr)
            {
                isExportCsr = OpenSslWrapper.CreateRsaCsr(commonName, csrFullFileName, privateKeyFullFileName, PKCS8, rdnS, rdnL, rdnO, rdnOu);
            }

            return (isExportCsr);
        }

        /// <summary>
        /// Export a CSR file for including in a certificate request
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="csrFullFileName">Output CSR file</param>
        /// <param name="rsaKeyLength">RSA key length</param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="usage">Key usage</param>
        /// <param name="extendedUsage">Key extended usage</param>
        /// <param name="altNames">List of alternate names</param>
        /// <param name="rdnS">State or Province</param>
        /// <param name="rdnL">Locality (i.e."city")</param>
        /// <param name="rdnO">Organization (i.e."company")</param>
        /// <param name="rdnOu">Organizational Unit (i.e."department")</param>
        /// <returns>True if success, false if error</returns>
        /// <exclude/>
        [Obsolete("Utiliser ExportApplicationRsaCsrCng()")]
        public static bool ExportApplicationRsaCsr(string commonName, string csrFullFileName, int rsaKeyLength, string privateKeyFullFileName, string usage, string extendedUsage, List<string> altNames, string rdnS, string rdnL, string rdnO, string rdnOu)
        {
            InitializeConfigurationFile();
            // As in the ECC variant, '&' runs every step whatever the earlier results were. The
            // configuration is reset just before, so the alt names and key usage written here
            // apply only to this request.
            return (AddAltNameSection(altNames) & ModifyKeyUsageSection(usage, extendedUsage) & ExportApplicationRsaCsr(commonName, csrFullFileName, rsaKeyLength, privateKeyFullFileName, rdnS, rdnL, rdnO, rdnOu));
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <returns>Application certificate SubjectName</returns>
        [Obsolete("Utiliser ImportApplicationCertificateCng()")]
        public static string ImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey)
        {
            return LocalImportApplicationCertificate(commonName, bank, privateKeyFullFileName, certificateFullFileName, exportableKey, "", true, FieldType.SubjectName);
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="fieldType">Type of field for the output</param>
        /// <returns>Application certificate field value </returns>
        [Obsolete("Utiliser ImportApplicationCertificateCng()")]
        public static string ImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey, FieldType fieldType)
        {
            return LocalImportApplicationCertificate(commonName, bank, privateKeyFullFileName, certificateFullFileName, exportableKey, "", true, fieldType);
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <returns>Application certificate SubjectName</returns>
        [Obsolete("Utiliser ImportApplicationCertificateCng()")]
        public static string ImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey, string friendlyName)
        {
            return LocalImportApplicationCertificate(commonName, bank, privateKeyFullFileName, certificateFullFileName, exportableKey, friendlyName, true, FieldType.SubjectName);
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="fieldType">Type of field for the output</param>
        /// <returns>Application certificate field value </returns>
        /// <exclude/>
        [Obsolete("Utiliser ImportApplicationCertificateCng()")]
        public static string ImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey, string friendlyName, FieldType fieldType)
        {
            return LocalImportApplicationCertificate(commonName, bank, privateKeyFullFileName, certificateFullFileName, exportableKey, friendlyName, true, fieldType);
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <returns>Application certificate field value </returns>
        [Obsolete("Utiliser ImportApplicationCertificateCng()")]
        public static string ImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey)
        {
            return LocalImportApplicationCertificate(commonName, bank, privateKeyFullFileName, certificateFullFileName, exportableKey, friendlyName, deleteKey, FieldType.SubjectName);
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <param name="fieldType">Type of field for the output</param>
        /// <returns>Application certificate field value </returns>
        /// <exclude/>
        [Obsolete("Utiliser ImportApplicationCertificateCng()")]
        public static string ImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey, FieldType fieldType)
        {
            return LocalImportApplicationCertificate(commonName, bank, privateKeyFullFileName, certificateFullFileName, exportableKey, friendlyName, deleteKey, fieldType);
        }

        /// <summary>
        /// Import an application certificate into the store, import from MsCng
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <exclude/>
        public static string ImportApplicationCertificateCng(string commonName, CertificateBank bank, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey)
        {
            return ImportApplicationCertificateCng(commonName, bank, certificateFullFileName, exportableKey, friendlyName, deleteKey, commonName);
        }

        /// <summary>
        /// Import an application certificate into the store, import from MsCng
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <exclude/>
        public static string ImportApplicationCertificateCng(string commonName, CertificateBank bank, string certificateFullFileName, bool exportableKey, string friendlyName)
        {
            return ImportApplicationCertificateCng(commonName, bank, certificateFullFileName, exportableKey, friendlyName, true, commonName);
        }

        /// <summary>
        /// Import an application certificate into the store, import from MsCng
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="keyIdentifier">Use by MsCng to rethrieve the private key in the key storage</param>
        /// <exclude/>
        public static string ImportApplicationCertificateCng(string commonName, CertificateBank bank, string certificateFullFileName, bool exportableKey, string friendlyName, string keyIdentifier)
        {
            return ImportApplicationCertificateCng(commonName, bank, certificateFullFileName, exportableKey, friendlyName, true, keyIdentifier);
        }

        /// <summary>
        /// Import an application certificate into the store, import from MsCng
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <param name="keyIdentifier">Use by MsCng to rethrieve the private key in the key storage</param>
        /// <exclude/>
        public static string ImportApplicationCertificateCng(string commonName, CertificateBank bank, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey, string keyIdentifier)
        {
            return ImportApplicationCertificateCng(commonName, bank, certificateFullFileName, exportableKey, friendlyName, deleteKey, FieldType.SubjectName, keyIdentifier);
        }

        /// <summary>
        /// Import an application certificate into the store, import from MsCng
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <param name="fieldType">Type of field for the output (unique type of field for all imported certificate</param>
        /// <param name="keyIdentifier">Use by MsCng to rethrieve the private key in the key storage</param>
        /// <exclude/>
        public static string ImportApplicationCertificateCng(string commonName, CertificateBank bank, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey, FieldType fieldType, string keyIdentifier)
        {
            return LocalImportApplicationCertificateCng(commonName, bank, certificateFullFileName, exportableKey, friendlyName, deleteKey, fieldType, keyIdentifier);
        }

        /// <summary>
        /// Import an application certificate into the store
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="privateKeyFullFileName">Output private key file</param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <returns>Application certificate field value</returns>
        private static string LocalImportApplicationCertificate(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey, FieldType outputFieldType)
        {
            string importedCertificateOutputFieldValue = "";
            // commonNameValue is the CN part used for the substring checks below, not the full
            // commonName passed in.
            string commonNameValue = OpenSslWrapper.GetDistinguishedNameCnPart(commonName);

            string workApplicationProgramTempFolder = UranusEnvironment.GetApplicationProgramTempFolder();
            string product = UranusEnvironment.GetProduct();
            // The package name depends only on the product, so concurrent imports for the same
            // product would write the same file.
            string packageFullFileName = Path.Combine(workApplicationProgramTempFolder, string.Format("{0}.{1}", product, PACKAGE_EXTENSION));

            if (string.IsNullOrEmpty(friendlyName))
            {
                friendlyName = product;
            }

            X509Certificate2 x509Certificate2 = GetCertificate(certificateFullFileName);
            if (x509Certificate2 != null)
            {
                string normalizedDistinguishedName = GetNormalizedDistinguishedName(x509Certificate2.SubjectName.Name);
                // The subject must contain the CN part of commonName as a substring. An empty
                // normalized subject is rejected first, so Contains is never called on it.
                if (string.IsNullOrEmpty(normalizedDistinguishedName) || !normalizedDistinguishedName.Contains(commonNameValue))
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("DN ({0}) incorrect.", normalizedDistinguishedName), Severity.Warning);
                }
                else if (x509Certificate2.SubjectName.Name == x509Certificate2.IssuerName.Name)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat produit autosigné (DN={0})", x509Certificate2.SubjectName.Name), Severity.Warning);
                }
                else
                {
                    DateTime utcNow = DateTime.UtcNow;
                    DateTime notBefore = x509Certificate2.NotBefore.ToUniversalTime();
                    DateTime notAfter = x509Certificate2.NotAfter.ToUniversalTime();
                    // The certificate must be inside its validity window at import time. Both
                    // bounds compare in UTC, so local time zone offsets do not shift the check.
                    if (utcNow < notBefore || utcNow > notAfter)
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat expiré ({0} - {1}).", notBefore, notAfter), Severity.Warning);
                    }
                    else
                    {
                        string tempCertificatFullFileName = Path.Combine(workApplicationProgramTempFolder, TEMP_PEM_CERTIFCATE_NAME);
                        // A failed conversion is only logged. The key check below then runs
                        // against whatever the temp PEM file holds, which may be left from an
                        // earlier import.
                        if (!OpenSslWrapper.ConvertCertificateFileFormat(certificateFullFileName, tempCertificatFullFileName, OpenSslWrapper.FileFormat.Pem))
                        {
                            Log.Write(MethodBase.GetCurrentMethod().Name, "Problème de conversion au format PEM", Severity.Warning);
                        }

                        //Controle la cohérence certificat et clé privée pour s'assurer qu'ils ne sont pas mélangé 
                        if (!OpenSslWrapper.PrivateKeyControl(tempCertificatFullFileName, privateKeyFullFileName, PKCS8))
                        {
                            Log.Write(MethodBase.GetCurrentMethod().Name, "Non concordance avec la clé privée", Severity.Warning);
                        }
                        else
                        {
                            if (OpenSslWrapper.CreatePkcs12Package(tempCertificatFullFileName, privateKeyFullFileName, PKCS8, friendlyName, packageFullFileName))
                            {
                                // The package is opened with the same PKCS8 constant it was
                                // protected with in CreatePkcs12Package. Both must stay the same
                                // value.
                                importedCertificateOutputFieldValue = ImportPkcs12Package(bank, StoreType.Personnal, packageFullFileName, SecuredPassword(PKCS8), exportableKey, outputFieldType);

                                // The private key file and the package are removed only when
                                // deleteKey is set. Otherwise both stay on disk in the temp
                                // folder.
                                if (deleteKey)
                                {
                                    OpenSslWrapper.CleanPrivateKey(privateKeyFullFileName);
                                    OpenSslWrapper.CleanPkcs12Package(packageFullFileName);
                                }
                            }
                        }
                    }
                }
            }

            return (importedCertificateOutputFieldValue);
        }

        /// <summary>
        /// Import an application certificate into the store, specifying the ECC private key from MsCng key storage
        /// </summary>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <param name="bank">Certificate store bank </param>
        /// <param name="certificateFullFileName">Output certificate file</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="friendlyName">Friendly name for certificate in store (for debugging purpose)</param>
        /// <param name="deleteKey">Delete the key file after import</param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <param name="keyIdentifier">Use by MsCng to rethrieve the private key in the key storage</param>
        /// <returns>Application certificate field value</returns>
        private static string LocalImportApplicationCertificateCng(string commonName, CertificateBank bank, string certificateFullFileName, bool exportableKey, string friendlyName, bool deleteKey, FieldType outputFieldType, string keyIdentifier)
        {
            string importedCertificateOutputFieldValue = "";
            string commonNameValue = OpenSslWrapper.GetDistinguishedNameCnPart(commonName);

            string workApplicationProgramTempFolder = UranusEnvironment.GetApplicationProgramTempFolder();
            if (!string.IsNullOrEmpty(friendlyName))
            {
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                // Characters that are invalid in file names act as separators, which are removed
                // and the parts joined with '_'. Trailing dots are then trimmed. For example
                // "my:cert." becomes "my_cert". A name made only of invalid characters becomes an
                // empty string, and the folder is then the temp folder itself.
                string friendlyNameNormalized = string.Join("_", friendlyName.Split(invalidFileNameChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd(new char[] { '.' });

                // Each friendly name gets its own subfolder, so imports with different friendly
                // names do not share the temporary PEM and package files.
                workApplicationProgramTempFolder = Path.Combine(UranusEnvironment.GetApplicationProgramTempFolder(), friendlyNameNormalized);
                if (!Directory.Exists(workApplicationProgramTempFolder))
                {
                    Directory.CreateDirectory(workApplicationProgramTempFolder);
                }
            }
            string product = UranusEnvironment.GetProduct();
            string packageFullFileName = Path.Combine(workApplicationProgramTempFolder, string.Format("{0}.{1}", product, PACKAGE_EXTENSION));

            // The friendly name defaults to the product name only after the folder choice above,
            // so an empty friendly name uses the shared temp folder and not a product-named
            // subfolder.
            if (string.IsNullOrEmpty(friendlyName))
            {
                friendlyName = product;
            }

            X509Certificate2 x509Certificate2 = GetCertificate(certificateFullFileName);
            if (x509Certificate2 != null)
            {
                string normalizedDistinguishedName = GetNormalizedDistinguishedName(x509Certificate2.SubjectName.Name);
                if (string.IsNullOrEmpty(normalizedDistinguishedName) || !normalizedDistinguishedName.Contains(commonNameValue))
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("DN ({0}) incorrect.", normalizedDistinguishedName), Severity.Warning);
                }
                else if (x509Certificate2.SubjectName.Name == x509Certificate2.IssuerName.Name)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat produit autosigné (DN={0})", x509Certificate2.SubjectName.Name), Severity.Warning);
                }
                else
                {
                    DateTime utcNow = DateTime.UtcNow;
                    DateTime notBefore = x509Certificate2.NotBefore.ToUniversalTime();
                    DateTime notAfter = x509Certificate2.NotAfter.ToUniversalTime();
                    if (utcNow < notBefore || utcNow > notAfter)
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat expiré ({0} - {1}).", notBefore, notAfter), Severity.Warning);
                    }
                    else
                    {
                        string tempCertificatFullFileName = Path.Combine(workApplicationProgramTempFolder, TEMP_PEM_CERTIFCATE_NAME);
                        if (!OpenSslWrapper.ConvertCertificateFileFormat(certificateFullFileName, tempCertificatFullFileName, OpenSslWrapper.FileFormat.Pem))
                        {
                            Log.Write(MethodBase.GetCurrentMethod().Name, "Problème de conversion au format PEM", Severity.Warning);
                        }
                        else
                        {
                            // deleteKey is passed to the wrapper here, since with CNG the key sits
                            // in key storage and not in a file of this class.
                            if (OpenSslWrapper.CreatePkcs12PackageCng(tempCertificatFullFileName, keyIdentifier, PKCS8, friendlyName, packageFullFileName, deleteKey))
                            {
                                importedCertificateOutputFieldValue = ImportPkcs12Package(bank, StoreType.Personnal, packageFullFileName, SecuredPassword(PKCS8), exportableKey, outputFieldType);
                                // Unlike the file-key import, the package is always removed after
                                // the import attempt, whatever deleteKey is.
                                OpenSslWrapper.CleanPkcs12Package(packageFullFileName);
                            }
                        }
                    }
                }
            }

            return (importedCertificateOutputFieldValue);
        }

        /// <summary>
        /// Tells whether a certificate is in the store or not
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <returns>True if certificate is in the bank, False if not</returns>
        public static bool IsApplicationCertificateInStore(CertificateBank bank, string commonName)
        {
            // Relies on the CN substring lookup with host-name fallback, so a host-only match also
            // counts as present.
            if (GetApplicationCertificate(bank, commonName) != null)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Tells whether a certificate is in the store or not
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>True if certificate is in the bank, False if not</returns>
        public static bool IsApplicationCertificateInStore(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            if (GetApplicationCertificate(bank, fieldType, fieldValue) != null)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Get the number of days left to consume certificate's validity
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <returns>NbrDaysRemaining</returns>
        public static int GetApplicationCertificateValidityLeft(CertificateBank bank, string commonName)
        {
            int nbrDaysRemaining = 0;

            X509Certificate2 certificate = GetApplicationCertificate(bank, commonName);
            if (certificate != null)
            {
                string distinguishedName = GetNormalizedDistinguishedName(certificate.SubjectName.Name);
                // The certificate is found by CN, then looked up again by its normalized DN, so
                // the days count refers to the same certificate found.
                nbrDaysRemaining = GetCertificateValidityLeft(bank, StoreType.Personnal, FieldType.SubjectName, distinguishedName);
            }

            return (nbrDaysRemaining);
        }

        /// <summary>
        /// Get the number of days left to consume certificate's validity
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>NbrDaysRemaining</returns>
        public static int GetApplicationCertificateValidityLeft(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            int nbrDaysRemaining = 0;

            X509Certificate2 certificate = GetApplicationCertificate(bank, fieldType, fieldValue);
            if (certificate != null)
            {
                // Looks the certificate up a second time by the same field. The first lookup only
                // guards against a missing certificate.
                nbrDaysRemaining = GetCertificateValidityLeft(bank, StoreType.Personnal, fieldType, fieldValue);
            }

            return (nbrDaysRemaining);
        }

        /// <summary>
        /// Get an application certificate from the certificate store
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 GetApplicationCertificate(CertificateBank bank, string commonName)
        {
            string commonNameValue = OpenSslWrapper.GetDistinguishedNameCnPart(commonName);

            string hostNameValue = "";
            // HostName is "_" followed by the machine name. When commonName carries it, the suffix
            // length is cut from the end of the CN part to get a fallback key. For example on
            // machine PC1 ("_PC1", 4 characters), "dev_PC1" (7 characters) yields "dev".
            if (commonName.Contains(HostName))
            {
                int lenghtWithoutHostName = commonNameValue.Length - HostName.Length;
                hostNameValue = commonNameValue.Substring(0, lenghtWithoutHostName);
            }

            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = GetStore(storeLocation, StoreType.Personnal);

            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;

            X509Certificate2 certificateCommonNameIdentify = null;
            X509Certificate2 certificateHostNameIdentify = null;
            foreach (X509Certificate2 certificate in x509Certificate2Collection)
            {
                string normalizedDistinguishedName = GetNormalizedDistinguishedName(certificate.SubjectName.Name);

                // The first certificate whose subject contains the CN part wins and ends the
                // search. Substring matching means "CN=dev" also matches "CN=device".
                if (!string.IsNullOrEmpty(normalizedDistinguishedName) && normalizedDistinguishedName.Contains(commonNameValue))
                {
                    certificateCommonNameIdentify = certificate;
                    break;
                }

                // A host-name match is only a fallback. It keeps the last such certificate seen
                // and is used only when no CN match was found.
                if (!string.IsNullOrEmpty(normalizedDistinguishedName) && !string.IsNullOrEmpty(hostNameValue) && normalizedDistinguishedName.Contains(hostNameValue))
                {
                    certificateHostNameIdentify = certificate;
                }
            }

            x509Store.Close();

            if (certificateCommonNameIdentify == null)
            {
                certificateCommonNameIdentify = certificateHostNameIdentify;
            }

            return (certificateCommonNameIdentify);
        }

        /// <summary>
        /// Get a certificate from the certificate store
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 GetApplicationCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return (GetCertificate(bank, StoreType.Personnal, fieldType, fieldValue));
        }

        /// <summary>
        /// Remove an application certificate from the certificate store
        /// Delete a certificate from store
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>True if certificat not present anymore, False if remove failed</returns>
        public static bool RemoveApplicationCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return (RemoveCertificate(bank, StoreType.Personnal, fieldType, fieldValue));
        }

        /// <summary>
        /// Remove an application certificate from the certificate store
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="distinguishedName"></param>
        /// <returns>True if certificat not present anymore, False if remove failed</returns>
        /// <exclude/>
        public static bool RemoveApplicationCertificate(CertificateBank bank, string distinguishedName)
        {
            return (RemoveCertificate(bank, StoreType.Personnal, FieldType.SubjectName, distinguishedName));
        }

        /// <summary>
        /// Return the authority CN name identifying the application certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="applicationCommonName">Application identify</param>
        /// <returns>Identify of the CA authority that sign the application certificate</returns>
        public static string GetApplicationCertificateAuthorityName(CertificateBank bank, string applicationCommonName)
        {
            return (GetCertificateAuthorityName(bank, StoreType.Personnal, applicationCommonName, false));
        }

        /// <summary>
        /// Return the authority CN name identifying the application certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>Identify of the CA authority that sign the application certificate</returns>
        public static string GetApplicationCertificateAuthorityName(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return (GetCertificateAuthorityFieldValue(bank, StoreType.Personnal, fieldType, fieldValue, FieldType.SubjectName, false));
        }

        /// <summary>
        /// Return the requested fieldValue identifying the authority that sign the application certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <param name="outputFieldType">Type of field requested</param>
        /// <returns>fieldValue of the CA authority that sign the application certificate</returns>
        public static string GetApplicationCertificateAuthorityFieldValue(CertificateBank bank, FieldType fieldType, string fieldValue, FieldType outputFieldType)
        {
            return (GetCertificateAuthorityFieldValue(bank, StoreType.Personnal, fieldType, fieldValue, outputFieldType, false));
        }

        /// <summary>
        /// Give the root authority subject name of the application certificate
        /// </summary>
        /// <param name="bank">CertificateBank.LocalMachine or CertificateBank.CurrentUser</param>
        /// <param name="fieldType">Type of field</param>
        /// <param name="fieldValue">Value of field</param>
        /// <returns>Authority subject name</returns>
        public static string GetApplicationCertificateRootAuthorityName(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return (GetCertificateAuthorityFieldValue(bank, StoreType.Personnal, fieldType, fieldValue, FieldType.SubjectName, true));
        }

        /// <summary>
        /// Get RDN from the certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="commonName">Common name of product</param>
        /// <param name="rdnType">What RDN do you want?</param>
        /// <returns></returns>
        public static string GetRdn(CertificateBank bank, string commonName, RdnType rdnType)
        {
            X509Certificate2 certificate = GetApplicationCertificate(bank, commonName);
            string rdn = string.Empty;
            if (certificate != null)
            {
                rdn = LocalGetRdn(certificate.SubjectName.Name, rdnType);
            }
            return rdn;
        }

        /// <summary>
        /// Get RDN from the certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of field for search</param>
        /// <param name="fieldValue">Value of field for search</param>
        /// <param name="rdnType">What RDN do you want?</param>
        /// <returns></returns>
        public static string GetRdn(CertificateBank bank, FieldType fieldType, string fieldValue, RdnType rdnType)
        {
            X509Certificate2 certificate = GetApplicationCertificate(bank, fieldType, fieldValue);
            string rdn = string.Empty;
            if (certificate != null)
            {
                rdn = LocalGetRdn(certificate.SubjectName.Name, rdnType);
            }
            return rdn;
        }

        /// <summary>
        /// Get RDN from the certificate
        /// </summary>
        /// <param name="distinguishedName">Subject name</param>
        /// <param name="rdnType">What RDN do you want?</param>
        /// <returns></returns>
        private static string LocalGetRdn(string distinguishedName, RdnType rdnType)
        {
            string rdn = string.Empty;
            if (distinguishedName != null)
            {
                // On coupe au niveau des ','
                List<string> rdnList = distinguishedName.Split(new[] { ',' }).Select(s => s.Trim(' ')).ToList();
                switch (rdnType)
                {
                    case RdnType.CommonName:
                        // FirstOrDefault may return null. The Remove is guarded, but the method
                        // then returns null rather than an empty string.
                        rdn = rdnList.FirstOrDefault(s => s.StartsWith("CN="));
                        if (!string.IsNullOrEmpty(rdn))
                        {
                            rdn = rdn.Remove(0, "CN=".Length);
                        }
                        break;
                    case RdnType.SerialNumber:
                        rdn = rdnList.FirstOrDefault(s => s.StartsWith("SERIALNUMBER="));
                        if (!string.IsNullOrEmpty(rdn))
                        {
                            rdn = rdn.Remove(0, "SERIALNUMBER=".Length);
                        }
                        break;
                    case RdnType.State:
                        // Both S= and ST= prefixes are tried. When both are present, the ST= value
                        // read second replaces the S= one.
                        if (rdnList.Any(s => s.StartsWith("S=")))
                        {
                            rdn = rdnList.FirstOrDefault(s => s.StartsWith("S="));
                            if (!string.IsNullOrEmpty(rdn))
                            {
                                rdn = rdn.Remove(0, "S=".Length);
                            }
                        }
                        
                        if (rdnList.Any(s => s.StartsWith("ST=")))
                        {
                            rdn = rdnList.FirstOrDefault(s => s.StartsWith("ST="));
                            if (!string.IsNullOrEmpty(rdn))
                            {
                                rdn = rdn.Remove(0, "ST=".Length);
                            }
                        }
                        break;
                    case RdnType.Locality:
                        rdn = rdnList.FirstOrDefault(s => s.StartsWith("L="));
                        if (!string.IsNullOrEmpty(rdn))
                        {
                            rdn = rdn.Remove(0, "L=".Length);
                        }
                        break;
                    case RdnType.Organization:
                        rdn = rdnList.FirstOrDefault(s => s.StartsWith("O="));
                        if (!string.IsNullOrEmpty(rdn))
                        {
                            rdn = rdn.Remove(0, "O=".Length);
                        }
                        break;
                    case RdnType.OrganizationalUnit:
                        rdn = rdnList.FirstOrDefault(s => s.StartsWith("OU="));
                        if (!string.IsNullOrEmpty(rdn))
                        {
                            rdn = rdn.Remove(0, "OU=".Length);
                        }
                        break;
                }
            }
            return rdn;
        }

        /// <summary>
        /// Show the application certificate matching the distinguishedName
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="distinguishName"></param>
        public static void ShowApplicationCertificate(CertificateBank bank, string distinguishName)
        {
            Show(bank, CertificateManager.StoreType.Personnal, CertificateManager.FieldType.SubjectName, distinguishName);
        }

        /// <summary>
        /// Show the application certificate matching the fieldType
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        public static void ShowApplicationCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            Show(bank, CertificateManager.StoreType.Personnal, fieldType, fieldValue);
        }

        /// <summary>
        /// Get common name for application certificate, used typically for creation of a CSR
        /// </summary>
        ///<param name="bank">Certificate store bank</param>
        /// <param name="inputFieldType">Type of field for matching the certificate</param>
        /// <param name="inputFieldValue">Value of field for matching the certificate</param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <returns>Subject name of the application certificate</returns>
        public static string GetApplicationCertificateFieldValue(CertificateBank bank, FieldType inputFieldType, string inputFieldValue, FieldType outputFieldType)
        {
            string fieldValue = "";

            X509Certificate2 x509Certificate2 = GetApplicationCertificate(bank, inputFieldType, inputFieldValue);
            if (x509Certificate2 != null)
            {
                // The subject is returned normalized, and the thumbprint as provided by the
                // framework. Any other field type gives an empty string.
                if (outputFieldType == FieldType.SubjectName)
                {
                    fieldValue = GetNormalizedDistinguishedName(x509Certificate2.SubjectName.Name);
                }
                else if (outputFieldType == FieldType.Thumbprint)
                {
                    fieldValue = x509Certificate2.Thumbprint;
                }
            }

            return (fieldValue);
        }

        #endregion Application certificate handling

        #region Common certificate authority handling

        /// <summary>
        /// Import an authority revoked certificate list
        /// </summary>
        /// <param name="bank">Local machine certifcates storage or current user</param>
        /// <param name="certificateRevocationListFullFileName">Input file of the revoked list certificate</param>
        /// <returns>True if import done, False if error</returns>
        /// <exclude/>
        public static bool ImportAuthorityRevokedCertificateList(CertificateBank bank, string certificateRevocationListFullFileName)
        {
            // An empty root DN means the CRL is checked as self-signed by a root authority.
            return ImportAuthorityRevokedCertificateList(bank, certificateRevocationListFullFileName, "");
        }

        /// <summary>
        /// Import an authority revoked certificate list
        /// </summary>
        /// <param name="bank">Local machine certifcates storage or current user</param>
        /// <param name="certificateRevocationListFullFileName">Input file of the revoked list certificate</param>
        /// <param name="rootCaDistinguishedName">The root authority Distinguished Name of the CRL used to validate CRL, no needed for root CA self-signed CRL</param>
        /// <returns>True if import done, False if error</returns>
        /// <exclude/>
        public static bool ImportAuthorityRevokedCertificateList(CertificateBank bank, string certificateRevocationListFullFileName, string rootCaDistinguishedName)
        {
            // The CRL is checked with openssl before it reaches the store. An empty root DN is for
            // a CRL self-signed by a root authority, as the parameter documentation says.
            bool isImported = OpenSslWrapper.ControlAuthorityRevocationList(rootCaDistinguishedName, certificateRevocationListFullFileName);

            if (isImported)
            {
                // Only runs when the check passed, so a CRL that fails the check is never added.
                isImported = CertMgrWrapper.ImportCertificateRevocationList(bank, certificateRevocationListFullFileName);
            }

            return (isImported);
        }

        /// <summary>
        /// Control the new crl with the actual crl, to be sure that only the next CRL is imported
        /// </summary>
        /// <param name="caDistinguishedName">Distinguished name of the root authority</param>
        /// <param name="authorityRevocationListFullFileName">New authority revocation list</param>
        /// <returns></returns>
        /// <exclude/>
        public static bool ControlAuthorityRevocationList(string caDistinguishedName, string authorityRevocationListFullFileName)
        {
            return OpenSslWrapper.ControlAuthorityRevocationList(caDistinguishedName, authorityRevocationListFullFileName);
        }

        /// <summary>
        /// Test if a certificate given, is in the revoked list
        /// Warning!
        /// This function has to be follow by a mono-thread call
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="certificate">X509Certificate2 to test</param>
        /// <returns>True if certificate is revoked, False if not</returns>
        internal static bool IsCertificateRevoked(CertificateBank bank, X509Certificate2 certificate)
        {
            bool isRevoked = false;

            StoreLocation storeLocation = GetStoreLocation(bank);
            // Revocation is looked up by the exact certificate in the Disallowed store and not by
            // serial number in a CRL.
            StoreType storeType = StoreType.Revoked;

            X509Store revokedStore = GetStore(storeLocation, storeType);
            revokedStore.Open(OpenFlags.OpenExistingOnly);
            if (revokedStore.Certificates.Contains(certificate))
            {
                isRevoked = true;
            }

            return (isRevoked);
        }

        /// <exclude/>
        public static bool RevokeCertificate(string certificateFullFileName, string caCertificateFullFileName, string caPrivateKeyFullFileName)
        {
            return RevokeCertificate(certificateFullFileName, caCertificateFullFileName, caPrivateKeyFullFileName, PKCS8);
        }

        /// <exclude/>
        public static bool RevokeCertificate(string certificateFullFileName, string caCertificateFullFileName, string caPrivateKeyFullFileName, string password)
        {
            return OpenSslWrapper.RevokeCertificate(certificateFullFileName, caCertificateFullFileName, caPrivateKeyFullFileName, password);
        }

        /// <exclude/>
        public static bool ExportCrl(string crlFullFileName, string caCertificateFullFileName, string caPrivateKeyFullFileName)
        {
            return ExportCrl(crlFullFileName, caCertificateFullFileName, caPrivateKeyFullFileName, PKCS8);
        }

        /// <exclude/>
        public static bool ExportCrl(string crlFullFileName, string caCertificateFullFileName, string caPrivateKeyFullFileName, string password)
        {
            return OpenSslWrapper.ExportCrl(crlFullFileName, caCertificateFullFileName, caPrivateKeyFullFileName, password);
        }

        /// <exclude/>
        public static bool ConvertCrlFileFormatToPem(string fromCrlFullFileName, string toCrlFullFileName)
        {
            return OpenSslWrapper.ConvertCrlFileFormat(fromCrlFullFileName,toCrlFullFileName, OpenSslWrapper.FileFormat.Pem);
        }

        /// <exclude/>
        public static bool ConvertCrlFileFormatToDer(string fromCrlFullFileName, string toCrlFullFileName)
        {
            return OpenSslWrapper.ConvertCrlFileFormat(fromCrlFullFileName, toCrlFullFileName, OpenSslWrapper.FileFormat.Der);
        }

        /// <summary>
        /// Show the certificate matching the distinguishName
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="distinguishedName"></param>
        [Obsolete("Utiliser ShowRevokedCertificate(CertificateBank bank, FieldType, string)")]
        public static void ShowRevokedCertificate(CertificateBank bank, string distinguishedName)
        {
            Show(bank, CertificateManager.StoreType.Revoked, CertificateManager.FieldType.SubjectName, distinguishedName);
        }

        /// <summary>
        /// Show the certificate matching the fieldType
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        public static void ShowRevokedCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            Show(bank, CertificateManager.StoreType.Revoked, fieldType, fieldValue);
        }

        #endregion Common certificate authority handling

        #region Configuration helper methods

        /// <summary>
        /// Host name, typically to build certificate chains lookups
        /// </summary>
        /// <exclude/>
        internal static string HostName
        {
            get
            {
                // For example, on a machine named PC1 this gives "_PC1". The lookups above treat
                // it as a suffix of a common name.
                return string.Format("_{0}", System.Environment.MachineName);
            }
        }

        /// <summary>
        /// Initializes the security environment
        /// </summary>
        /// <param name="overwrite">Files exists already ?</param>
        /// <returns>true if success, false if error</returns>
        public static bool Initialize(bool overwrite)
        {
            // overwrite is passed through to the wrapper, which decides whether existing files are
            // replaced.
            return OpenSslWrapper.InitializeFiles(overwrite);
        }

        /// <summary>
        /// Initializes the defaut configuration file for the openssl cli tool
        /// </summary>
        /// <exclude/>
        public static void InitializeConfigurationFile()
        {
            try
            {
                // Overwrites the working configuration with the template. Every later section edit
                // assumes it starts from this copy. A failed copy is only logged, and later edits
                // then work on whatever file is there.
                File.Copy(OpenSslWrapper.OpenSslConfigurationTemplateFullFileName, OpenSslWrapper.OpenSslConfigurationFullFileName, true);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Initializes the defaut configuration file for the openssl cli tool (no AKI version)
        /// </summary>
        /// <exclude/>
        public static void InitializeConfigurationFileNoAki()
        {
            try
            {
                // Same as InitializeConfigurationFile but copies the no-AKI template into the same
                // working file, so whichever of the two was called last decides what later edits
                // start from.
                File.Copy(OpenSslWrapper.OpenSslConfigurationNoAkiTemplateFullFileName, OpenSslWrapper.OpenSslConfigurationFullFileName, true);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Add an Alternate Name Section to the configuration file for the openssl cli tool
        /// </summary>
        /// <param name="addressList"></param>
        /// <exclude/>
        public static bool AddAltNameSection(List<string> addressList)
        {
            bool isSectionAdded = true;

            // An empty list writes nothing and counts as success. Otherwise a subjectAltName
            // reference and an [ alt_names ] section are appended to the end of the configuration
            // file.
            if (addressList.Count > 0)
            {
                try
                {
                    // Opened in append mode, so repeated calls without a reset each add another
                    // alt_names section to the same file.
                    using (StreamWriter sw = new StreamWriter(OpenSslWrapper.OpenSslConfigurationFullFileName, true))
                    {
                        sw.WriteLine("\nsubjectAltName = @alt_names");
                        sw.WriteLine("\n[ alt_names ]");

                        int ipIndex = 1;
                        int dnsIndex = 1;
                        foreach (string address in addressList)
                        {
                            if (Galdabex.Uranus.Framework.Infrastructure.Ip.IsIp(address) == true)
                            {
                                sw.WriteLine("IP.{0} = {1}", ipIndex++, address);
                            }
                            else
                            {
                                sw.WriteLine("DNS.{0} = {1}", dnsIndex++, address);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, ex);
                    isSectionAdded = false;
                }
            }

            return (isSectionAdded);
        }

        /// <summary>
        /// Modify key usage and extended key in the configuration file for openssl cli tool
        /// </summary>
        /// <param name="keyUsage">Key usage</param>
        /// <param name="extendedKeyUsage">Key extended usage</param>
        /// <exclude/>
        public static bool ModifyKeyUsageSection(string keyUsage, string extendedKeyUsage)
        {
            bool isKeyUsageModify = true;

            // With no keyUsage given, the line becomes "keyUsage = digitalSignature". With no
            // extendedKeyUsage, it becomes "extendedKeyUsage = clientAuth". Passing null or empty
            // therefore resets to these defaults rather than leaving the template untouched.
            string usage = KEY_USAGE_DEFAULT;
            string extendedUsage = EXTENDED_KEY_USAGE_DEFAULT;

            if (!string.IsNullOrEmpty(keyUsage))
            {
                // A given value is written verbatim after "keyUsage = ". For example
                // "digitalSignature, keyEncipherment" becomes "keyUsage = digitalSignature,
                // keyEncipherment".
                usage = string.Format("{0} = {1}", KEY_USAGE, keyUsage);
            }

            if (!string.IsNullOrEmpty(extendedKeyUsage))
            {
                extendedUsage = string.Format("{0} = {1}", EXTENDED_KEY_USAGE, extendedKeyUsage);
            }

            try
            {
                string[] lines = File.ReadAllLines(OpenSslWrapper.OpenSslConfigurationFullFileName);

                for (int i = 0; i < lines.Length; i++)
                {
                    // Contains is case-sensitive, so a line holding "extendedKeyUsage" (capital K)
                    // does not match "keyUsage". Each line is tested against both names, and a
                    // matching line is replaced as a whole, including any comment or prefix on it.
                    if (lines[i].Contains(KEY_USAGE))
                    {
                        lines[i] = usage;
                    }
                    if (lines[i].Contains(EXTENDED_KEY_USAGE))
                    {
                        lines[i] = extendedUsage;
                    }
                }

                File.WriteAllLines(OpenSslWrapper.OpenSslConfigurationFullFileName, lines);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
                isKeyUsageModify = false;
            }

            return (isKeyUsageModify);
        }

        /// <summary>
        /// Set CRL distribution point in the configuration file for openssl cli tool
        /// </summary>
        /// <param name="crlDistributionPoint"></param>
        /// <exclude/>
        internal static bool SetCrlDistributionPoint(string crlDistributionPoint)
        {
            bool isUpdateDone = true;

            // With no distribution point, the line is written as "# crlDistributionPoints", which
            // the openssl configuration parser treats as a comment, so the extension is left out.
            // The commented line still contains the name, so a later call can turn it back on.
            string fieldValue = X509_V3_EXTENSION_CRL_DISTRIBUTION_POINT_DEFAULT;

            if (!string.IsNullOrEmpty(crlDistributionPoint))
            {
                fieldValue = string.Format("{0} = {1}", X509_V3_EXTENSION_CRL_DISTRIBUTION_POINT, crlDistributionPoint);
            }

            try
            {
                string[] lines = File.ReadAllLines(OpenSslWrapper.OpenSslConfigurationFullFileName);

                for (int i = 0; i < lines.Length; i++)
                {
                    // Every line containing the extension name is replaced, including a commented
                    // one, so calls can switch the extension on and off repeatedly on the same
                    // file.
                    if (lines[i].Contains(X509_V3_EXTENSION_CRL_DISTRIBUTION_POINT))
                    {
                        lines[i] = fieldValue;
                    }
                }

                File.WriteAllLines(OpenSslWrapper.OpenSslConfigurationFullFileName, lines);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
                isUpdateDone = false;
            }

            return (isUpdateDone);
        }
        #endregion

        #region Self-Signed certificate handling

        /// <summary>
        /// Creates a self-signed RSA X509 v3 certificate
        /// </summary>
        /// <param name="rsaKeyLength">Length of rsa keys</param>
        /// <param name="validityDays">In how many days it expire</param>
        /// <param name="commonName">Common name, in general it's the FQDN of the server</param>
        /// <param name="privateKeyFullFileName">Output file for the private key</param>
        /// <param name="certificateFullFileName">Output file for the certificate</param>
        /// <returns>True id success, false if error</returns>
        public static bool CreateRsaSelfSignedCertificate(int rsaKeyLength, int validityDays, string commonName, string privateKeyFullFileName, string certificateFullFileName)
        {
            // The key file is written before the certificate, which signs with it. If the key step
            // fails, no certificate is attempted.
            bool isCreated = OpenSslWrapper.CreateRsaKeyPair(rsaKeyLength, privateKeyFullFileName, PKCS8);
            if (isCreated)
            {
                isCreated = OpenSslWrapper.CreateRsaSelfSignedCertificate(rsaKeyLength, validityDays, commonName, certificateFullFileName, privateKeyFullFileName, PKCS8);
            }
            return (isCreated);
        }

        /// <summary>
        /// Creates a self-signed ECC X509 v3 certificate
        /// </summary>
        /// <param name="validityDays">In how many days it expire</param>
        /// <param name="commonName">Common name, in general it's the FQDN of the server</param>
        /// <param name="privateKeyFullFileName">Output file for the private key</param>
        /// <param name="certificateFullFileName">Output file for the certificate</param>
        /// <returns>True id success, false if error</returns>
        public static bool CreateEccSelfSignedCertificate(int validityDays, string commonName, string privateKeyFullFileName, string certificateFullFileName)
        {
            // Unlike the ECC CSR path, the generated curve parameters are not cleaned up here.
            bool isCreated = OpenSslWrapper.CreateEllipticCurve("secp384r1");
            if (isCreated)
            {
                isCreated = OpenSslWrapper.CreateEccSelfSignedCertificate(validityDays, commonName, certificateFullFileName, privateKeyFullFileName, PKCS8);
            }
            return (isCreated);
        }

        #endregion

        #region Package tools management

        /// <summary>
        /// Get normalized distinguish name of a package (authority or application) certificate
        /// </summary>
        /// <param name="fullFileName">Complete package file name</param>
        /// <returns>The normalized distinguish name</returns>
        public static string GetPackageDistinguishName(string fullFileName)
        {
            string normalizedDistinguishName = "";

            // Packages are opened with the same PKCS8 constant used when they were created by this
            // class.
            SecureString password = SecuredPassword(PKCS8);
            X509Certificate2 x509Certificate2 = GetCertificate(fullFileName, password);
            if (x509Certificate2 != null)
            {
                normalizedDistinguishName = GetNormalizedDistinguishedName(x509Certificate2.SubjectName.Name);
            }

            return (normalizedDistinguishName);
        }

        /// <summary>
        /// Get normalized distinguish name of an authority certificate
        /// </summary>
        /// <param name="fullFileName">Complete package file name</param>
        /// <returns>The normalized distinguish name</returns>
        public static string GetPackageAuthorityDistinguishName(string fullFileName)
        {
            string normalizedDistinguishName = "";

            SecureString password = SecuredPassword(PKCS8);
            X509Certificate2 x509Certificate2 = GetCertificate(fullFileName, password);
            if (x509Certificate2 != null)
            {
                normalizedDistinguishName = GetNormalizedDistinguishedName(x509Certificate2.IssuerName.Name);
            }

            return (normalizedDistinguishName);
        }

        /// <exclude/>
        public static string GetPackageCommonName(string fullFileName)
        {
            // The DN is split on commas with no trimming, and the first component containing "CN="
            // has its first three characters dropped. An empty or unreadable package gives an
            // empty string.
            string[] distinguishName = GetPackageDistinguishName(fullFileName).Split(",".ToCharArray());

            foreach (string component in distinguishName)
            {
                if (component.Contains("CN="))
                {
                    return (component.Substring(3));
                }
            }

            return ("");
        }

        /// <exclude/>
        public static bool ChangePackagePassword(string packageFullFileName, string currentPassword)
        {
            // The new password is always the PKCS8 constant, so the package can later be opened by
            // the loaders in this class.
            return OpenSslWrapper.ChangePassword(packageFullFileName, currentPassword, SecuredPassword(PKCS8));
        }

        /// <summary>
        /// Removes the private key of a PEM file
        /// </summary>
        /// <param name="privateKeyFullFileName"></param>
        /// <returns></returns>
        /// <exclude/>
        public static bool CleanPrivateKey(string privateKeyFullFileName)
        {
            return OpenSslWrapper.CleanPrivateKey(privateKeyFullFileName);
        }

        /// <summary>
        /// Get the thumbprint of an application certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType">Store type</param>
        /// <param name="commonName">Identify of the product certificate</param>
        /// <returns>SHA1 thumbprint</returns>
        public static byte[] GetCertificateHash(CertificateBank bank, StoreType storeType, string commonName)
        {
            // An empty array, not null, means not found.
            byte[] certificateHash = new byte[0];

            // With isDistinguishedName false, the CN part is matched as a substring of normalized
            // subjects, with the host-name fallback.
            X509Certificate2 certificate = GetCertificate(bank, storeType, OpenSslWrapper.GetDistinguishedNameCnPart(commonName), false);
            if (certificate != null)
            {
                certificateHash = certificate.GetCertHash();
            }

            return (certificateHash);
        }

        /// <summary>
        /// Get the thumprint of a certificate
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType">Store type</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>SHA1 thumbprint</returns>
        public static byte[] GetCertificateHash(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue)
        {
            byte[] certificateHash = new byte[0];

            X509Certificate2 certificate = GetCertificate(bank, storeType, fieldType, fieldValue);
            if (certificate != null)
            {
                certificateHash = certificate.GetCertHash();
            }

            return (certificateHash);
        }

        /// <summary>
        /// Get the requested certificate from the store
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType">Store type</param>
        /// <param name="cnOrDn">Common name or distinguid name (if isDistinguishedName is true) used for search</param>
        /// <param name="isDistinguishedName">True if cnOrDn is a DN</param>
        /// <returns>The certificate or null if failed</returns>
        private static X509Certificate2 GetCertificate(CertificateBank bank, StoreType storeType, string cnOrDn, bool isDistinguishedName)
        {
            string hostNameValue = "";
            // Same suffix cut as in GetApplicationCertificate, but applied to cnOrDn as given, not
            // to its CN part. For example "dev_PC1" on PC1 yields "dev".
            if (cnOrDn.Contains(HostName))
            {
                int lenghtWithoutHostName = cnOrDn.Length - HostName.Length;
                hostNameValue = cnOrDn.Substring(0, lenghtWithoutHostName);
            }

            X509Certificate2 certificateCommonNameIdentify = null;
            X509Certificate2 certificateHostNameIdentify = null;

            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = GetStore(storeLocation, storeType);

            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;
            foreach (X509Certificate2 certificate in x509Certificate2Collection)
            {
                if (isDistinguishedName)
                {
                    // With a DN, both sides are normalized and must be equal as whole strings.
                    // With a CN, a substring match is enough.
                    if (GetNormalizedDistinguishedName(certificate.SubjectName.Name) == GetNormalizedDistinguishedName(cnOrDn))
                    {
                        certificateCommonNameIdentify = certificate;
                        break;
                    }
                }
                else
                {
                    // A CN search stops at the first subject containing cnOrDn. A host-name match
                    // is remembered only as a fallback and the search goes on.
                    if (GetNormalizedDistinguishedName(certificate.SubjectName.Name).Contains(cnOrDn))
                    {
                        certificateCommonNameIdentify = certificate;
                        break;
                    }

                    if (!string.IsNullOrEmpty(hostNameValue) && GetNormalizedDistinguishedName(certificate.SubjectName.Name).Contains(hostNameValue))
                    {
                        certificateHostNameIdentify = certificate;
                    }
                }
            }

            x509Store.Close();

            if (certificateCommonNameIdentify == null)
            {
                certificateCommonNameIdentify = certificateHostNameIdentify;
            }

            return (certificateCommonNameIdentify);
        }

        /// <summary>
        /// Get requested certificate from the store
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType">Store type</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns></returns>
        private static X509Certificate2 GetCertificate(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue)
        {
            X509Certificate2 certificateIdentify = null;

            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = GetStore(storeLocation, storeType);

            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;

            string certificateValue = "";
            foreach (X509Certificate2 certificate in x509Certificate2Collection)
            {
                if (fieldType == FieldType.SubjectName)
                {
                    certificateValue = GetNormalizedDistinguishedName(certificate.SubjectName.Name);
                    // The search value is normalized inside the loop, so it is only normalized
                    // when the store holds at least one certificate. Normalizing an already
                    // normalized DN must give the same result.
                    fieldValue = GetNormalizedDistinguishedName(fieldValue);
                }
                else if (fieldType == FieldType.Thumbprint)
                {
                    certificateValue = certificate.Thumbprint;
                }

                // The comparison ignores case, so thumbprints in upper or lower hex both match. An
                // empty store or no match returns null.
                if (fieldValue.ToUpper() == certificateValue.ToUpper())
                {
                    certificateIdentify = certificate;
                    break;
                }
            }

            x509Store.Close();

            return (certificateIdentify);
        }

        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType"></param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns></returns>
        private static bool RemoveCertificate(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue)
        {
            X509Certificate2 certificate = GetCertificate(bank, storeType, fieldType, fieldValue);
            string context = string.Format("({0}/{1} - {2} = {3})", bank, storeType, fieldType, fieldValue);

            bool isCertificateRemove = false;
            // A certificate that is not found counts as removed, which makes removal idempotent: a
            // second call also returns true.
            if (certificate == null)
            {
                string message = string.Format("Certificat introuvable {0}", context);
                Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Information);
                isCertificateRemove = true;
            }
            else
            {
                StoreLocation storeLocation = GetStoreLocation(bank);
                X509Store x509Store = GetStore(storeLocation, storeType);

                // ReadWrite is needed for Remove. A missing permission surfaces as
                // SecurityException, which is logged and makes the method return false.
                x509Store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                try
                {
                    x509Store.Remove(certificate);
                    isCertificateRemove = true;
                }
                catch (SecurityException)
                {
                    string message = string.Format("Pas de permission d'accès {0}", context);
                    Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Warning);
                }
                finally
                {
                    // The store is closed in finally so that a failed removal does not leave it
                    // open.
                    x509Store.Close();
                }
            }

            return isCertificateRemove;
        }

        /// <summary>
        /// Get the fieldValue of the authority certificate against the distinguished name of a certificate, if not found an empty string is returned
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="cnOrDn"></param>
        /// <param name="isDistinguishName"></param>
        /// <returns>The authority's subject name</returns>
        private static string GetCertificateAuthorityName(CertificateBank bank, StoreType storeType, string cnOrDn, bool isDistinguishName)
        {
            string distinguishedName = "";

            string commonNameValue;
            string certificateHostName = "";
            string hostCertificateAuthoroty = "";
            
            // A DN input is matched as a normalized substring and the host-name fallback is not
            // used. Only a CN input gets the host-name fallback.
            if (isDistinguishName)
            {
                commonNameValue = GetNormalizedDistinguishedName(cnOrDn);
            }
            else
            {
                commonNameValue = OpenSslWrapper.GetDistinguishedNameCnPart(cnOrDn);
                
                if (cnOrDn.Contains(HostName))
                {
                    int lenghtWithoutHostName = cnOrDn.Length - HostName.Length;
                    certificateHostName = cnOrDn.Substring(0, lenghtWithoutHostName);
                }
            }

            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = GetStore(storeLocation, storeType);

            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;
            foreach (X509Certificate2 certificate in x509Certificate2Collection)
            {
                string normalizedDistinguishedName = GetNormalizedDistinguishedName(certificate.SubjectName.Name);
                // Returns the issuer of the first subject containing the value. The host-name
                // match is a fallback that keeps the last one seen.
                if (!string.IsNullOrEmpty(normalizedDistinguishedName) && normalizedDistinguishedName.Contains(commonNameValue))
                {
                    distinguishedName = GetNormalizedDistinguishedName(certificate.IssuerName.Name);
                    break;
                }

                if (!string.IsNullOrEmpty(certificateHostName) && !string.IsNullOrEmpty(normalizedDistinguishedName) && normalizedDistinguishedName.Contains(certificateHostName))
                {
                    hostCertificateAuthoroty = GetNormalizedDistinguishedName(certificate.IssuerName.Name);
                }
            }

            x509Store.Close();

            if (string.IsNullOrEmpty(distinguishedName))
            {
                distinguishedName = hostCertificateAuthoroty;
            }

            return (distinguishedName);
        }

        /// <summary>
        /// Get the fieldValue of the authority certificate against another certificate, if not found an empty string is returned
        /// </summary>
        /// <param name="storeType">Store type</param>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <param name="rootCa">True for root ca, false for intermediate</param>
        /// <returns>The authority certificate field value</returns>
        internal static string GetCertificateAuthorityFieldValue(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue, FieldType outputFieldType, bool rootCa)
        {
            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = GetStore(storeLocation, storeType);

            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;

            string outputField = "";
            string certificateValue = "";

            foreach (X509Certificate2 certificate in x509Certificate2Collection)
            {
                if (fieldType == FieldType.SubjectName)
                {
                    certificateValue = GetNormalizedDistinguishedName(certificate.SubjectName.Name);
                }
                else if (fieldType == FieldType.Thumbprint)
                {
                    certificateValue = certificate.Thumbprint;
                }

                // The thumbprint or normalized subject of each certificate is compared to
                // fieldValue ignoring case. Unlike GetCertificate, fieldValue itself is not
                // normalized here, so a subject search expects an already normalized DN.
                if (certificateValue.ToUpper() == fieldValue.ToUpper())
                {
                    if (rootCa)  // Recherche du root ca
                    {
                        bool chainBuilded = true;
                        X509Chain chain = new X509Chain();
                        // The return value of Build is not used. Only a PartialChain or
                        // UntrustedRoot status stops the root lookup, and other statuses such as
                        // time validity still let it go on.
                        chain.Build(certificate);
                        foreach (X509ChainStatus chainChainStatu in chain.ChainStatus)
                        {
                            if ((chainChainStatu.Status & X509ChainStatusFlags.PartialChain) == X509ChainStatusFlags.PartialChain
                                || (chainChainStatu.Status & X509ChainStatusFlags.UntrustedRoot) == X509ChainStatusFlags.UntrustedRoot)
                            {
                                chainBuilded = false;
                                string log = string.Format("Construction chaine impossible (chainChainStatu.Status = {0})", chainChainStatu.Status.ToString());
                                Log.Write(MethodBase.GetCurrentMethod().Name, log, Severity.Warning);
                                break;
                            }
                        }
                        if (!chainBuilded)
                        {
                            // This break leaves the store loop, so a chain that cannot be built
                            // returns an empty string and no later certificate is tried.
                            break;
                        }
                        if (outputFieldType == FieldType.SubjectName)
                        {
                            // The last chain element is the top of the built chain, that is the
                            // root. Its raw subject name is returned, not a normalized one.
                            outputField = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.SubjectName.Name;
                            break;
                        }
                        if (outputFieldType == FieldType.Thumbprint)
                        {
                            outputField = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint;
                            break;
                        }
                        break;
                    }

                    // Without rootCa the direct issuer's raw subject name is returned. Only the
                    // thumbprint output needs the issuer certificate itself.
                    string issuerName = certificate.IssuerName.Name;
                    if (outputFieldType == FieldType.SubjectName)
                    {
                        outputField = issuerName;
                        break;
                    }
                    
                    if (outputFieldType == FieldType.Thumbprint)
                    {
                        // The issuer is looked up first among intermediates, then among roots. If
                        // neither store holds it, the output stays empty.
                        X509Certificate2 intermediateAuthorityCertificate = GetAuthorityCertificate(bank, StoreType.IntermediateCertificateAuthority, FieldType.SubjectName, issuerName);
                        if (intermediateAuthorityCertificate == null)
                        {
                            intermediateAuthorityCertificate = GetAuthorityCertificate(bank, StoreType.RootCertificateAuthority, FieldType.SubjectName, issuerName);
                        }

                        if (intermediateAuthorityCertificate != null)
                        {
                            outputField = intermediateAuthorityCertificate.Thumbprint;
                            break;
                        }
                    }
                    // Every match ends the loop, so only the first certificate matching the input
                    // is ever used.
                    break;
                }

            }

            x509Store.Close();

            return (outputField);
        }

        /// <summary>
        /// Get the number of days remaining to consume certificate's validity
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType">Store type</param>
        /// <param name="distinguishedName">Distinguished name of the certificate</param>
        /// <returns>The period of validated the certificate</returns>
        private static int GetCertificateValidityLeft(CertificateBank bank, StoreType storeType, string distinguishedName)
        {
            X509Certificate2 certificate = GetCertificate(bank, storeType, distinguishedName, true);
            return (CertificateValidityLeft(certificate));
        }

        /// <summary>
        /// Get the number of days remaining to consume certificate's validity
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <param name="storeType">Store type</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns></returns>
        private static int GetCertificateValidityLeft(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue)
        {
            X509Certificate2 certificate = GetCertificate(bank, storeType, fieldType, fieldValue);
            return (CertificateValidityLeft(certificate));
        }

        /// <summary>
        /// Get the number of days remaining to consume certificate's validity
        /// </summary>
        /// <param name="certificate">Certificate</param>
        /// <returns></returns>
        private static int CertificateValidityLeft(X509Certificate2 certificate)
        {
            int nbrDaysRemaining = 0;

            if (certificate != null)
            {
                DateTime utcNow = DateTime.UtcNow;
                DateTime notBefore = certificate.NotBefore.ToUniversalTime();
                DateTime notAfter = certificate.NotAfter.ToUniversalTime();

                // Both bounds are strict, so a certificate exactly at NotBefore or NotAfter
                // reports 0 days.
                if ((utcNow > notBefore) && (utcNow < notAfter))
                {
                    TimeSpan ts = notAfter.Subtract(utcNow);
                    // TimeSpan.Days truncates, so one is added to count the day in progress. With
                    // 36 hours left, Days is 1 and the result is 2. With 5 minutes left, Days is 0
                    // and the result is 1. Zero is kept for "not valid now" or "not found".
                    nbrDaysRemaining = ts.Days + 1; 
                }
            }

            return (nbrDaysRemaining);
        }

        /// <summary>
        /// Extract certificate and private key from pfx file
        /// </summary>
        /// <param name="packageFullFileName">Full name of the package</param>
        /// <param name="packagePassword">Password of the key protection</param>
        /// <param name="isCertificateToExtract">True if certificate extraction wanted</param>
        /// <param name="isKeyToExtract">True if key extraction wanted</param>
        /// <param name="certificateFullFileName">Certificate full name for extraction</param>
        /// <param name="privateKeyFullFileName">Key full name for extraction</param>
        /// <returns>True if success, false if error</returns>
        public static bool ExtractCertificateAndKey(string packageFullFileName, string packagePassword, bool isCertificateToExtract, bool isKeyToExtract, string certificateFullFileName, string privateKeyFullFileName)
        {
            bool isExtractionDone = true;
            if (isCertificateToExtract)
            {
                // '&=' keeps running the key extraction even when certificate extraction failed.
                // The result is true only if every requested extraction succeeded, and true when
                // none is requested.
                isExtractionDone &= OpenSslWrapper.ExtractPackageCertificate(packageFullFileName, packagePassword, certificateFullFileName);
            }

            if (isKeyToExtract)
            {
                isExtractionDone &= OpenSslWrapper.ExtractPackageKey(packageFullFileName, packagePassword, privateKeyFullFileName, PKCS8);
            }

            return (isExtractionDone);
        }

        #region Certificate from Hash Thumprint

        /// <summary>
        /// Get certificate from the store by the hash (thumprint) of the certificate
        /// </summary>
        /// <param name="bank">Local machine or current user certificate storage</param>
        /// <param name="certStoreName">Windows certificate storage name</param>
        /// <param name="certHash">Thumprint</param>
        /// <returns>The certificate</returns>
        private static X509Certificate2 GetCertificateFromHash(CertificateBank bank, string certStoreName, byte[] certHash)
        {
            X509Certificate2 certificate = null;

            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = new X509Store(certStoreName, storeLocation);

            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates;
            foreach (X509Certificate2 cert in x509Certificate2Collection)
            {
                // A null hash never matches, so the result is null and the validity left is 0.
                if (certHash != null && cert.GetCertHash().SequenceEqual(certHash))
                {
                    certificate = cert;
                    break;
                }
            }

            x509Store.Close();

            return (certificate);
        }


        /// <summary>
        /// Get the remaining days of certificate's life time from the store by the hash (thumprint)
        /// </summary>
        /// <param name="bank">Local machine or current user certificate storage</param>
        /// <param name="certStoreName">Windows certificate storage name</param>
        /// <param name="certHash">Thumprint</param>
        /// <returns>The number of days</returns>
        public static int GetCertificateFromHashValidityLeft(CertificateBank bank, string certStoreName, byte[] certHash)
        {
            X509Certificate2 certificate = GetCertificateFromHash(bank, certStoreName, certHash);
            return (CertificateValidityLeft(certificate));
        }

        #endregion //Certificate from Hash Thumprint

        #region Certificate Utilities

        /// <summary>
        /// Return the distinguish name in a normalized manner (as OpenSSL 1.2.3 return it by default)
        /// </summary>
        /// <param name="distinguishedName">Distinguished name of X509 certificate</param>
        /// <returns></returns>
        public static string GetNormalizedDistinguishedName(string distinguishedName)
        {
            return OpenSslWrapper.NormalizedDistinguishedName(distinguishedName);
        }

        #endregion

        #region Private utilities

        /// <summary>
        /// Transfrom password key string to a secure string (for OpenSSL compatibility)
        /// </summary>
        /// <param name="password">Plain text string</param>
        /// <returns>SecureString</returns>
        private static SecureString SecuredPassword(string password)
        {
            // Builds the SecureString one character at a time from the plain string. The instance
            // is not made read-only and is not disposed by this method.
            SecureString securedPassword = new SecureString();
            foreach (char c in password)
            {
                securedPassword.AppendChar(c);
            }

            return (securedPassword);
        }

        /// <summary>
        /// Get cryptographic store
        /// </summary>
        /// <param name="storeLocation">Where the store is located</param>
        /// <param name="storeType">Type of the store</param>
        /// <returns>X509Store</returns>
        private static X509Store GetStore(StoreLocation storeLocation, StoreType storeType)
        {
            return (new X509Store(GetStoreName(storeType), storeLocation));
        }

        /// <summary>
        /// Get the cryptografic store name
        /// </summary>
        /// <param name="storeType">Type of the store</param>
        /// <returns>StoreName</returns>
        private static StoreName GetStoreName(StoreType storeType)
        {
            switch (storeType)
            {
                case StoreType.Personnal:
                    // Personnal maps to the "My" store, Revoked to "Disallowed", root authorities
                    // to "Root" and intermediates to "CA".
                    return (StoreName.My);
                case StoreType.Revoked:
                    return (StoreName.Disallowed);
                case StoreType.RootCertificateAuthority:
                    return (StoreName.Root);
                case StoreType.IntermediateCertificateAuthority:
                    return (StoreName.CertificateAuthority);
            }

            string message = string.Format("Type de magasin non géré pour le transtypage ({0})", storeType);
            Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Information);
            // An unknown store type falls back to the personal store after an information log, so
            // a bad value reads or writes My rather than failing.
            return (StoreName.My);
        }

        /// <summary>
        /// Get the location of the certificate store on the specific machine
        /// </summary>
        /// <param name="bank">Certificate store bank</param>
        /// <returns>Board of the certificate</returns>
        private static StoreLocation GetStoreLocation(CertificateBank bank)
        {
            switch (bank)
            {
                case CertificateBank.CurrentUser:
                    return (StoreLocation.CurrentUser);
                case CertificateBank.LocalMachine:
                    return (StoreLocation.LocalMachine);
            }

            string message = string.Format("Banque non gérée ({0})", bank);
            Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Error);
            // An unknown bank falls back to CurrentUser after an error log.
            return (StoreLocation.CurrentUser);
        }

        /// <summary>
        /// Import pkcs12 package into the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="storeType">Type of certificate's storage</param>
        /// <param name="packageFullFileName">Package path</param>
        /// <param name="password">Key secure password</param>
        /// <param name="exportableKey">Private key is exportable or not</param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <returns>Certificate field value</returns>
        private static string ImportPkcs12Package(CertificateBank bank, StoreType storeType, string packageFullFileName, SecureString password, bool exportableKey, FieldType outputFieldType)
        {
            // A missing package gives an empty string, which callers treat as "not imported".
            if (! File.Exists(packageFullFileName))
            {
                // The same empty result is returned for a missing file as for a failed import.
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier inexistant ({0})", packageFullFileName), Severity.Information);
                return ("");
            }
            // The package is loaded with key storage flags for the chosen bank, so the key is
            // persisted in the user or machine key set that matches the target store.
            X509Certificate2 certificate = GetCertificate(packageFullFileName, password, bank, exportableKey);
            return (ImportCertificate(bank, storeType, certificate, outputFieldType));
        }

        /// <summary>
        /// Import certificate into the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="storeType">Type of certificate's storage</param>
        /// <param name="certificate">Certificate to import</param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <returns></returns>
        private static string ImportCertificate(CertificateBank bank, StoreType storeType, X509Certificate2 certificate, FieldType outputFieldType)
        {
            string importedCertificateOutputFieldValue = "";
            if (certificate != null)
            {
                // Store a certificat PKCS12
                string subjectName = GetNormalizedDistinguishedName(certificate.SubjectName.Name);

                try
                {
                    StoreLocation storeLocation = GetStoreLocation(bank);
                    X509Store x509Store = GetStore(storeLocation, storeType);

                    x509Store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                    // AddRange with a single certificate adds it together with its private key as
                    // loaded.
                    x509Store.AddRange(new X509Certificate2Collection(certificate));
                    x509Store.Close();

                    string issuerName = GetNormalizedDistinguishedName(certificate.IssuerName.Name);
                    string message = string.Format("Ajout du certificat {0} (CA:{3})) dans le magasin {1} ({2})", subjectName, x509Store.Name, storeLocation, issuerName);
                    Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Warning);
                }
                catch (CryptographicException ex)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, "Refus explicite de l'utilisateur d'importer dans la banque des CA", Severity.Warning);    
                    Log.Write(MethodBase.GetCurrentMethod().Name, ex);
                    return importedCertificateOutputFieldValue;
                }

                // The field value is taken from the loaded certificate, and is returned only
                // when adding it to the store succeeded.
                if (outputFieldType == FieldType.SubjectName)
                {
                    importedCertificateOutputFieldValue = subjectName;
                }
                else if (outputFieldType == FieldType.Thumbprint)
                {
                    importedCertificateOutputFieldValue = certificate.Thumbprint;
                }
                else if (outputFieldType == FieldType.SerialNumber)
                {
                    importedCertificateOutputFieldValue = certificate.SerialNumber;
                }
            }

            return importedCertificateOutputFieldValue;
        }

        /// <summary>
        /// Get certificate data from file
        /// </summary>
        /// <param name="certificateFullFileName">Certificate's file full name</param>
        /// <returns>X509Certificate2</returns>
        private static X509Certificate2 GetCertificate(string certificateFullFileName)
        {
            // An empty SecureString selects the passwordless load path in the overload below.
            using (SecureString password = new SecureString())
            {
                return (GetCertificate(certificateFullFileName, password));
            }
        }

        /// <summary>
        /// Load a certificate stored in base64
        /// </summary>
        /// <param name="certificateFullFileName">Certificate's file full name</param>
        /// <param name="password">Key secure password</param>
        /// <returns></returns>
        private static X509Certificate2 GetCertificate(string certificateFullFileName, SecureString password)
        {
            return (GetCertificate(certificateFullFileName, password, CertificateBank.CurrentUser, false));
        }

        /// <summary>
        /// Load a certificate stored in base64
        /// </summary>
        /// <param name="certificateFullFileName">Certificate's file full name</param>
        /// <param name="password">Key secure password</param>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="exportableKey"></param>
        /// <returns></returns>
        private static X509Certificate2 GetCertificate(string certificateFullFileName, SecureString password, CertificateBank bank, bool exportableKey)
        {
            X509Certificate2 x509Certificate2 = null;

            if (string.IsNullOrEmpty(certificateFullFileName))
            {
                string message = "Nom de fichier vide";
                Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Error);
            }
            else if (!File.Exists(certificateFullFileName))
            {
                string message = string.Format("Fichier inexistant : {0}", certificateFullFileName);
                Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Error);
            }
            else
            {
                try
                {
                    // Without a password, the file is loaded with no key storage flags, which
                    // suits plain PEM or DER certificates. The bank and exportableKey arguments
                    // are then ignored.
                    if (password == null || password.Length == 0)
                    {
                        x509Certificate2 = new X509Certificate2(certificateFullFileName);
                    }
                    else
                    {
                        // The key set follows the bank: user keys for CurrentUser and machine keys
                        // for LocalMachine. A key in the wrong set would not be usable from the
                        // matching store.
                        X509KeyStorageFlags flags = X509KeyStorageFlags.UserKeySet;
                        if (bank == CertificateBank.LocalMachine)
                        {
                            flags = X509KeyStorageFlags.MachineKeySet;
                        }

                        if (exportableKey)
                        {
                            flags |= X509KeyStorageFlags.Exportable;
                        }

                        // PersistKeySet keeps the imported private key in key storage after this
                        // object is released, so the certificate added to the store still has its
                        // key.
                        flags |= X509KeyStorageFlags.PersistKeySet;

                        x509Certificate2 = new X509Certificate2(certificateFullFileName, password, flags);
                    }
                }
                catch (CryptographicException ex)
                {
                    string message = string.Format("CryptographicException : {0}", ex.Message);
                    Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Error);
                }
            }

            return (x509Certificate2);
        }

        /// <summary>
        /// Get collection of certificates
        /// </summary>
        /// <param name="store">X509Store</param>
        /// <param name="contentType">Type of information in param object</param>
        /// <param name="content">Input parameter matching the type</param>
        /// <returns></returns>
        private static X509Certificate2Collection GetCertificateCollection(X509Store store, ContentType contentType, object content)
        {
            // A single value is wrapped in a list so that both overloads share one search path.
            // Results for several values are concatenated, and duplicates are kept.
            List<object> contentList = new List<object>() { content };
            return (GetCertificateCollection(store, contentType, contentList));
        }

        /// <summary>
        /// Get collection of certificates
        /// </summary>
        /// <param name="store">X509Store</param>
        /// <param name="contentType">Type of information in param object</param>
        /// <param name="contentList">Input parameters matching the type</param>
        /// <returns></returns>
        private static X509Certificate2Collection GetCertificateCollection(X509Store store, ContentType contentType, IEnumerable<object> contentList)
        {
            X509Certificate2Collection results = new X509Certificate2Collection();

            X509FindType x509FindType = GetX509FindType(contentType);

            foreach (object content in contentList)
            {
                X509Certificate2Collection filterX509Certificate2Collection;
                if (contentType == ContentType.Name)
                {
                    filterX509Certificate2Collection = new X509Certificate2Collection();
                    // fiter par DN normalisé en entier pour OpenSSL 1.2.x
                    foreach (X509Certificate2 x509Certificate2 in store.Certificates)
                    {
                        // A Name search compares the whole normalized DN for equality instead of
                        // using FindBySubjectDistinguishedName, so both sides have the same form.
                        if (GetNormalizedDistinguishedName(x509Certificate2.SubjectName.Name) == (string)content)
                        {
                            filterX509Certificate2Collection.Add(x509Certificate2);
                        }
                    }
                }
                else
                {
                    // validOnly is false, so expired or untrusted certificates are found as well.
                    filterX509Certificate2Collection = store.Certificates.Find(x509FindType, content, false);
                }

                results.AddRange(filterX509Certificate2Collection);
            }

            return (results);
        }

        /// <summary>
        /// Get X509FindType matching the contentType parameter
        /// </summary>
        /// <param name="contentType">Type of information parameter</param>
        /// <returns>X509FindType</returns>
        private static X509FindType GetX509FindType(ContentType contentType)
        {
            switch (contentType)
            {
                case ContentType.Name:
                    return (X509FindType.FindBySubjectDistinguishedName);
                case ContentType.CertificateAuthorityName:
                    return (X509FindType.FindByIssuerDistinguishedName);
                case ContentType.TimeValid:
                    return (X509FindType.FindByTimeValid);
                case ContentType.TimeExpired:
                    return (X509FindType.FindByTimeExpired);
                case ContentType.TimeNotYetValid:
                    return (X509FindType.FindByTimeNotYetValid);
                case ContentType.Thumbprint:
                    return (X509FindType.FindByThumbprint);
            }

            string message = string.Format("Type de recherche non géré pour le transtypage ({0})", contentType);
            Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Information);
            // An unknown content type falls back to a subject DN search.
            return (X509FindType.FindBySubjectDistinguishedName);
        }

        /// <summary>
        /// Get ContentType matching the contentType parameter
        /// </summary>
        /// <param name="fieldType">Type of info request</param>
        /// <returns>ContentType</returns>
        private static ContentType GetContentType(FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.SubjectName:
                    return (ContentType.Name);
                case FieldType.Thumbprint:
                    return (ContentType.Thumbprint);
            }

            string message = string.Format("Type non géré pour le transtypage ({0})", fieldType);
            Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Information);
            // An unknown field type falls back to a name search.
            return (ContentType.Name);
        }

        /// <summary>
        ///  Get the number of days remaining to consume certificate's validity
        /// </summary>
        /// <param name="certificateFullFileName">Certificate's file full name</param>
        /// <returns>The count of days</returns>
        public static int GetCertificateValidityLeft(string certificateFullFileName)
        {
            X509Certificate2 certificate = GetCertificate(certificateFullFileName);
            if (certificate != null)
            {
                DateTime utcNow = DateTime.UtcNow;
                DateTime notBefore = certificate.NotBefore.ToUniversalTime();
                DateTime notAfter = certificate.NotAfter.ToUniversalTime();
                if ((utcNow > notBefore) && (utcNow < notAfter))
                {
                    TimeSpan ts = notAfter.Subtract(utcNow);
                    // Same rounding as CertificateValidityLeft: 36 hours left gives 2 and 5
                    // minutes left gives 1. A file that cannot be loaded, or a certificate outside
                    // its validity window, gives 0.
                    return ts.Days + 1;
                }
            }
            return (0);
        }

        /// <summary>
        /// Convert pfx certificate file to pem certificate file
        /// </summary>
        /// <param name="fromCertificateFullFileName">Full name on input</param>
        /// <param name="toCertificateFullFileName">Full name on output</param>
        /// <returns>True if success, false if error</returns>
        public static bool ConvertCertificateFileFormatToPem(string fromCertificateFullFileName, string toCertificateFullFileName)
        {
            return OpenSslWrapper.ConvertCertificateFileFormat(fromCertificateFullFileName, toCertificateFullFileName, OpenSslWrapper.FileFormat.Pem);
        }

        /// <summary>
        /// Convert pem certificate file to pfx certificate file
        /// </summary>
        /// <param name="fromCertificateFullFileName">Full name on input</param>
        /// <param name="toCertificateFullFileName">Full name on output</param>
        /// <returns>True if success, false if error</returns>
        public static bool ConvertCertificateFileFormatToDer(string fromCertificateFullFileName, string toCertificateFullFileName)
        {
            return OpenSslWrapper.ConvertCertificateFileFormat(fromCertificateFullFileName, toCertificateFullFileName, OpenSslWrapper.FileFormat.Der);
        }

        private static void Show(X509Certificate2 certificate)
        {
            if (certificate != null)
            {
                // Opens the platform certificate dialog and blocks until it is closed, so it needs
                // an interactive session.
                X509Certificate2UI.DisplayCertificate(certificate);
            }
            else
            {
                // A null certificate is only logged. Nothing is shown and no exception is thrown.
                string message = "Certificat à afficher inexistant";
                Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Information);
            }
        }

        /// <summary>
        /// Show the certificate which into the file
        /// </summary>
        /// <param name="certificateFullFileName">Certificate's file full name</param>
        public static void Show(string certificateFullFileName)
        {
            Show(GetCertificate(certificateFullFileName));
        }

        /// <summary>
        /// Show the certificate which into the file
        /// </summary>
        /// <param name="certificateFullFileName">Certificate's file full name</param>
        /// <param name="password">Key secure password</param>
        public static void Show(string certificateFullFileName, SecureString password)
        {
            Show(GetCertificate(certificateFullFileName, password));
        }

        /// <summary>
        /// Show the certificate which found with the criteria in the parameters
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="storeType">Storage type</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        private static void Show(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue)
        {
            StoreLocation storeLocation = GetStoreLocation(bank);
            X509Store x509Store = GetStore(storeLocation, storeType);

            // The store is opened read-only since it is only read here. The collection is taken
            // before Close, and the certificates in it are still usable after.
            x509Store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);

            ContentType contentType = GetContentType(fieldType);
            // A subject search here needs the normalized DN to match exactly. A thumbprint search
            // uses X509Certificate2Collection.Find, which also takes invalid certificates.
            X509Certificate2Collection collection = GetCertificateCollection(x509Store, contentType, fieldValue);
            x509Store.Close();

            if (collection != null && collection.Count > 0)
            {
                // Only the first match is shown. Any further matches are just counted in a
                // warning.
                Show(collection[0]);
                if (collection.Count > 1)
                {
                    string message = string.Format("{0} certificats avec le {1} = {2}", collection.Count, fieldType, fieldValue);
                    Log.Write(MethodBase.GetCurrentMethod().Name, message, Severity.Warning);
                }
            }
        }

        #endregion // Private utilities

        #endregion // Certificate Utilities

        /// <summary>
        /// Import a Root CA self signed certificate (pem or der) into the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="certificateFullFileName">Full name certificate file</param>
        /// <param name="outputFieldType">Type of field for the output (fieldType returned)</param>
        /// <returns>The distinguished name or the thumprint</returns>
        public static string ImportAuthorityCertificate(CertificateBank bank, string certificateFullFileName, FieldType outputFieldType = FieldType.SubjectName)
        {
            return (CommonImportAuthorityCertificate(bank, StoreType.RootCertificateAuthority, certificateFullFileName, outputFieldType));
        }

        /// <summary>
        /// Import a Root CA self signed certificate, with private key (pfx) into the certificate store
        /// </summary>
        /// <param name="commonName">CN for the certificate</param>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="privateKeyFullFileName">Full name file of private key</param>
        /// <param name="certificateFullFileName">Full name certificate file</param>
        /// <param name="exportableKey">Key exportable into pfx file</param>
        /// <returns>The distinguished name</returns>
        public static string ImportAuthorityCertificateWithPrivateKey(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey)
        {
            return (CommonImportAuthorityCertificateWithPrivateKey(commonName, bank, StoreType.RootCertificateAuthority, privateKeyFullFileName, certificateFullFileName, exportableKey));
        }

        /// <summary>
        /// Export a Root CA self signed certificate (pem) from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="caDistinguishedName">Distinguished name of the authority</param>
        /// <param name="certificateFullFileName">Full name of the exported certificate</param>
        /// <returns>True if exported, false if error</returns>
        public static bool ExportAuthorityCertificate(CertificateBank bank, string caDistinguishedName, string certificateFullFileName)
        {
            // Always returns false. No file is written.
            return (false);
        }

        /// <summary>
        /// Tells whether a certificate is in the Root authority store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the authority's certificate</param>
        /// <returns>True if found, false if not present</returns>
        [Obsolete("Utiliser IsAuthorityCertificateInStore(CertificateBank, FieldType, string)")]
        public static bool IsAuthorityCertificateInStore(CertificateBank bank, string distinguishedName)
        {
            if (GetAuthorityCertificate(bank, distinguishedName, StoreType.RootCertificateAuthority) != null)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Tells whether a certificate is in the Root authority store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>True if found, false if not present</returns>
        public static bool IsAuthorityCertificateInStore(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            if (GetAuthorityCertificate(bank, StoreType.RootCertificateAuthority, fieldType, fieldValue) != null)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Get the number of days left to consume validity
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishName">Distinguished name of the authority's certificate</param>
        /// <returns>Number of days left</returns>
        [Obsolete("Utiliser GetAuthorityCertificateValidityLeft(CertificateBank, FieldType, string)")]
        public static int GetAuthorityCertificateValidityLeft(CertificateBank bank, string distinguishName)
        {
            return (GetCertificateValidityLeft(bank, StoreType.RootCertificateAuthority, distinguishName));
        }

        /// <summary>
        /// Get the number of days left to consume validity
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>Number of days left</returns>
        public static int GetAuthorityCertificateValidityLeft(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return (GetCertificateValidityLeft(bank, StoreType.RootCertificateAuthority, fieldType, fieldValue));
        }

        /// <summary>
        /// Delete a root authority certificate from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the authority's certificate</param>
        /// <returns>True if certificat not present anymore, False if remove failed</returns>
        [Obsolete("Utiliser RemoveRootAuthorityCertificate(CertificateBank, FieldType, string)")]
        public static bool RemoveRootAuthorityCertificate(CertificateBank bank, string distinguishedName)
        {
            return RemoveCertificate(bank, StoreType.RootCertificateAuthority, FieldType.SubjectName, distinguishedName);
        }

        /// <summary>
        /// Delete a root authority certificate from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>True if certificat not present anymore, False if remove failed</returns>
        public static bool RemoveRootAuthorityCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return RemoveCertificate(bank, StoreType.RootCertificateAuthority, fieldType, fieldValue);
        }

        /// <summary>
        /// Show the root authority certificate matching the distinguishName
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the authority's certificate</param>
        [Obsolete("Utiliser ShowAuthorityCertificate(CertificateBank, FieldType, string)")]
        public static void ShowAuthorityCertificate(CertificateBank bank, string distinguishedName)
        {
            Show(bank, CertificateManager.StoreType.RootCertificateAuthority, CertificateManager.FieldType.SubjectName, distinguishedName);
        }

        /// <summary>
        /// Show the root authority certificate matching the fieldType
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        public static void ShowAuthorityCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            Show(bank, CertificateManager.StoreType.RootCertificateAuthority, fieldType, fieldValue);
        }

        /// <summary>
        /// Import a Intermediate CA certificate (pem or der) into the certificate store
        /// </summary>
        /// <param name="bank">CurrentUser or LocalMachine the many machine certificate's storage</param>
        /// <param name="certificateFullFileName">Full name of the certificate file</param>
        /// <param name="fieldType">Type of field for the output (fieldType returned)</param>
        /// <returns>The distinguished name or thumprint</returns>
        public static string ImportIntermediateAuthorityCertificate(CertificateBank bank, string certificateFullFileName, FieldType fieldType = FieldType.SubjectName)
        {
            return (CommonImportAuthorityCertificate(bank, StoreType.IntermediateCertificateAuthority, certificateFullFileName, fieldType));
        }

        /// <summary>
        /// Import a Root CA self signed certificate, with private key (pfx) into the certificate store
        /// </summary>
        /// <param name="commonName">CN for the certificate</param>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="privateKeyFullFileName">Full name file of private key</param>
        /// <param name="certificateFullFileName">Full name certificate file</param>
        /// <param name="exportableKey">Key exportable into pfx file</param>
        /// <returns>The distinguished name</returns>
        public static string ImportIntermediateAuthorityCertificateWithPrivateKey(string commonName, CertificateBank bank, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey)
        {
            return (CommonImportAuthorityCertificateWithPrivateKey(commonName, bank, StoreType.IntermediateCertificateAuthority, privateKeyFullFileName, certificateFullFileName, exportableKey));
        }

        /// <summary>
        /// Tells whether a certificate is in the Intermediate CA store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the Intermediate CA's certificate</param>
        /// <returns>True if found, false if not present</returns>
        [Obsolete("Utiliser IsIntermediateAuthorityCertificateInStore(CertificateBank, FieldType, string)")]
        public static bool IsIntermediateAuthorityCertificateInStore(CertificateBank bank, string distinguishedName)
        {
            if (GetAuthorityCertificate(bank, distinguishedName, StoreType.IntermediateCertificateAuthority) != null)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Tells whether a certificate is in the Intermediate CA store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>True if found, false if not present</returns>
        public static bool IsIntermediateAuthorityCertificateInStore(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            if (GetAuthorityCertificate(bank, StoreType.IntermediateCertificateAuthority, fieldType, fieldValue) != null)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Get the number of days left to consume validity
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the Intermediate CA's certificate</param>
        /// <returns>Number of days left</returns>
        [Obsolete("Utiliser GetIntermediateAuthorityCertificateValidityLeft(CertificateBank, FieldType, string)")]
        public static int GetIntermediateAuthorityCertificateValidityLeft(CertificateBank bank, string distinguishedName)
        {
            return (GetCertificateValidityLeft(bank, StoreType.IntermediateCertificateAuthority, distinguishedName));
        }

        /// <summary>
        /// Get the number of days left to consume validity
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>Number of days left</returns>
        public static int GetIntermediateAuthorityCertificateValidityLeft(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return (GetCertificateValidityLeft(bank, StoreType.IntermediateCertificateAuthority, fieldType, fieldValue));
        }

        /// <summary>
        /// Delete a Intermediate CA certificate from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the Intermediate CA's certificate</param>
        /// <returns>True if certificat not present anymore, False if remove failed</returns>
        [Obsolete("Utiliser RemoveIntermediateAuthorityCertificate(CertificateBank, FieldType, string)")]
        public static bool RemoveIntermediateAuthorityCertificate(CertificateBank bank, string distinguishedName)
        {
            return RemoveCertificate(bank, StoreType.IntermediateCertificateAuthority, FieldType.SubjectName, distinguishedName);
        }

        /// <summary>
        /// Delete a Intermediate CA certificate from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>True if certificat not present anymore, False if remove failed</returns>
        public static bool RemoveIntermediateAuthorityCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            return RemoveCertificate(bank, StoreType.IntermediateCertificateAuthority, fieldType, fieldValue);
        }

        /// <summary>
        /// Show the Intermediate CA authority certificate matching the distinguishName
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the Intermediate CA's certificate</param>
        [Obsolete("Utiliser ShowIntermediateAuthorityCertificate(CertificateBank, FieldType, string)")]
        public static void ShowIntermediateAuthorityCertificate(CertificateBank bank, string distinguishedName)
        {
            Show(bank, StoreType.IntermediateCertificateAuthority, FieldType.SubjectName, distinguishedName);
        }

        /// <summary>
        /// Show the Intermediate CA authority certificate matching the fieldType
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        public static void ShowIntermediateAuthorityCertificate(CertificateBank bank, FieldType fieldType, string fieldValue)
        {
            Show(bank, StoreType.IntermediateCertificateAuthority, fieldType, fieldValue);
        }

        #region CA TOOLS

        /// <summary>
        /// Get an authority certificate from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the authority's certificate</param>
        /// <param name="storeType">Type of the store</param>
        /// <returns>X509Certificate2</returns>
        [Obsolete("Utiliser GetAuthorityCertificate(CertificateBank bank, StoreType, FieldType, string)")]
        public static X509Certificate2 GetAuthorityCertificate(CertificateBank bank, string distinguishedName, StoreType storeType = StoreType.RootCertificateAuthority)
        {
            return GetCertificate(bank, storeType, FieldType.SubjectName, distinguishedName);
        }

        /// <summary>
        /// Get an authority certificate from the certificate store
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="storeType">Type of the store</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 GetAuthorityCertificate(CertificateBank bank, StoreType storeType, FieldType fieldType, string fieldValue)
        {
            return GetCertificate(bank, storeType, fieldType, fieldValue);
        }

        /// <summary>
        /// Return the authority CN name identifying the Intermediate CA certificate
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="distinguishedName">Distinguished name of the Intermediate CA's certificate</param>
        /// <returns>Distinguished name of the parent CA that sign the Intermediate CA certificate </returns>
        [Obsolete("Utiliser GetIntermediateAuthorityCertificateAuthorityName(CertificateBank, FieldType, string, FieldType)")]
        public static string GetIntermediateAuthorityCertificateAuthorityName(CertificateBank bank, string distinguishedName)
        {
            return (GetCertificateAuthorityName(bank, StoreType.IntermediateCertificateAuthority, distinguishedName, true));
        }

        /// <summary>
        /// Return the requested field identifying the the parent CA that sign the Intermediate CA certificate
        /// </summary>
        /// <param name="bank">LocalMachine or CurrentUser storage</param>
        /// <param name="fieldType">Type of fieldValue</param>
        /// <param name="fieldValue">Value of fieldType</param>
        /// <param name="outputFieldType">Type of field requested</param>
        /// <returns>Distinguished name of the parent CA that sign the Intermediate CA certificate</returns>
        public static string GetIntermediateAuthorityCertificateAuthorityFieldValue(CertificateBank bank, FieldType fieldType, string fieldValue, FieldType outputFieldType)
        {
            return (GetCertificateAuthorityFieldValue(bank, StoreType.IntermediateCertificateAuthority, fieldType, fieldValue, outputFieldType, false));
        }

        /// <summary>
        /// Common routine
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="storeType"></param>
        /// <param name="certificateFullFileName"></param>
        /// <param name="outputFieldType">Type of field for the output</param>
        /// <returns></returns>
        private static string CommonImportAuthorityCertificate(CertificateBank bank, StoreType storeType, string certificateFullFileName, FieldType outputFieldType = FieldType.SubjectName)
        {
            // A missing file is logged as information and gives an empty string rather than an
            // exception.
            if (!File.Exists(certificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier inexistant ({0})", certificateFullFileName), Severity.Information);
                return "";
            }

            // The empty SecureString selects the passwordless load, so PEM or DER files without a
            // key are expected here.
            X509Certificate2 certificate = GetCertificate(certificateFullFileName, new SecureString(), bank, false);

            string distinguishedName = string.Empty;

            if (certificate != null)
            {
                // Contrôle des dates de validité du certificat
                DateTime utcNow = DateTime.UtcNow;
                DateTime notBefore = certificate.NotBefore.ToUniversalTime();
                DateTime notAfter = certificate.NotAfter.ToUniversalTime();
                // Certificates outside their validity window are refused before the self-signature
                // checks.
                if (utcNow < notBefore || utcNow > notAfter)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat expiré ({0} - {1}).", notBefore, notAfter), Severity.Warning);
                }
                else
                {
                    // A root must be self-signed (subject equal to issuer) and an intermediate
                    // must not be. Otherwise the certificate is logged and not imported, and an
                    // empty string is returned.
                    if (storeType == CertificateManager.StoreType.RootCertificateAuthority && certificate.SubjectName.Name != certificate.IssuerName.Name)
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat ROOT-CA non autosigné (DN={0})", certificate.SubjectName.Name), Severity.Warning);
                    }
                    else if (storeType == CertificateManager.StoreType.IntermediateCertificateAuthority && certificate.SubjectName.Name == certificate.IssuerName.Name)
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat Autorité intermediaire autosigné (DN={0})", certificate.SubjectName.Name), Severity.Warning);
                    }
                    else
                    {
                        distinguishedName = ImportCertificate(bank, storeType, certificate, outputFieldType);
                    }
                }
            }

            return (distinguishedName);
        }

        /// <summary>
        /// Common routine 
        /// </summary>
        /// <param name="commonName"></param>
        /// <param name="bank"></param>
        /// <param name="storeType"></param>
        /// <param name="privateKeyFullFileName"></param>
        /// <param name="certificateFullFileName"></param>
        /// <param name="exportableKey"></param>
        /// <returns></returns>
        public static string CommonImportAuthorityCertificateWithPrivateKey(string commonName, CertificateBank bank, StoreType storeType, string privateKeyFullFileName, string certificateFullFileName, bool exportableKey)
        {
            string importedCertificateOutputFieldValue = "";
            string commonNameValue = OpenSslWrapper.GetDistinguishedNameCnPart(commonName);

            string workApplicationProgramTempFolder = UranusEnvironment.GetApplicationProgramTempFolder();
            string product = UranusEnvironment.GetProduct();
            string packageFullFileName = Path.Combine(workApplicationProgramTempFolder, string.Format("{0}.{1}", product, PACKAGE_EXTENSION));
            // The package's friendly name is the commonName passed in, not the product name used
            // by application imports.
            string friendlyName = commonName;

            X509Certificate2 x509Certificate2 = GetCertificate(certificateFullFileName);
            if (x509Certificate2 != null)
            {
                string normalizedDistinguishedName = GetNormalizedDistinguishedName(x509Certificate2.SubjectName.Name);
                if (string.IsNullOrEmpty(normalizedDistinguishedName) || !normalizedDistinguishedName.Contains(commonNameValue))
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("DN ({0}) incorrect.", normalizedDistinguishedName), Severity.Warning);
                }
                else if (storeType == CertificateManager.StoreType.RootCertificateAuthority && x509Certificate2.SubjectName.Name != x509Certificate2.IssuerName.Name)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat ROOT-CA non autosigné (DN={0})", x509Certificate2.SubjectName.Name), Severity.Warning);
                }
                else if (storeType == CertificateManager.StoreType.IntermediateCertificateAuthority && x509Certificate2.SubjectName.Name == x509Certificate2.IssuerName.Name)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Certificat Autorité intermediaire autosigné (DN={0})", x509Certificate2.SubjectName.Name), Severity.Warning);
                }
                else
                {
                    string tempCertificatFullFileName = Path.Combine(workApplicationProgramTempFolder, TEMP_PEM_CERTIFCATE_NAME);
                    // As in the application import, a failed conversion is only logged, and the
                    // key check that follows decides whether to go on.
                    if (!OpenSslWrapper.ConvertCertificateFileFormat(certificateFullFileName, tempCertificatFullFileName, OpenSslWrapper.FileFormat.Pem))
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, "Problème de conversion au format PEM", Severity.Warning);
                    }

                    //Controle la cohérence certificat et clé privée pour s'assurer qu'ils ne sont pas mélangé 
                    if (!OpenSslWrapper.PrivateKeyControl(tempCertificatFullFileName, privateKeyFullFileName, PKCS8))
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, "Non concordance avec la clé privée", Severity.Warning);
                    }
                    else
                    {
                        if (OpenSslWrapper.CreatePkcs12Package(tempCertificatFullFileName, privateKeyFullFileName, PKCS8, friendlyName, packageFullFileName))
                        {
                            // The output is always the subject name, whatever the public
                            // overload's documentation says about field types.
                            importedCertificateOutputFieldValue = ImportPkcs12Package(bank, storeType, packageFullFileName, SecuredPassword(PKCS8), exportableKey, CertificateManager.FieldType.SubjectName);
                        }
                    }
                }
            }

            return (importedCertificateOutputFieldValue);

        }

        #endregion

        #region Sign tools

        /// <summary>
        /// Sign a csr with duration amount of days
        /// cf. Utilisation du support X509 v3 d'OpenSSL en ligne de commande.docx
        /// </summary>
        /// <param name="csrFullFileName">CSR request</param>
        /// <param name="certificateFullFileName">Output certificate</param>
        /// <param name="validityDays">Validity in days</param>
        /// <param name="caCertificateFullFileName">Authority for signing</param>
        /// <param name="caPrivateKeyFullFileName">Authority private key</param>
        /// <param name="crlDistributionPoint">URL for CRL public distribution</param>
        /// <returns>True if success, false if error</returns>
        public static bool Sign(string csrFullFileName, string certificateFullFileName, int validityDays, string caCertificateFullFileName, string caPrivateKeyFullFileName, string crlDistributionPoint = "")
        {
            DateTime utcStartDate = DateTime.UtcNow;
            // The end date is the current UTC time plus validityDays. For example, 365 days from a
            // start at 10:00 UTC ends at 10:00 UTC the same day of the next year (366 days if a
            // leap day falls between).
            DateTime utcEndDate = utcStartDate.AddDays(validityDays);

            // The configuration is reset here so that SetCrlDistributionPoint, called further
            // down, edits a fresh copy. The DateTime overloads do not reset it, so callers of
            // those get whatever edits the file already holds.
            InitializeConfigurationFile();

            return Sign(csrFullFileName, certificateFullFileName, utcStartDate, utcEndDate, caCertificateFullFileName, caPrivateKeyFullFileName, crlDistributionPoint);
        }

        /// <summary>
        /// Sign a csr with a pair of period
        /// cf. Utilisation du support X509 v3 d'OpenSSL en ligne de commande.docx
        /// </summary>
        /// <param name="csrFullFileName">CSR request</param>
        /// <param name="certificateFullFileName">Output certificate</param>
        /// <param name="utcStartDate">Start date of certificate validity</param>
        /// <param name="utcEndDate">End date of certificate validity</param>
        /// <param name="caCertificateFullFileName">Authority for signing</param>
        /// <param name="caPrivateKeyFullFileName">Authority private key</param>
        /// <param name="crlDistributionPoint">URL for CRL public distribution</param>
        /// <returns>True if success, false if error</returns>
        public static bool Sign(string csrFullFileName, string certificateFullFileName, DateTime utcStartDate, DateTime utcEndDate, string caCertificateFullFileName, string caPrivateKeyFullFileName, string crlDistributionPoint = "")
        {
            return Sign(csrFullFileName, certificateFullFileName, utcStartDate, utcEndDate, caCertificateFullFileName, caPrivateKeyFullFileName, PKCS8, crlDistributionPoint);
        }

        /// <summary>
        /// Sign a csr with a pair of period
        /// </summary>
        /// <param name="csrFullFileName">CSR request</param>
        /// <param name="certificateFullFileName">Output certificate</param>
        /// <param name="utcStartDate">Start date of certificate validity</param>
        /// <param name="utcEndDate">End date of certificate validity</param>
        /// <param name="caCertificateFullFileName">Authority for signing</param>
        /// <param name="caPrivateKeyFullFileName">Authority private key</param>
        /// <param name="password">Key protection password</param>
        /// <param name="crlDistributionPoint">URL for CRL public distribution</param>
        /// <returns>True if success, false if error</returns>
        public static bool Sign(string csrFullFileName, string certificateFullFileName, DateTime utcStartDate, DateTime utcEndDate, string caCertificateFullFileName, string caPrivateKeyFullFileName, string password, string crlDistributionPoint)
        {
            // The configuration is updated before signing because the openssl signing step reads
            // the extension from that file. If the update fails, no signing is attempted and false
            // is returned.
            bool isSigned = SetCrlDistributionPoint(crlDistributionPoint);
            if (isSigned)
            {
                isSigned &= OpenSslWrapper.Sign(csrFullFileName, certificateFullFileName, utcStartDate, utcEndDate, caCertificateFullFileName, caPrivateKeyFullFileName, password);
            }
            return (isSigned);
        }

        #endregion Sign tools

        #region Check certificate (in Product Cert)

        public static bool IsProductCertificate(string certificateFullFileName)
        {
            return IsSpecificProductCertificate(certificateFullFileName, "");
        }

        /// <summary>
        /// An empty serial number reduces the check to the "CN=product." prefix.
        /// </summary>
        internal static bool IsProductCertificate(X509Certificate2 productCertificate)
        {
            return IsSpecificProductCertificate(productCertificate, "");
        }


        /// <summary>
        /// Contrôle si un certificat est un certificat produit.  Le matricule passé en paramètre contrôle le numéro de série.
        /// Le matricule peut être passé vide ("") pour contrôle simple de certificat produit 
        /// Production des certificats dans Galdabex.Administration.Package.Publication_PKI.cs
        /// 
        ///  ##### Certif Produit
        ///  -h "CN=product.":
        ///  CN contient "product." pour les certificats produits
        /// 
        ///  -r "SN=<474 matricule compteur produit>" :
        ///  SN=Numéro de série du certificat et de série du produit
        ///  
        /// 
        ///  ##### Certif Concentrateur
        ///  
        ///  -r "SN=<474 matricule concentrateur>" :
        ///  SN=Numéro de série produit seul
        /// 
        /// </summary>
        /// <param name="certificateFullFileName"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static bool IsSpecificProductCertificate(string certificateFullFileName, string serialNumber)
        {
            return IsSpecificProductCertificate(GetCertificate(certificateFullFileName), serialNumber);
        }

        internal static bool IsSpecificProductCertificate(X509Certificate2 productCertificate, string serialNumber)
        {
            if (productCertificate != null)
            {
                string normalizedDistinguishedName = GetNormalizedDistinguishedName(productCertificate.SubjectName.Name);
                // An empty serial number makes the pattern "CN=product.", which matches any
                // product certificate. A non-empty one, for example "123", gives "CN=product.123",
                // which as a substring also matches "CN=product.1234".
                string seekedDistinguishedName = string.Format("CN={0}.{1}", PRODUCT_COMMON_NAME_ROOT, serialNumber);
                // An empty normalized subject is rejected before Contains, so a certificate whose
                // DN cannot be normalized is never counted as a product certificate.
                if (!string.IsNullOrEmpty(normalizedDistinguishedName) && normalizedDistinguishedName.Contains(seekedDistinguishedName))
                {
                    return (true);
                }
            }

            return (false);
        }

        #endregion
    }
}
