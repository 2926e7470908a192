namespace Galdabex.Uranus.Framework.Security
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using Galdabex.Uranus.Framework.Environment;
    using Galdabex.Uranus.Framework.Infrastructure;
    using Galdabex.Uranus.Framework.Logger;

    /// <summary>
    /// Encapsulates OpenSsl interactions.
    /// </summary>
    internal static class OpenSslWrapper
    {
        /// <summary>
        /// OpenSsl executable folder name.
        /// </summary>
        private const string OPENSSL_FOLDER = "OpenSSL";

        /// <summary>
        /// OpenSsl executable file name.
        /// </summary>
        private const string OPENSSL_EXECUTABLE_NAME = "openssl.exe";

        /// <summary>
        /// OpenSsl configuration file name.
        /// </summary>
        private const string OPENSSL_CONFIGURATION_NAME = "openssl.cnf";

        /// <summary>
        /// OpenSsl configuration file name without Authority Key Identifier.
        /// </summary>
        private const string OPENSSL_CONFIGURATION_NAME_NO_AKI = "openssl.cnf_no_aki";

        /// <summary>
        /// OpenSsl default files folder name.
        /// </summary>
        private const string OPENSSL_DEFAULT_FILE_FOLDER = "Default";

        /// <summary>
        /// OpenSsl elliptic curve name.
        /// </summary>
        private const string ELLIPTIC_CURVE_NAME = "secp384r1";

        /// <summary>
        /// OpenSsl elliptic curve parameters file name.
        /// </summary>
        private const string ELLIPTIC_CURVE_PARAMETER_NAME = "ec.pem";

        /// <summary>
        /// Seuil bas maximal de clés privées par certificat (identifiées par le fichier de configuration)
        /// </summary>
        private const int MAX_CERTIFICATE_PRIVATE_KEYS = 100;

        /// <summary>
        /// Starting string in the CA of OpenSSL content.
        /// </summary>
        private const string START_OPEN_SSL_CRL_CA_OUTPUT = "issuer=";

        /// <summary>
        /// Carriage Return Lign Feed.
        /// </summary>
        private const string CRLF = "\r\n";

        /// <summary>
        /// Starting string in the Update of CRL.
        /// </summary>
        private const string LAST_UPDATE = "lastUpdate=";

        /// <summary>
        /// Starting string in the Next Update of CRL.
        /// </summary>
        private const string NEXT_UPDATE = "nextUpdate=";

        /// <summary>
        /// CRL date format.
        /// Modeled on http://fr.wikipedia.org/wiki/ANSI_C#Formatage_des_dates.
        /// </summary>
        private const string DATE_FORMAT = @"MMM d HH:mm:ss yyyy \G\M\T";

        /// <summary>
        /// Normalized DN separator.
        /// </summary>
        internal const string NORMALIZED_SEPARATOR = ",";

        /// <summary>
        /// PEM Format
        /// </summary>
        private const string PEM = "PEM";

        /// <summary>
        /// DER Format
        /// </summary>
        private const string DER = "DER";

        /// <summary>
        /// OpenSsl executable file path.
        /// </summary>
        private static string OpenSslExecutableFullFileName
        {
            get { return Path.Combine(UranusEnvironment.GetApplicationSystemFolder(), OPENSSL_FOLDER, OPENSSL_EXECUTABLE_NAME); }
        }

        /// <summary>
        /// OpenSsl configuration template file path.
        /// </summary>
        internal static string OpenSslConfigurationTemplateFullFileName
        {
            get { return Path.Combine(UranusEnvironment.GetApplicationSystemFolder(), OPENSSL_FOLDER, OPENSSL_CONFIGURATION_NAME); }
        }

        /// <summary>
        /// OpenSsl configuration template file path for No Authority Key Identifier templates.
        /// </summary>
        internal static string OpenSslConfigurationNoAkiTemplateFullFileName
        {
            get { return Path.Combine(UranusEnvironment.GetApplicationSystemFolder(), OPENSSL_FOLDER, OPENSSL_CONFIGURATION_NAME_NO_AKI); }
        }

        /// <summary>
        /// OpenSsl configuration file path in AppData.
        /// </summary>
        internal static string OpenSslConfigurationFullFileName
        {
            get
            {
                // The working configuration lives in the temp folder and is copied from the
                // template only when it is missing. Later edits to that copy are therefore kept
                // across calls.
                string filePath = Path.Combine(UranusEnvironment.GetApplicationProgramTempFolder(), OPENSSL_CONFIGURATION_NAME);

                if (!File.Exists(filePath))
                {
                    try
                    {
                        // A failed copy is only logged, and the path is still returned, so OpenSSL
                        // may then be pointed at a file that does not exist.
                        File.Copy(OpenSslConfigurationTemplateFullFileName, filePath);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("OpenSslConfigurationFullFileName", ex);
                    }
                }

                return filePath;
            }
        }

        /// <summary>
        /// Elliptic curve parameters file path.
        /// </summary>
        internal static string EllipticCurveParametersFullFileName
        {
            get { return Path.Combine(UranusEnvironment.GetApplicationProgramTempFolder(), ELLIPTIC_CURVE_PARAMETER_NAME); }
        }

        /// <summary>
        /// OpenSsl specific environment variables.
        /// </summary>
        private static List<KeyValuePair<string, string>> EnvironmentVariables
        {
            get
            {
                string commonApplicationPath = UranusEnvironment.GetApplicationProgramTempFolder();

                // Every read of this property may copy the configuration template, because reading
                // OpenSslConfigurationFullFileName does that.
                return new List<KeyValuePair<string, string>>
                           {
                               new KeyValuePair<string, string>("HOME", commonApplicationPath),
                               new KeyValuePair<string, string>("OPENSSL_CONF", OpenSslConfigurationFullFileName)
                           };
            }
        }

        /// <summary>
        /// Escapes a value to be placed between double quotes in a command line.
        /// </summary>
        /// <param name="value">Value to escape.</param>
        /// <returns>Escaped value.</returns>
        private static string EscapeArgument(string value)
        {
            // Null and empty values are returned unchanged, and the caller then writes an empty
            // pair of quotes.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Each run of backslashes before a double quote is doubled and the quote is escaped,
            // so the Windows command-line parser reads the quote as text rather than as the end of
            // the argument. For example, a\"b becomes a\\\"b.
            string escapedValue = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because the caller puts a closing double quote
            // straight after the value, and one backslash would escape that quote. For example,
            // ab\ becomes ab\\.
            return Regex.Replace(escapedValue, @"(\\+)\z", "$1$1");
        }

        /// <summary>
        /// Formats a Distinguished Name common name part.
        /// </summary>
        /// <param name="commonName">Common name.</param>
        /// <returns>DN Common name part.</returns>
        internal static string GetDistinguishedNameCnPart(string commonName)
        {
            // For example, "server01" gives "CN=server01", which callers pass to -subj behind a
            // leading slash.
            return string.Format("CN={0}", commonName);
        }

        /// <summary>
        /// Formats a Distinguished Name.
        /// </summary>
        /// <param name="commonName">Common name.</param>
        /// <param name="rdnS">S field.</param>
        /// <param name="rdnL">L field.</param>
        /// <param name="rdnO">O field.</param>
        /// <param name="rdnOu">OU field.</param>
        /// <param name="rdnSerialNumber">Serial number.</param>
        /// <returns>Distinguished Name.</returns>
        internal static string GetDistinguishedName(string commonName, string rdnS, string rdnL, string rdnO, string rdnOu, string rdnSerialNumber)
        {
            // This is the slash-separated form taken by the OpenSSL -subj option, with CN first.
            // Empty arguments still produce empty attributes, such as "OU=".
            return string.Format("CN={4}/ST={0}/L={1}/O={2}/OU={3}/SERIALNUMBER={5}", rdnS, rdnL, rdnO, rdnOu, commonName, rdnSerialNumber);
        }

        /// <summary>
        /// Formats a X500 Distinguished Name.
        /// </summary>
        /// <param name="commonName">Common name.</param>
        /// <param name="rdnOu">OU field.</param>
        /// <param name="rdnO">O field.</param>
        /// <param name="rdnL">L field.</param>
        /// <param name="rdnS">S field.</param>
        /// <param name="rdnSerialNumber">Serial Number field.</param>
        /// <returns>Distinguished Name.</returns>
        internal static X500DistinguishedName GetX500DistinguishedName(string commonName, string rdnOu, string rdnO, string rdnL, string rdnS, string rdnSerialNumber)
        {
            string distinguishedNameString = string.Empty;
            if (!string.IsNullOrEmpty(rdnOu))
            {
                // Commas inside a value are escaped so that X500DistinguishedName does not read
                // them as separators between attributes. For example, "Sales, North" becomes
                // "Sales\, North".
                distinguishedNameString += string.Format("ou={0},", rdnOu.Replace(",", "\\,"));
            }
                
            if (!string.IsNullOrEmpty(rdnO))
            {
                distinguishedNameString += string.Format("o={0},", rdnO.Replace(",", "\\,"));
            }
                
            if (!string.IsNullOrEmpty(rdnL))
            {
                distinguishedNameString += string.Format("L={0},", rdnL.Replace(",", "\\,"));
            }

            if (!string.IsNullOrEmpty(rdnS))
            {
                distinguishedNameString += string.Format("S={0},", rdnS.Replace(",", "\\,"));
            }

            Guid guidValue;
            // The serial number is added only when it is a GUID. Callers that pass an empty string
            // or a key name that is not a GUID get a subject without SERIALNUMBER.
            if (Guid.TryParse(rdnSerialNumber, out guidValue) && !string.IsNullOrEmpty(rdnSerialNumber))
            {
                distinguishedNameString += string.Format("SERIALNUMBER={0},", rdnSerialNumber.Replace(",", "\\,"));
            }

            // CN is always added last and commonName must not be null, because Replace is called
            // on it.
            distinguishedNameString += string.Format("CN={0}", commonName.Replace(",", "\\,"));

            // UTF-8 encoding keeps non-ASCII characters in the attribute values as they are.
            return new X500DistinguishedName(distinguishedNameString, X500DistinguishedNameFlags.UseUTF8Encoding);
        }

        /// <summary>
        /// Initializes OpenSsl Files.
        /// </summary>
        /// <param name="overwrite">Flag indicating whether existing files should be overwritten.</param>
        /// <returns><b>True</b> if initialisation succeeded, else <b>False</b>.</returns>
        internal static bool InitializeFiles(bool overwrite)
        {
            bool returnValue = true;

            DirectoryInfo defaultFilesFolder = new DirectoryInfo(Path.Combine(
                UranusEnvironment.GetApplicationSystemFolder(),
                OPENSSL_FOLDER,
                OPENSSL_DEFAULT_FILE_FOLDER));

            foreach (FileInfo fileInFolder in defaultFilesFolder.GetFiles())
            {
                string applicationFileFullFileName = Path.Combine
                    (UranusEnvironment.GetApplicationProgramAppDataFolder(), fileInFolder.Name);

                try
                {
                    // Existing files are kept unless overwrite is set, and the overwrite flag is
                    // passed on to CopyTo as well.
                    if (!File.Exists(applicationFileFullFileName) || overwrite)
                    {
                        fileInFolder.CopyTo(applicationFileFullFileName, overwrite);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, ex);
                    // One failed copy marks the result false, but the remaining files are still
                    // copied.
                    returnValue = false;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Generates used elliptic curve intermediate files.
        /// </summary>
        /// <param name="ellipticCurveName">Elliptic curve name.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateEllipticCurve(string ellipticCurveName = ELLIPTIC_CURVE_NAME)
        {
            // The curve parameters are encoded as a named curve and written to the temp folder.
            // The ECC request and self-signed certificate methods read them from there.
            string arguments = string.Format(
                "genpkey -genparam -algorithm EC -out \"{0}\" -pkeyopt ec_paramgen_curve:{1} -pkeyopt ec_param_enc:named_curve",
                EllipticCurveParametersFullFileName,
                ellipticCurveName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            // A missing output file is logged, but the method still returns the process result.
            if (returnValue && !File.Exists(EllipticCurveParametersFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", EllipticCurveParametersFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Cleans up the used elliptic curve intermediate file.
        /// </summary>
        /// <returns><b>True</b> if cleanup succeeded, else <b>False</b>.</returns>
        internal static bool CleanEllipticCurve()
        {
            bool returnValue = false;

            try
            {
                // A missing file counts as success, so calling this twice is harmless.
                if (File.Exists(EllipticCurveParametersFullFileName))
                {
                    File.Delete(EllipticCurveParametersFullFileName);
                }

                returnValue = true;
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generates RSA key pair.
        /// </summary>
        /// <param name="keyLength">Key length.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyFilePassword">Private key password.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateRsaKeyPair(int keyLength, string privateKeyFullFileName, string privateKeyFilePassword)
        {
            // The key is encrypted with AES-256 under the given password. The number of bits comes
            // last because genrsa reads it as its positional argument.
            string arguments = string.Format(
                "genrsa -out \"{0}\" -aes256 -passout pass:\"{1}\" {2}",
                privateKeyFullFileName,
                EscapeArgument(privateKeyFilePassword),
                keyLength);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", privateKeyFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Cleans up the used private key intermediate file.
        /// </summary>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <returns><b>True</b> if cleanup succeeded, else <b>False</b>.</returns>
        internal static bool CleanPrivateKey(string privateKeyFullFileName)
        {
            bool returnValue = false;

            try
            {
                if (File.Exists(privateKeyFullFileName))
                {
                    File.Delete(privateKeyFullFileName);
                }

                returnValue = true;
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generates ECC Certificate Signing Request and private key.
        /// </summary>
        /// <param name="commonName">Common name.</param>
        /// <param name="csrFullFileName">CSR Full file name.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyFilePassword">Private key password.</param>
        /// <param name="rdnS">S field.</param>
        /// <param name="rdnL">L field.</param>
        /// <param name="rdnO">O field.</param>
        /// <param name="rdnOu">OU field.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateEccCsr(string commonName, string csrFullFileName, string privateKeyFullFileName, string privateKeyFilePassword, string rdnS, string rdnL, string rdnO, string rdnOu)
        {
            // CreateEllipticCurve must have run first, because the curve parameters file is the
            // input to -newkey.
            if (!File.Exists(EllipticCurveParametersFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", EllipticCurveParametersFullFileName), Severity.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(commonName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, "CommonName non renseigné", Severity.Warning);
                return false;
            }

            // An empty string is passed as the serial number, so the subject carries an empty
            // SERIALNUMBER attribute.
            string distinguishedName = GetDistinguishedName(commonName, rdnS, rdnL, rdnO, rdnOu, string.Empty);

            // The leading slash is required by -subj and is placed outside the quotes, in front of
            // the escaped DN.
            string arguments = string.Format(
                "req -newkey ec:\"{0}\" -sha256 -keyout \"{1}\" -passout pass:\"{2}\" -out \"{3}\" -subj /\"{4}\" -config \"{5}\"",
                EllipticCurveParametersFullFileName,
                privateKeyFullFileName,
                EscapeArgument(privateKeyFilePassword),
                csrFullFileName,
                EscapeArgument(distinguishedName),
                OpenSslConfigurationFullFileName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(csrFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", csrFullFileName), Severity.Error);
            }

            if (returnValue && !File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", privateKeyFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Generates ECC Certificate Signing Request with private key stored into the Cryptographic Next Generation key stores.
        /// </summary>
        /// <param name="commonName">Certificate Common name.</param>
        /// <param name="csrFullFileName">CSR Full file name.</param>
        /// <param name="rdnS">S field.</param>
        /// <param name="rdnL">L field.</param>
        /// <param name="rdnO">O field.</param>
        /// <param name="rdnOu">OU field.</param>
        /// <param name="usage">Key usage of the certificate.</param>
        /// <param name="extendedUsage">Extended key usage of the certificate.</param>
        /// <param name="altNames">List of Alternative Name DNSs.</param>
        /// <param name="keyIdentifier">Desired key name.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateEccCsrCng(string commonName, string csrFullFileName, string rdnS, string rdnL, string rdnO, string rdnOu, string usage, string extendedUsage, List<string> altNames, string keyIdentifier)
        {
            bool returnValue = false;

            // Sets up certificate creational parameters
            CngKeyCreationParameters creationParameters = new CngKeyCreationParameters
                                                              {
                                                                  ExportPolicy = CngExportPolicies.AllowExport,
                                                                  KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
                                                                  KeyUsage = CngKeyUsages.AllUsages
                                                              };
            // CNG's "Length" property takes the key size as a 4-byte little-endian integer. 384
            // matches the P-384 algorithm used below.
            creationParameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(384), CngPropertyOptions.None));

            // Checks if a key with the desired identifier is installed with the Microsoft Software Key Storage Provider.
            string finalKeyIdentifier = keyIdentifier;
            // Keys are looked up in the software key storage provider under keyIdentifier first,
            // then under keyIdentifier-1 up to keyIdentifier-100. The first free name wins, so
            // "srv" already present and "srv-1" free gives "srv-1".
            if (CngKey.Exists(keyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            {
                // Search for a unique identifier
                bool findUniqueIdentifier = false;
                
                int count = 0;
                // This search stops after MAX_CERTIFICATE_PRIVATE_KEYS tries, so at most 100
                // suffixed names are checked.
                while (count < MAX_CERTIFICATE_PRIVATE_KEYS)
                {
                    count++;
                    finalKeyIdentifier = keyIdentifier + "-" + count;
                    if (!CngKey.Exists(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                    {
                        findUniqueIdentifier = true;
                        break;
                    }
                }

                // If no unique identifier is find, reuse the desired identifier
                if (!findUniqueIdentifier)
                {
                    // Deletes the existing key for the desired identifier
                    if (CngKey.Exists(keyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                    {
                        // When all 101 names are taken, the base key and every suffixed key are
                        // deleted, and the base name is reused for the new key.
                        CngKey.Open(keyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider).Delete();
                    }

                    // Deletes the eventually existing keys for the unique identifiers
                    count = 0;
                    string finalIdentifier = keyIdentifier;
                    while (count < MAX_CERTIFICATE_PRIVATE_KEYS)
                    {
                        count++;
                        finalIdentifier = keyIdentifier + "-" + count;
                        if (CngKey.Exists(finalIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                        {
                            CngKey.Open(finalIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider).Delete();
                        }
                    }

                    // After the purge the base identifier is free again. The creation options also
                    // allow overwriting an existing key.
                    finalKeyIdentifier = keyIdentifier;
                }
            }
            // Generates a private key for the certificate and saves it in the Microsoft Software Key Storage Provider.
            CngKey.Create(CngAlgorithm.ECDsaP384, finalKeyIdentifier, creationParameters);
            
            Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Clé privée générée pour l'identifiant {0}", finalKeyIdentifier), Severity.Warning);

            // Obtains the generated private key.
            CngKey cngKey = null;
            // The key is opened again by name so that the key handed to ECDsaCng is the one that
            // was just stored under finalKeyIdentifier.
            if (CngKey.Exists(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            {
                cngKey = CngKey.Open(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            }

            if (cngKey != null)
            {
                ECDsa eccPrivateKey = new ECDsaCng(cngKey);
                
                // Creation Request
                CreateCommonCsrCng(new CertificateRequest(
                    GetX500DistinguishedName(commonName, rdnOu, rdnO, rdnL, rdnS, keyIdentifier),
                    eccPrivateKey,
                    HashAlgorithmName.SHA256), csrFullFileName, usage, extendedUsage, altNames, keyIdentifier);
                
                returnValue = true;
            }

            if (returnValue && !File.Exists(csrFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", csrFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Generes certificate signing request based on csng private key with the good asigning key algorithm
        /// </summary>
        /// <param name="request">The certificate request</param>
        /// <param name="csrFullFileName">Certificate signature request full file name</param>
        /// <param name="usage">Usage of the key</param>
        /// <param name="extendedUsage">Extended key usage</param>
        /// <param name="altNames">CSR Subject alternative names</param>
        /// <param name="keyIdentifier">CSR Key identifier</param>
        private static void CreateCommonCsrCng(CertificateRequest request, string csrFullFileName, string usage, string extendedUsage, List<string> altNames, string keyIdentifier)
        {
            // options
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            // Only DigitalSignature is set, whatever the usage argument holds. A non-empty usage
            // value is only logged.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));

            if (!string.IsNullOrEmpty(usage))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Le parametre usage est renseigné : {0}", usage), Severity.Error);
            }

            // Key Usage
            OidCollection oids = new OidCollection();
            if (!string.IsNullOrEmpty(extendedUsage))
            {
                // add each key usage
                foreach (string usg in extendedUsage.Split(',').Select(x => x.Trim()).ToList())
                {
                    oids.Add(new Oid(usg));
                }
            }

            // The extension is added only when at least one OID was parsed, so an empty or null
            // extendedUsage leaves it out.
            if (oids.Count > 0)
            {
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oids, false));
            }

            // Subject Alternative Names
            SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
            // A null list leaves out the Subject Alternative Name extension. An empty, non-null
            // list still adds it, with no entries.
            if (altNames != null)
            {
                foreach (string name in altNames)
                {
                    if (Ip.IsIp(name))
                    {
                        sanBuilder.AddIpAddress(IPAddress.Parse(name));
                    }
                    else
                    {
                        sanBuilder.AddDnsName(name);
                    }
                }

                request.CertificateExtensions.Add(sanBuilder.Build(false));
            }

            // Get the resulting string
            // Write a base64 string with lines  <= 64 characters
            string s = Convert.ToBase64String(request.CreateSigningRequest());

            // This puts a line break after every full 64-character group of the Base64 text, as
            // PEM expects. For example, 150 characters become lines of 64, 64 and 22.
            s = Regex.Replace(s, "(.{64})", "$1" + Environment.NewLine);
            // When the length is an exact multiple of 64, the regex leaves a line break at the end
            // and the last split element is empty. For example, 128 characters give
            // "64\r\n64\r\n", and the split ends with an empty element.
            if (string.IsNullOrEmpty(s.Split('\n').Last()))
            {
                // Two characters are removed because Environment.NewLine is "\r\n" on Windows. The
                // closing PEM line added below supplies its own line break.
                s = s.Remove(s.Length - 2);
            }

            // The header and footer use CRLF no matter what Environment.NewLine is, so the file
            // always has Windows line endings around the body.
            s = s.Insert(0, "-----BEGIN CERTIFICATE REQUEST-----\r\n");
            s = s.Insert(s.Length, "\r\n-----END CERTIFICATE REQUEST-----");

            File.WriteAllText(csrFullFileName, s);
        }

        /// <summary>
        /// Generates RSA Certificate Signing Request.
        /// </summary>
        /// <param name="commonName">Common name.</param>
        /// <param name="csrFullFileName">CSR Full file name.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyFilePassword">Private key password.</param>
        /// <param name="rdnS">S field.</param>
        /// <param name="rdnL">L field.</param>
        /// <param name="rdnO">O field.</param>
        /// <param name="rdnOu">OU field.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateRsaCsr(
            string commonName,
            string csrFullFileName,
            string privateKeyFullFileName,
            string privateKeyFilePassword,
            string rdnS,
            string rdnL,
            string rdnO,
            string rdnOu)
        {
            // The RSA private key must already exist, for example from CreateRsaKeyPair, because
            // this request only signs with it.
            if (!File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", privateKeyFullFileName), Severity.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(commonName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, "CommonName non renseigné", Severity.Warning);
                return false;
            }
            
            string distinguishedName = GetDistinguishedName(commonName, rdnS, rdnL, rdnO, rdnOu, string.Empty);

            string arguments = string.Format(
                "req -config \"{4}\" -key \"{0}\" -new -sha256 -out \"{2}\" -passin pass:\"{1}\" -subj /\"{3}\"",
                privateKeyFullFileName,                
                EscapeArgument(privateKeyFilePassword),
                csrFullFileName,
                EscapeArgument(distinguishedName),
                OpenSslConfigurationFullFileName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(csrFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", csrFullFileName), Severity.Error);
            }

            // The key file is an input here, so this check only confirms it is still present after
            // the run.
            if (returnValue && !File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", privateKeyFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Generates new pair of keys in the CNG key stores an rsa certificate signature request
        /// </summary>
        /// <param name="commonName">Common name</param>
        /// <param name="csrFullFileName">The full name of csr file</param>
        /// <param name="rsaKeyLength">Length of the RSA key to create.</param>
        /// <param name="rdnS">S field.</param>
        /// <param name="rdnL">L field.</param>
        /// <param name="rdnO">O field.</param>
        /// <param name="rdnOu">OU field.</param>
        /// <param name="usage">key usage</param>
        /// <param name="extendedUsage">extend key usage</param>
        /// <param name="altNames">Subject alternative names of csr</param>
        /// <param name="keyIdentifier">Name of the key</param>
        /// <returns>Return true if the csr and keys are correctly created</returns>
        /// <exception cref="IOException">CSR couldsn't be saved as csr file</exception>
        internal static bool CreateRsaCsrCng(
            string commonName,
            string csrFullFileName,
            int rsaKeyLength,
            string rdnS,
            string rdnL,
            string rdnO,
            string rdnOu,
            string usage,
            string extendedUsage,
            List<string> altNames,
            string keyIdentifier)
        {
            bool returnValue = false;

            // Sets up certificate creational parameters
            CngKeyCreationParameters creationParameters = new CngKeyCreationParameters
                                                              {
                                                                  ExportPolicy = CngExportPolicies.AllowExport,
                                                                  KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
                                                                  KeyUsage = CngKeyUsages.AllUsages
                                                              };

            creationParameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(rsaKeyLength), CngPropertyOptions.None));

            // Checks if a key with the desired identifier is installed with the Microsoft Software Key Storage Provider.
            string finalKeyIdentifier = keyIdentifier;
            bool findUniqueIdentifier = false;
            // The same suffix search is used here. If all names up to keyIdentifier-100 are taken,
            // no key is created and the method returns false; existing keys are not purged.
            if (CngKey.Exists(keyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            {
                // Search for a unique identifier
                int count = 0;
                while (count < MAX_CERTIFICATE_PRIVATE_KEYS)
                {
                    count++;
                    finalKeyIdentifier = keyIdentifier + "-" + count;
                    if (!CngKey.Exists(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                    {
                        findUniqueIdentifier = true;
                        break;
                    }
                }
            }
            else
            {
                // A free base name counts as found, and the key is created under keyIdentifier
                // itself.
                findUniqueIdentifier = true;
            }

            // If a unique identifier is found, generates the key
            if (findUniqueIdentifier)
            {
                // Generates a private key for the certificate and saves it in the Microsoft Software Key Storage Provider.
                CngKey.Create(CngAlgorithm.Rsa, finalKeyIdentifier, creationParameters);
                
                // Obtains the generated private key.
                CngKey cngKey = null;
                if (CngKey.Exists(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                {
                    cngKey = CngKey.Open(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider);
                }

                if (cngKey != null)
                {
                    RSACng rsaPrivateKey = new RSACng(cngKey);

                    // Creation Request
                    CreateCommonCsrCng(new CertificateRequest(
                        GetX500DistinguishedName(commonName, rdnOu, rdnO, rdnL, rdnS, keyIdentifier), 
                        rsaPrivateKey,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1), csrFullFileName, usage, extendedUsage, altNames, keyIdentifier);

                    returnValue = true;
                }

                if (returnValue && !File.Exists(csrFullFileName))
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", csrFullFileName), Severity.Error);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Builds Public Key Cryptography Standard #12 package from a certificate and a private key.
        /// </summary>
        /// <param name="pemCertificateFullFileName">PEM certificate file name.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="password">Package password.</param>
        /// <param name="friendlyName">Package name.</param>
        /// <param name="pkcs12PackageFullFileName">PKCS#12 package full file name.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreatePkcs12Package(string pemCertificateFullFileName, string privateKeyFullFileName, string password, string friendlyName, string pkcs12PackageFullFileName)
        {
            if (!File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", privateKeyFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(pemCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", pemCertificateFullFileName), Severity.Warning);
                return false;
            }

            // The same password both unlocks the private key and protects the package, so the key
            // file's password must match the package password.
            string arguments = string.Format(
                "pkcs12 -inkey \"{0}\" -in \"{1}\" -export -out \"{2}\" -name \"{3}\" -passin pass:\"{4}\" -passout pass:\"{4}\"",
                privateKeyFullFileName,
                pemCertificateFullFileName,
                pkcs12PackageFullFileName,
                EscapeArgument(friendlyName),
                EscapeArgument(password));

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(pkcs12PackageFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", pkcs12PackageFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Create a certificate package from CNG key identifier and pem file
        /// </summary>
        /// <param name="pemCertificateFullFileName">Full path name of pem file</param>
        /// <param name="keyIdentifier">Key identifier</param>
        /// <param name="password">Package password</param>
        /// <param name="friendlyName">Package name</param>
        /// <param name="pkcs12PackageFullFileName">File name of the new package</param>
        /// <param name="deleteKey">Flag to deleting key from key store</param>
        /// <returns>Returns true if the new package is created</returns>
        internal static bool CreatePkcs12PackageCng(string pemCertificateFullFileName, string keyIdentifier, string password, string friendlyName, string pkcs12PackageFullFileName, bool deleteKey)
        {
            bool returnValue = false;

            if (!File.Exists(pemCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", pemCertificateFullFileName), Severity.Warning);
                return false;
            }

            // Obtains the generated private key.
            CngKey cngKey = null;
            // The key is looked up by name in the software key storage provider only.
            if (CngKey.Exists(keyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            {
                cngKey = CngKey.Open(keyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            }
            else
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("La clé {0} du Key Storage Provider n'existe pas", keyIdentifier), Severity.Error);
            }

            if (cngKey != null)
            {
                X509Certificate2 x509Certificate = new X509Certificate2(pemCertificateFullFileName);
                ECDsa ecc = null;
                RSACng rsa = null;

                // Loads the desired key into the certificate
                if (cngKey.Algorithm == CngAlgorithm.ECDsaP384)
                {
                    ecc = new ECDsaCng(cngKey);
                }

                if (cngKey.Algorithm == CngAlgorithm.Rsa)
                {
                    rsa = new RSACng(cngKey);
                }

                bool retry = false;

                try
                {
                    if (ecc != null)
                    {
                        // CopyWithPrivateKey throws ArgumentException when the key does not match
                        // the certificate's public key. That is the case the suffixed keys are
                        // tried for.
                        x509Certificate = ECDsaCertificateExtensions.CopyWithPrivateKey(x509Certificate, ecc);
                    }

                    if (rsa != null)
                    {
                        x509Certificate = RSACertificateExtensions.CopyWithPrivateKey(x509Certificate, rsa);
                    }
                }
                // A problem exists when the private key doesn't match the certificate
                catch (ArgumentException)
                {
                    retry = true;
                    // The creation methods may have stored the key under keyIdentifier-n, so a
                    // mismatch sends the search to those names.
                    if (!RetryCreatePkcs12PackageCng(pemCertificateFullFileName, keyIdentifier, password, friendlyName, pkcs12PackageFullFileName, deleteKey))
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, "Non concordance avec la clé privée", Severity.Failure);
                        return false;
                    }
                }

                // After a successful retry the package has already been written by the retry, so
                // nothing more is exported here.
                if (!retry)
                {
                    // Sets the Friendly Name
                    x509Certificate.FriendlyName = friendlyName;

                    // Adds the private key to the certificate and exports the PKCS 12 .pfx file.
                    File.WriteAllBytes(
                        pkcs12PackageFullFileName,
                        x509Certificate.Export(X509ContentType.Pfx, password));

                    // Delete the private key from the CNG key stores
                    if (deleteKey)
                    {
                        // The key is deleted only after the .pfx has been written, so the private
                        // key stays in the package.
                        cngKey.Delete();
                    }
                }

                // This is reached after either a direct export or a successful retry. A failed
                // retry has already returned false.
                returnValue = true;
            }
            else
            {
                // If no key is existing in the key store, try the suffixed key which has the same name pemCertificateFullFileName
                returnValue = RetryCreatePkcs12PackageCng(pemCertificateFullFileName, keyIdentifier, password, friendlyName, pkcs12PackageFullFileName, deleteKey);
                if (!returnValue)
                {
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Impossible de récupérer la clé {0} du Key Storage Provider", keyIdentifier), Severity.Error);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Search for the available private key from keyIdentifier and Pem file.
        /// When it find the private key, return the new certificate package and delete or not the key from the CNG key stores.
        /// </summary>
        /// <param name="pemCertificateFullFileName">Path of pem certificate</param>
        /// <param name="keyIdentifier">Key identifier</param>
        /// <param name="password">new password</param>
        /// <param name="friendlyName">Friendly name</param>
        /// <param name="pkcs12PackageFullFileName">Path of the new pfx package</param>
        /// <param name="deleteKey">Boolean indicating whether or not to delete the key.</param>
        /// <returns>Returns <b>true</b> if new package is created, else <b>false</b></returns>
        private static bool RetryCreatePkcs12PackageCng(string pemCertificateFullFileName, string keyIdentifier, string password, string friendlyName, string pkcs12PackageFullFileName, bool deleteKey)
        {
            bool nominalCase = false;

            string finalKeyIdentifier = keyIdentifier;
            int count = 0;
            // Only the names keyIdentifier-1 to keyIdentifier-100 are tried, never the base name,
            // and the search stops at the first key that matches the certificate.
            while (!nominalCase && count < MAX_CERTIFICATE_PRIVATE_KEYS)
            {
                count++;
                finalKeyIdentifier = keyIdentifier + "-" + count;

                // Obtains the generated private key.
                CngKey cngKey = null;
                if (CngKey.Exists(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                {
                    cngKey = CngKey.Open(finalKeyIdentifier, CngProvider.MicrosoftSoftwareKeyStorageProvider);
                }

                if (cngKey != null)
                {
                    X509Certificate2 x509Certificate = new X509Certificate2(pemCertificateFullFileName);
                    ECDsa ecc = null;
                    RSACng rsa = null;

                    // Loads the desired key into the certificate
                    if (cngKey.Algorithm == CngAlgorithm.ECDsaP384)
                    {
                        ecc = new ECDsaCng(cngKey);
                    }

                    if (cngKey.Algorithm == CngAlgorithm.Rsa)
                    {
                        rsa = new RSACng(cngKey);
                    }

                    bool retry;

                    try
                    {
                        if (ecc != null)
                        {
                            x509Certificate = ECDsaCertificateExtensions.CopyWithPrivateKey(x509Certificate, ecc);
                        }

                        if (rsa != null)
                        {
                            x509Certificate = RSACertificateExtensions.CopyWithPrivateKey(x509Certificate, rsa);
                        }

                        // This flag is true when the key was attached, and it marks the candidate
                        // to export.
                        retry = true;
                    }

                    // A problem exists when the private key doesn't match the certificate
                    catch (ArgumentException)
                    {
                        // A key that does not match is skipped, and the loop moves on to the next
                        // suffix.
                        retry = false;
                    }

                    if (retry)
                    {
                        // Sets the Friendly Name
                        x509Certificate.FriendlyName = friendlyName;

                        // Adds the private key to the certificate and exports the PKCS 12 .pfx file.
                        File.WriteAllBytes(
                            pkcs12PackageFullFileName,
                            x509Certificate.Export(X509ContentType.Pfx, password));

                        // Delete the private key from the CNG key stores
                        if (deleteKey)
                        {
                            cngKey.Delete();
                        }

                        nominalCase = true;
                    }
                }                
            }

            return nominalCase;
        }

        /// <summary>
        /// Cleans up the used Public Key Cryptography Standard #12 package.
        /// </summary>
        /// <param name="pkcs12PackageFullFileName">PKCS#12 package full file name.</param>
        /// <returns><b>True</b> if cleanup succeeded, else <b>False</b>.</returns>
        internal static bool CleanPkcs12Package(string pkcs12PackageFullFileName)
        {
            bool returnValue = false;

            try
            {
                if (File.Exists(pkcs12PackageFullFileName))
                {
                    File.Delete(pkcs12PackageFullFileName);
                }

                returnValue = true;
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Extracts the Privacy Enhanced Electronic Mail (PEM) certificate from a Public Key Cryptography Standard #12 package.
        /// </summary>
        /// <param name="packageFullFileName">PKCS#12 package full file name.</param>
        /// <param name="packagePassword">PKCS#12 package password.</param>
        /// <param name="certificateFullFileName">Certificate Full file name.</param>
        /// <returns><b>True</b> if extraction succeeded, else <b>False</b>.</returns>
        internal static bool ExtractPackageCertificate(string packageFullFileName, string packagePassword, string certificateFullFileName)
        {
            if (!File.Exists(packageFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", packageFullFileName), Severity.Warning);
                return false;
            }

            string arguments = string.Format(
                "pkcs12 -in \"{0}\" -passin pass:\"{1}\" -clcerts -nokeys -out \"{2}\"",
                packageFullFileName,
                EscapeArgument(packagePassword),
                certificateFullFileName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(certificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", certificateFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Extracts the Private Key from a Public Key Cryptography Standard #12 package.
        /// </summary>
        /// <param name="packageFullFileName">PKCS#12 package full file name.</param>
        /// <param name="packagePassword">PKCS#12 package password.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyPassword">Private key password.</param>
        /// <returns><b>True</b> if extraction succeeded, else <b>False</b>.</returns>
        internal static bool ExtractPackageKey(string packageFullFileName, string packagePassword, string privateKeyFullFileName, string privateKeyPassword)
        {
            if (!File.Exists(packageFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", packageFullFileName), Severity.Warning);
                return false;
            }

            string arguments = String.Format(
                "pkcs12 -in \"{0}\" -passin pass:\"{1}\" -nocerts -out \"{2}\" -passout pass:\"{3}\"",
                packageFullFileName,
                EscapeArgument(packagePassword),
                privateKeyFullFileName,
                EscapeArgument(privateKeyPassword));

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            // Unlike the other extractors, this check does not depend on the process result.
            if (!File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", privateKeyFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Controls that the private key is the one matching to the certificate.
        /// </summary>
        /// <param name="pemCertificateFullFileName">Certificate to match full file name.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyFilePassword">Private key password.</param>
        /// <returns><b>True</b> if control succeeded, else <b>False</b>.</returns>
        internal static bool PrivateKeyControl(string pemCertificateFullFileName, string privateKeyFullFileName, string privateKeyFilePassword)
        {
            if (!File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", privateKeyFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(pemCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", pemCertificateFullFileName), Severity.Warning);
                return false;
            }

            // The public key from the certificate is written to standard output as PEM.
            string arguments = string.Format(
                "x509 -in \"{0}\" -pubkey -noout",
                pemCertificateFullFileName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            string publicKeyCertificate = ProcessLauncher.StandardOutput;

            // An empty output is taken to mean the certificate is DER-encoded, and the command is
            // run again with -inform DER.
            if (returnValue && string.IsNullOrEmpty(publicKeyCertificate))
            {
                // essai encodage DER
                arguments = string.Format(
                    "x509 -in \"{0}\" -pubkey -noout -inform DER",
                    pemCertificateFullFileName);

                returnValue = ProcessLauncher.ProcessAction(
                    UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
                publicKeyCertificate = ProcessLauncher.StandardOutput;
            }

            if (returnValue)
            {
                // pkey -pubout gives the public key of the private key in the same PEM form, so
                // both outputs can be compared as text.
                arguments = string.Format(
                    "pkey -in \"{0}\" -pubout -passin pass:\"{1}\"",
                    privateKeyFullFileName,
                    EscapeArgument(privateKeyFilePassword));

                returnValue = ProcessLauncher.ProcessAction(
                    UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
                string publicKeyPrivateKey = ProcessLauncher.StandardOutput;

                // The two keys match only if the two outputs are exactly the same string.
                returnValue &= publicKeyCertificate == publicKeyPrivateKey;
            }

            return returnValue;
        }

        /// <summary>
        /// Signs a certificate signing request to produce a X509V3 certificate.
        /// </summary>
        /// <param name="csrFullFileName">Certificate Signing Request full file name.</param>
        /// <param name="certificateFullFileName">Produced certificate full file name.</param>
        /// <param name="utcStartDate">Certificate start date (UTC).</param>
        /// <param name="utcEndDate">Certificate end date (UTC).</param>
        /// <param name="caCertificateFullFileName">CA Certificate Full file name.</param>
        /// <param name="caPrivateKeyFullFileName">CA Private Key Full file name.</param>
        /// <param name="caPrivateKeyFilePassword">CA Private key password.</param>
        /// <returns><b>True</b> if signing succeeded, else <b>False</b>.</returns>
        internal static bool Sign(
            string csrFullFileName,
            string certificateFullFileName,
            DateTime utcStartDate,
            DateTime utcEndDate,
            string caCertificateFullFileName,
            string caPrivateKeyFullFileName,
            string caPrivateKeyFilePassword)
        {
            if (!File.Exists(csrFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", csrFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(caCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", caCertificateFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(caPrivateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", caPrivateKeyFullFileName), Severity.Warning);
                return false;
            }

            // -batch skips the confirmation prompts of the ca command. The req_sign_ext section
            // must exist in the working configuration.
            string arguments = string.Format(
                "ca -batch -config \"{0}\" -extensions req_sign_ext -passin pass:\"{1}\" -keyfile \"{6}\" -cert \"{7}\" -out \"{2}\" -startdate {3} -enddate {4} -in \"{5}\"",
                OpenSslConfigurationFullFileName,
                EscapeArgument(caPrivateKeyFilePassword),
                certificateFullFileName,
                utcStartDate.Date.ToUniversalTime().ToString("yyyyMMddHHmmssZ", CultureInfo.InvariantCulture),
                utcEndDate.Date.ToUniversalTime().ToString("yyyyMMddHHmmssZ", CultureInfo.InvariantCulture),
                csrFullFileName,
                caPrivateKeyFullFileName,
                caCertificateFullFileName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(certificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", certificateFullFileName), Severity.Error);
                // Here a missing certificate makes the result false, and not just logged.
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Revokes a certificate. If successful, a certificate revocation list has to be generated.
        /// </summary>
        /// <param name="certificateFullFileName">Certificate full file name.</param>
        /// <param name="caCertificateFullFileName">CA Certificate Full file name.</param>
        /// <param name="caPrivateKeyFullFileName">CA Private Key Full file name.</param>
        /// <param name="caPrivateKeyFilePassword">CA Private key password.</param>
        /// <returns><b>True</b> if revocation succeeded, else <b>False</b>.</returns>
        internal static bool RevokeCertificate(
            string certificateFullFileName,
            string caCertificateFullFileName,
            string caPrivateKeyFullFileName,
            string caPrivateKeyFilePassword)
        {
            if (!File.Exists(certificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", certificateFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(caCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", caCertificateFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(caPrivateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", caPrivateKeyFullFileName), Severity.Warning);
                return false;
            }

            // The revocation is written to the CA database named in the configuration, and the CRL
            // must then be regenerated with ExportCrl.
            string arguments = String.Format(
                "ca -config \"{0}\" -revoke \"{1}\" -cert \"{2}\" -keyfile \"{3}\" -passin pass:\"{4}\"",
                OpenSslConfigurationFullFileName,
                certificateFullFileName,
                caCertificateFullFileName,
                caPrivateKeyFullFileName,
                EscapeArgument(caPrivateKeyFilePassword));

            return ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
        }

        /// <summary>
        /// Exports the certificate revocation list.
        /// </summary>
        /// <param name="crlFullFileName">CRL full file name.</param>
        /// <param name="caCertificateFullFileName">CA Certificate Full file name.</param>
        /// <param name="caPrivateKeyFullFileName">CA Private Key Full file name.</param>
        /// <param name="caPrivateKeyFilePassword">CA Private key password.</param>
        /// <returns><b>True</b> if export succeeded, else <b>False</b>.</returns>
        internal static bool ExportCrl(
            string crlFullFileName,
            string caCertificateFullFileName,
            string caPrivateKeyFullFileName,
            string caPrivateKeyFilePassword)
        {
            if (!File.Exists(caCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", caCertificateFullFileName), Severity.Warning);
                return false;
            }

            if (!File.Exists(caPrivateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", caPrivateKeyFullFileName), Severity.Warning);
                return false;
            }

            // The CRL content comes from the CA database in the configuration and is signed with
            // the given CA key.
            string arguments = String.Format(
                "ca -config \"{0}\" -gencrl -out \"{1}\" -cert \"{2}\" -keyfile \"{3}\" -passin pass:\"{4}\"",
                OpenSslConfigurationFullFileName,
                crlFullFileName,
                caCertificateFullFileName,
                caPrivateKeyFullFileName,
                EscapeArgument(caPrivateKeyFilePassword));

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(crlFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", crlFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Generates RSA self signed certificate.
        /// </summary>
        /// <param name="rsaKeyLength">Key length</param>
        /// <param name="validityDays">Validity in days.</param>
        /// <param name="commonName">Common name.</param>
        /// <param name="certificateFullFileName">Certificate Full file name.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyFilePassword">Private key password.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateRsaSelfSignedCertificate(
            int rsaKeyLength,
            int validityDays,
            string commonName,
            string certificateFullFileName,
            string privateKeyFullFileName,
            string privateKeyFilePassword)
        {
            if (string.IsNullOrEmpty(commonName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, "CommonName non renseigné", Severity.Warning);
                return false;
            }

            string distinguishedName = GetDistinguishedNameCnPart(commonName);

            // The private key must already exist. It is read with -key and unlocked with -passin,
            // and the certificate takes the ca_extensions section.
            string arguments = string.Format(
                "req -config \"{0}\" -key \"{2}\" -new -x509 -days {1} -extensions ca_extensions -sha256 -out \"{3}\" -subj /\"{4}\" -passin pass:\"{5}\"",
                OpenSslConfigurationFullFileName,
                validityDays,                
                privateKeyFullFileName,
                certificateFullFileName,
                EscapeArgument(distinguishedName),
                EscapeArgument(privateKeyFilePassword));

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(certificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", certificateFullFileName), Severity.Error);
            }

            // A missing key file makes the result false even when the process succeeded.
            if (!File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", privateKeyFullFileName), Severity.Error);
                return false;
            }

            return returnValue;
        }

        /// <summary>
        /// Generates ECC self signed certificate.
        /// </summary>
        /// <param name="validityDays">Validity in days.</param>
        /// <param name="commonName">Common name.</param>
        /// <param name="certificateFullFileName">Certificate Full file name.</param>
        /// <param name="privateKeyFullFileName">Private Key Full file name.</param>
        /// <param name="privateKeyFilePassword">Private key password.</param>
        /// <returns><b>True</b> if generation succeeded, else <b>False</b>.</returns>
        internal static bool CreateEccSelfSignedCertificate(
            int validityDays,
            string commonName,
            string certificateFullFileName,
            string privateKeyFullFileName,
            string privateKeyFilePassword)
        {
            if (string.IsNullOrEmpty(commonName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, "CommonName non renseigné", Severity.Warning);
                return false;
            }

            string distinguishedName = GetDistinguishedNameCnPart(commonName);

            // The new private key is written encrypted under the given password, and -batch skips the prompts.
            string arguments = string.Format(
                "req -batch -new -x509 -config \"{0}\" -newkey ec:\"{1}\" -sha256 -extensions ca_extensions -days {2} -passout pass:\"{3}\" -subj /\"{4}\" -keyout \"{5}\" -out \"{6}\"",
                OpenSslConfigurationFullFileName,
                EllipticCurveParametersFullFileName,
                validityDays,
                EscapeArgument(privateKeyFilePassword),
                EscapeArgument(distinguishedName),
                privateKeyFullFileName,
                certificateFullFileName);

            bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue && !File.Exists(certificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", certificateFullFileName), Severity.Error);
            }

            if (!File.Exists(privateKeyFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", privateKeyFullFileName), Severity.Error);
                return false;
            }

            return returnValue;
        }

        /// <summary>
        /// Changes Public Key Cryptography Standard #12 package password.
        /// </summary>
        /// <param name="packageFullFileName">PKCS#12 package full file name.</param>
        /// <param name="currentPassword">Current package password.</param>
        /// <param name="newPassword">New package password.</param>
        /// <returns><b>True</b> if Change succeeded, else <b>False</b>.</returns>
        internal static bool ChangePassword(string packageFullFileName, string currentPassword, SecureString newPassword)
        {
            if (!File.Exists(packageFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", packageFullFileName), Severity.Warning);
                return false;
            }

            // The package is read to PEM (its key under the new password), then exported again as PKCS#12.
            string password = EscapeArgument(new NetworkCredential(string.Empty, newPassword).Password);
            string pemFullFileName = packageFullFileName + ".pem";
            string arguments = string.Format(
                "pkcs12 -in \"{0}\" -passin pass:\"{1}\" -out \"{2}\" -passout pass:\"{3}\"",
                packageFullFileName,
                EscapeArgument(currentPassword),
                pemFullFileName,
                password);

           bool returnValue = ProcessLauncher.ProcessAction(
                UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables)
                && ProcessLauncher.ProcessAction(UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName,
                string.Format("pkcs12 -export -in \"{0}\" -passin pass:\"{1}\" -out \"{2}\" -passout pass:\"{1}\"", pemFullFileName, password, packageFullFileName), EnvironmentVariables);
            File.Delete(pemFullFileName);

            if (returnValue && !File.Exists(packageFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non généré", packageFullFileName), Severity.Error);
            }

            return returnValue;
        }

        /// <summary>
        /// Controls Authority Revocation List signature.
        /// </summary>
        /// <param name="caDistinguishedName">CA known Distinguished Name</param>
        /// <param name="certificateRevocationListFullFileName">CRL file full file name.</param>
        /// <returns><b>True</b> if control succeeded, else <b>False</b>.</returns>
        internal static bool ControlAuthorityRevocationList(string caDistinguishedName, string certificateRevocationListFullFileName)
        {
            if (!File.Exists(certificateRevocationListFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} non présent", certificateRevocationListFullFileName), Severity.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(caDistinguishedName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, "caDistinguishedName non renseigné", Severity.Warning);
                return false;
            }

            string openSslOuput = string.Empty;

            // A PEM read is tried first.
            string arguments = string.Format("crl -in \"{0}\" -inform PEM -noout -issuer -lastupdate -nextupdate", certificateRevocationListFullFileName);

            string workingDirectory = UranusEnvironment.GetApplicationProgramTempFolder();

            bool returnValue = ProcessLauncher.ProcessAction(
                workingDirectory, OpenSslExecutableFullFileName, arguments, EnvironmentVariables);

            if (returnValue)
            {
                openSslOuput = ProcessLauncher.StandardOutput;
            }

            // essai encodage DER
            if (string.IsNullOrEmpty(openSslOuput))
            {
                arguments = string.Format("crl -in \"{0}\" -inform DER -noout -issuer -lastupdate -nextupdate", certificateRevocationListFullFileName);

                returnValue = ProcessLauncher.ProcessAction(
                    workingDirectory, OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
            }

            if (returnValue)
            {
                // Parse certificat revocation list information to find CA in first
                openSslOuput = ProcessLauncher.StandardOutput;

                // Get "issuer=" location in openSslOutput
                int startIndex = 0;
                // If "issuer=" is missing, parsing starts at the beginning of the output.
                if (openSslOuput.Contains(START_OPEN_SSL_CRL_CA_OUTPUT))
                {
                    startIndex = openSslOuput.IndexOf(START_OPEN_SSL_CRL_CA_OUTPUT, StringComparison.InvariantCulture) + START_OPEN_SSL_CRL_CA_OUTPUT.Length;
                }

                // Get first CR+LF (\r\n) location after openSssouOutput
                var endIndex = 0;
                if (openSslOuput.Contains(CRLF))
                {
                    // endIndex is the length of the issuer value, from just after "issuer=" to the
                    // first CRLF after it. For example, "issuer=CN=ca\r\n" gives startIndex 7 and
                    // endIndex 5. A value of zero or less means no value was found.
                    endIndex = openSslOuput.IndexOf(CRLF, startIndex, StringComparison.InvariantCulture) - startIndex;
                }

                if (endIndex > 0)
                {
                    // CA is in between
                    string ca = openSslOuput.Substring(startIndex, endIndex);

                    // Remove space after comma
                    ca = NormalizedDistinguishedName(ca);

                    // Compare to expected
                    foreach (string dn in NormalizedDistinguishedName(caDistinguishedName).Split(NORMALIZED_SEPARATOR.ToCharArray()))
                    {
                        // Each normalized attribute of the expected DN must be one of the
                        // issuer's attributes. The order does not matter, and extra issuer
                        // attributes are accepted.
                        returnValue &= ca.Split(NORMALIZED_SEPARATOR.ToCharArray()).Contains(dn);
                    }

                    if (returnValue)
                    {
                        // Find lastUpdate date in between "lastUpdate=" and next carriage return
                        string lastUpdate = string.Empty;
                        if (openSslOuput.Contains(LAST_UPDATE))
                        {
                            lastUpdate = openSslOuput.Substring(openSslOuput.IndexOf(LAST_UPDATE, StringComparison.InvariantCulture) + LAST_UPDATE.Length);
                        }

                        if (lastUpdate.Contains(CRLF))
                        {
                            lastUpdate = lastUpdate.Remove(lastUpdate.IndexOf(CRLF, StringComparison.InvariantCulture));
                        }

                        // Find nextUpdate date in between "nextUpdate=" and next carriage return
                        string nextUpdate = string.Empty;
                        if (openSslOuput.Contains(NEXT_UPDATE))
                        {
                            nextUpdate = openSslOuput.Substring(openSslOuput.IndexOf(NEXT_UPDATE, StringComparison.InvariantCulture) + NEXT_UPDATE.Length);
                        }

                        if (nextUpdate.Contains(CRLF))
                        {
                            nextUpdate = nextUpdate.Remove(nextUpdate.IndexOf(CRLF, StringComparison.InvariantCulture));
                        }

                        // Check dates
                        DateTime lastUpdateDateTime;
                        DateTime nextUpdateDateTime;
                        // The dates follow the OpenSSL text form, such as "Mar  1 10:00:00 2030
                        // GMT": a day padded with a space is read through AllowInnerWhite.
                        if (DateTime.TryParseExact(lastUpdate, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowInnerWhite, out lastUpdateDateTime) &&
                            DateTime.TryParseExact(nextUpdate, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowInnerWhite, out nextUpdateDateTime))
                        {
                            lastUpdateDateTime = lastUpdateDateTime.ToUniversalTime();
                            nextUpdateDateTime = nextUpdateDateTime.ToUniversalTime();
                            DateTime utcNowDateTime = DateTime.UtcNow;
                            // The list is valid only strictly between lastUpdate and nextUpdate.
                            // Both ends are excluded.
                            returnValue = utcNowDateTime > lastUpdateDateTime && utcNowDateTime < nextUpdateDateTime;

                            if (!returnValue)
                            {
                                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Liste de révocation périmée ({0} - {1})", lastUpdateDateTime, nextUpdateDateTime), Severity.Failure);
                            }
                        }
                    }
                    else
                    {
                        Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("CA incorrecte ({0})", ca), Severity.Failure);
                    }
                }
                else
                {
                    returnValue = false;
                    Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("CA non extraite ({0})", openSslOuput), Severity.Failure);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Normalized Distinguished Name.
        /// </summary>
        /// <param name="distinguishedName">Distinguished Name to be normalized.</param>
        /// <returns>Normalized Distinguished Name.</returns>
        internal static string NormalizedDistinguishedName(string distinguishedName)
        {
            // The replacements run in order: ";" becomes ",", single spaces around "," and "=" are
            // removed, and "S=" becomes "ST=". For example, "CN = a; S=b" becomes "CN=a,ST=b".
            // Only one space on each side is removed.
            return distinguishedName.Replace(";", NORMALIZED_SEPARATOR)
                                    .Replace(" ,", NORMALIZED_SEPARATOR)
                                    .Replace(", ", NORMALIZED_SEPARATOR)
                                    .Replace(" =", "=")
                                    .Replace("= ", "=")
                                    .Replace("S=", "ST=");
        }

        /// <summary>
        /// Converts a certificate to another specified file format.
        /// </summary>
        /// <param name="fromCertificateFullFileName">Source certificate full file name.</param>
        /// <param name="toCertificateFullFileName">Destination certificate full file name.</param>
        /// <param name="toFormat">Destination format.</param>
        /// <returns><b>True</b> if convert succeeded, else <b>False</b>.</returns>
        internal static bool ConvertCertificateFileFormat(string fromCertificateFullFileName, string toCertificateFullFileName, FileFormat toFormat)
        {
            if (!File.Exists(fromCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} inexistant", fromCertificateFullFileName), Severity.Warning);
                return false;
            }

            string destinationFormat = PEM;
            switch (toFormat)
            {
                case FileFormat.Der:
                    destinationFormat = DER;
                    break;
                case FileFormat.Pem:
                    destinationFormat = PEM;
                    break;
            }

            // Copies source to destination
            // If source and destination format are the same, dhere is nothing else to do.
            try
            {
                // The source is copied first, so when source and target formats match, the copy is
                // the result. The conversion below then writes over it.
                File.Copy(fromCertificateFullFileName, toCertificateFullFileName, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Problème de copie ({0})", ex.StackTrace), Severity.Warning);
            }
            
            // If destination is different from pem
            if (destinationFormat != PEM)
            {
                // This branch reads the source as PEM and writes DER.
                string arguments = string.Format("x509 -in \"{0}\" -inform PEM -out \"{1}\" -outform \"{2}\"", fromCertificateFullFileName, toCertificateFullFileName, destinationFormat);
                ProcessLauncher.ProcessAction(UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
            }

            // If destination is different from der
            if (destinationFormat != DER)
            {
                // This branch reads the source as DER and writes PEM.
                string arguments = string.Format("x509 -in \"{0}\" -inform DER -out \"{1}\" -outform \"{2}\"", fromCertificateFullFileName, toCertificateFullFileName, destinationFormat);
                ProcessLauncher.ProcessAction(UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
            }

            // Success only means the target file exists, and OpenSSL's result is not checked.
            if (!File.Exists(toCertificateFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} inexistant", toCertificateFullFileName), Severity.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts a certificate revocation :ist to another specified file format.
        /// </summary>
        /// <param name="fromCrlFullFileName">Source crl full file name.</param>
        /// <param name="toCrlFullFileName">Destination crl full file name.</param>
        /// <param name="toFormat">Destination format.</param>
        /// <returns><b>True</b> if convert succeeded, else <b>False</b>.</returns>
        internal static bool ConvertCrlFileFormat(string fromCrlFullFileName, string toCrlFullFileName, FileFormat toFormat)
        {
            if (!File.Exists(fromCrlFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} inexistant", fromCrlFullFileName), Severity.Warning);
                return false;
            }

            string destinationFormat = PEM;
            switch (toFormat)
            {
                case FileFormat.Der:
                    destinationFormat = DER;
                    break;
                case FileFormat.Pem:
                    destinationFormat = PEM;
                    break;
            }

            // Copies source to destination
            // If source and destination format are the same, there is nothing else to do.
            try
            {
                // As for certificates, the plain copy stands when the formats match, and otherwise
                // the conversion writes over it.
                File.Copy(fromCrlFullFileName, toCrlFullFileName, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Problème de copie ({0})", ex.StackTrace), Severity.Warning);
            }

            // If destination is different from pem
            if (destinationFormat != PEM)
            {
                string arguments = string.Format("crl -in \"{0}\" -inform PEM -out \"{1}\" -outform \"{2}\"", fromCrlFullFileName, toCrlFullFileName, destinationFormat);
                ProcessLauncher.ProcessAction(UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
            }

            // If destination is different from der
            if (destinationFormat != DER)
            {
                string arguments = string.Format("crl -in \"{0}\" -inform DER -out \"{1}\" -outform \"{2}\"", fromCrlFullFileName, toCrlFullFileName, destinationFormat);
                ProcessLauncher.ProcessAction(UranusEnvironment.GetApplicationProgramTempFolder(), OpenSslExecutableFullFileName, arguments, EnvironmentVariables);
            }

            // Success only means the target file exists.
            if (!File.Exists(toCrlFullFileName))
            {
                Log.Write(MethodBase.GetCurrentMethod().Name, string.Format("Fichier {0} inexistant", toCrlFullFileName), Severity.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any other value keeps the default format, PEM.
        /// </summary>
        internal enum FileFormat
        {
            Der = 0,
            Pem = 1
        }
    }
}
