/*
 * Drives a certificate tool for a Windows device: it writes a certificate signing request with a
 * new key, imports product, intermediate and CA certificates and a revocation list into the
 * CurrentUser and/or LocalMachine stores, can bind the product certificate in IIS, and can restart
 * services afterwards. The constructor loads an XML settings file, fills the display properties
 * from it and saves it back. After that, each successful operation stores its date or subject data
 * in that file. The caller supplies three delegates for the save, open and message dialogs. When
 * one is null, that dialog is skipped, and a skipped file dialog counts as a cancel. Every public
 * operation returns an empty string on cancel or failure and a resource-formatted text on success;
 * the same text is also kept in the matching property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using Galdabex.Uranus.Application.DeviceCertificate.Infrastructure.Extension;
using Galdabex.Uranus.Framework.Environment;
using Galdabex.Uranus.Framework.Infrastructure;
using Galdabex.Uranus.Framework.Logger;
using Galdabex.Uranus.Framework.Security;

namespace Galdabex.Uranus.Application.DeviceCertificate.Infrastructure
{
    /// <summary>
    /// The constructor loads m_Config, and every public operation reads or writes it afterwards, so
    /// the instance only works once it has been fully constructed.
    /// </summary>
    public class CertificateFacade
    {
        /// <summary>
        /// Site identifier passed to Iis.CreateLink for every port bound during a product
        /// certificate import.
        /// </summary>
        private const int SITE_ID = 1;
        /// <summary>
        /// Port used when the caller passes a null or empty port string to
        /// ImportProductCertificate.
        /// </summary>
        private const int PORT = 443;
        /// <summary>
        /// Appended after the common name and an underscore, so a common name "dev" gives
        /// "dev_key.pk8" in the application app-data folder.
        /// </summary>
        private const string EXTENSION_KEY_NAMING = "key.pk8";
        /// <summary>
        /// File name joined to the program data folder by both LoadConfig and SaveConfig, so reads
        /// and writes always target the same file.
        /// </summary>
        private const string SETTINGS_FILE_NAME = "CertificateSettings.xml";
        /// <summary>
        /// DNS name appended to the alternative-name list when ExportPreCertificat is called with
        /// addSynchroDns set.
        /// </summary>
        private const string MNGT_SYNCHRO = "mngt.Synchronization";
        
        /// <summary>
        /// Cleared at the start of each export and set to the resource success message only when
        /// the CSR was written.
        /// </summary>
        public String ExportCsrResult { get; set; }

        /// <summary>
        /// Each Import…Date property holds the formatted "imported" label text; it is filled from
        /// the settings at construction, cleared at the start of its import and set again only on
        /// success.
        /// </summary>
        public String ImportProductCertificateDate { get; set; }
        public String ImportIntermediate2CertificateDate { get; set; }
        public String ImportIntermediate1CertificateDate { get; set; }
        public String ImportCaCertificateDate { get; set; }
        public String ImportCrlDate { get; set; }

        /// <summary>
        /// These are copied from the settings once, in the constructor; ExportPreCertificat writes
        /// new subject values to the settings but does not refresh these properties.
        /// </summary>
        public String State { get; set; }
        public String City { get; set; }
        public String Organization { get; set; }
        public String OrganizationUnit { get; set; }
        public String SerialNumber { get; set; }

        /// <summary>
        /// Loaded by the constructor, changed by every successful operation and written back
        /// through SaveConfig right after each change.
        /// </summary>
        private SettingsConfiguration m_Config;

        /// <summary>
        /// Returns the chosen path; ExportPreCertificat treats only a null result as a cancel.
        /// </summary>
        public delegate String ShowSaveFileDialogDelegate(string filter, string initialDirectory, string defaultFileName = "", string defaultExt = "");
        public ShowSaveFileDialogDelegate ShowSaveFileDialogCallback;

        /// <summary>
        /// Returns the chosen path; the import methods treat both null and an empty string as a
        /// cancel.
        /// </summary>
        public delegate String ShowOpenFileDialogDelegate(string filter, string initialDirectory, string defaultFileName = "", string defaultExt = "");
        public ShowOpenFileDialogDelegate ShowOpenFileDialogCallback;

        /// <summary>
        /// Reached only through ShowDialogBox, which always supplies the same title.
        /// </summary>
        public delegate void ShowOkDialogDelegate(string title, string message);
        public ShowOkDialogDelegate ShowOkDialogCallback;

        /// <summary>
        /// Constructeur de la facade
        /// </summary>
        /// <param name="commonName">Nom commun du certificat</param>
        /// <param name="currentUser">Banque de certificat CurrentUser</param>
        /// <param name="localMachine">Banque de certificat LocalMachine</param>
        /// <param name="okDialog">Action sur dialogue (ok)</param>
        /// <param name="openFileDialog">Action sur ouverture fichier</param>
        /// <param name="saveFileDialog">Action sur sauvegarde fichier</param>
        public CertificateFacade(string commonName, bool currentUser, bool localMachine, ShowOkDialogDelegate okDialog, ShowOpenFileDialogDelegate openFileDialog, ShowSaveFileDialogDelegate saveFileDialog)
        {
            // Runs before the callbacks are attached. It reads the settings file and also writes
            // it back, so constructing the facade can create or rewrite that file.
            UpdateModelFromConfig(commonName, currentUser, localMachine);

            // Adding to a null delegate field gives the added delegate itself; a null argument
            // leaves the field null, and the matching dialog is then silently skipped.
            ShowOkDialogCallback += okDialog;
            ShowOpenFileDialogCallback += openFileDialog;
            ShowSaveFileDialogCallback += saveFileDialog;
        }

        /// <summary>
        /// Builds the alternative-name list, asks for a target path, and generates the request with
        /// an ECC or RSA key. Only after that succeeds does it save the subject fields and a new
        /// serial number to the settings.
        /// </summary>
        public String ExportPreCertificat(string commonName, KeyAlgorithm keyAlgorithm, string keyLength, string usage, string extendedUsage, bool altNames, bool addSynchroDns, string state, string city, string orga, string orgaUnit)
        {
            // Reset first so that every early return leaves it empty.
            ExportCsrResult = string.Empty;
            var dnsList = new List<string>();
            if (altNames)
            {
                // Turning on altNames replaces the empty list with the default list. The
                // synchronization name below is then appended to whichever list is in use.
                dnsList = Ip.DnsDefaultList();
            }
            if (addSynchroDns)
            {
                dnsList.Add(MNGT_SYNCHRO);
            }

            // Stays null when no save callback is attached, which the check below treats as a
            // cancel.
            string fileName = null;
            if (ShowSaveFileDialogCallback != null)
            {
                // Proposes the common name plus ".csr" as the file name, e.g. "dev.csr".
                fileName = ShowSaveFileDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ExportPreCertificat_File_Type, UranusEnvironment.GetFileDialogFolder(), "" + commonName + ".csr", "");
            }

            // Only null is a cancel here; an empty path is passed on to the export call.
            if (fileName == null)
            {
                return string.Empty;
            }

            string keyFile = Path.Combine(UranusEnvironment.GetApplicationProgramAppDataFolder(), string.Format("{0}_{1}", commonName, EXTENSION_KEY_NAMING));
            // A fresh GUID on each export; it reaches the settings only if the export succeeds,
            // and ImportProductCertificate later reads it back from there.
            string serialNumber = Guid.NewGuid().ToString();

            bool isExported = false;
            // Any algorithm other than ECC or RSA leaves isExported false, so it is logged below
            // and then takes the failure path with an error dialog.
            if (keyAlgorithm == KeyAlgorithm.ECC)
            {
                isExported = CertificateManager.ExportApplicationEccCsrCng(commonName, fileName, usage, extendedUsage, dnsList, state, city, orga, orgaUnit, serialNumber);
            }
            else if (keyAlgorithm == KeyAlgorithm.RSA)
            {
                int keyLengthBits;
                // A parse failure leaves 0. Only exactly 0 is replaced by 4096: "2048" gives 2048,
                // while "" or "abc" gives 0 and then 4096.
                Int32.TryParse(keyLength, out keyLengthBits);
                if (keyLengthBits == 0)
                {
                    keyLengthBits = 4096;
                }

                isExported = CertificateManager.ExportApplicationRsaCsrCng(commonName, fileName, keyLengthBits, usage, extendedUsage, dnsList, state, city, orga, orgaUnit, serialNumber);
            }
            else
            {
                Log.Write("ExportPreCertificat", string.Format("Algorithme ({0}) non géré", keyAlgorithm.ToString()), Severity.WARNING);
            }

            // On failure the settings are not touched, so the serial number from the previous
            // successful export stays in effect.
            if (!isExported)
            {
                Log.Write("CertificateFacade", "ExportPreCertificat : Impossible de créer le pré-certificat", Severity.WARNING);
                ShowDialogBox(Properties.Resources.CertificateToolWindow_ExportPreCertificat_ExportError);
                return string.Empty;
            }

            // Saved only after a successful export, so the settings always describe the last
            // request that was actually written.
            m_Config.ProductCertificateState = state;
            m_Config.ProductCertificateCity = city;
            m_Config.ProductCertificateOrganization = orga;
            m_Config.ProductCertificateOrganizationalUnit = orgaUnit;
            m_Config.ProductSerialNumber = serialNumber;

            SaveConfig();

            ExportCsrResult = Properties.Resources.CertificateToolWindow_ExportPreCertificat_Result;

            return ExportCsrResult;
        }

        /// <summary>
        /// Importe le certificat produit dans les banques CurrentUser et/ou LocalMachine
        /// </summary>
        /// <param name="commonName">Nom commun du certificat</param>
        /// <param name="currentUser">Banque de certificat CurrentUser</param>
        /// <param name="localMachine">Banque de certificat LocalMachine</param>
        /// <param name="exportable">Indique si la clé privé du certificat est exportable</param>
        /// <param name="registerIis">Indique si le certificat doit être enregistré dans IIS ou non</param>
        /// <param name="serviceGroups">Groupe de service à redémarrer, null si aucun</param>
        /// <returns>Retourne la date d'import si l'import s'est bien déroulé. "" sinon.</returns>
        public String ImportProductCertificate(string commonName, bool currentUser, bool localMachine, bool exportable, bool registerIis, string iisPorts, List<string> serviceGroups)
        {
            string fileName = null;

            // The administrator check comes before any file dialog, so a non-elevated user is
            // stopped without being asked for a file.
            if (!IsAdministrator())
            {
                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportProductCertificate_AdministratorNeeded);
                return string.Empty;
            }

            if (ShowOpenFileDialogCallback != null)
            {
                // Suggests ".crt" as the default extension; ".cer" is also accepted below.
                fileName = ShowOpenFileDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ImportProductCertificate_File_Type, UranusEnvironment.GetFileDialogFolder(), string.Empty, ".crt");
            }

            if (fileName == null || fileName.Equals(""))
            {
                return string.Empty;
            }

            // The comparison is ordinal and case-sensitive, so a file ending in ".CRT" is
            // rejected.
            if (!Path.GetExtension(fileName).Equals(".crt") && !Path.GetExtension(fileName).Equals(".cer"))
            {
                Log.Write("Extension non valide", "ImportProductCertificate : L'extension du fichier doit être en « .crt ou .cer ». Ext=\"" + Path.GetExtension(fileName) + "\"", Severity.WARNING);

                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportProductCertificate_WrongExtensionError);
                return string.Empty;
            }

            // Cleared before any store is changed, so a failure in either store or in IIS leaves
            // it empty.
            ImportProductCertificateDate = string.Empty;

            string id = string.Empty;
            // Comes from the last successful ExportPreCertificat, or from whatever the settings
            // file already held.
            string serialNumber = m_Config.ProductSerialNumber;

            // CurrentUser is handled before LocalMachine; when both flags are set, both stores
            // receive the certificate and id ends up holding the LocalMachine result.
            if (currentUser)
            {
                // The existing certificate is looked up before the import, so it can be removed
                // only after the new one is in place; a failed import leaves the old one
                // untouched.
                var oldCert = CertificateManager.GetApplicationCertificate(CertificateBank.CurrentUser, commonName);
                // Unlike the LocalMachine call below, this call passes !localMachine as an extra
                // argument.
                id = CertificateManager.ImportApplicationCertificateCng(commonName, CertificateBank.CurrentUser, fileName, exportable, commonName, !localMachine, serialNumber);

                // An empty id means the import failed; the method then returns before reaching the
                // LocalMachine store.
                if (id.Equals(""))
                {
                    Log.Write("CertificateFacade", "ImportProductCertificate : Impossible d'importer le certificat", Severity.WARNING);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportProductCertificate_ImportError);
                    return string.Empty;
                }

                if (oldCert != null)
                {
                    CertificateManager.RemoveApplicationCertificate(CertificateBank.CurrentUser, CertificateManager.FieldType.Thumbprint, oldCert.Thumbprint);
                    Log.Write("CertificateFacade", string.Format("ImportProductCertificate : Suppression du certificat précédent de la banque Windows CurrentUser <{0}>", oldCert.Thumbprint), Severity.INFORMATION);
                }
            }

            // Runs only if the CurrentUser step succeeded or was not requested.
            if (localMachine)
            {
                var oldCert = CertificateManager.GetApplicationCertificate(CertificateBank.LocalMachine, commonName);
                id = CertificateManager.ImportApplicationCertificateCng(commonName, CertificateBank.LocalMachine, fileName, exportable, commonName, serialNumber);

                if (id.Equals(""))
                {
                    Log.Write("CertificateFacade", "ImportProductCertificate : Impossible d'importer le certificat", Severity.WARNING);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportProductCertificate_ImportError);
                    return string.Empty;
                }

                if (oldCert != null)
                {
                    CertificateManager.RemoveApplicationCertificate(CertificateBank.LocalMachine, CertificateManager.FieldType.Thumbprint, oldCert.Thumbprint);
                    Log.Write("CertificateFacade", string.Format("ImportProductCertificate : Suppression du certificat précédent de la banque Windows LocalMachine <{0}>", oldCert.Thumbprint), Severity.INFORMATION);
                }
            }

            // The date is recorded and saved before the IIS and service steps, so a later IIS
            // failure returns empty while the date stays in the settings and in
            // ImportProductCertificateDate.
            m_Config.ImportProductCertificateDateSpecified = true;
            m_Config.ImportProductCertificateDate = DateTime.Today;

            SaveConfig();

            ImportProductCertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                         DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));
            Log.Write("CertificateFacade", "ImportProductCertificate : Certificat produit \"" + id + "\" importé.", Severity.COMMENT);

            if (registerIis)
            {
                Iis iis = new Iis();
                // The binding always uses the LocalMachine certificate; if only CurrentUser was
                // imported and LocalMachine holds none, cert is null and every numeric port fails.
                var cert = CertificateManager.GetApplicationCertificate(CertificateBank.LocalMachine, commonName);

                // Example: null or "" becomes "443". " 443, 8443" loses its spaces and splits into
                // "443" and "8443".
                if (string.IsNullOrEmpty(iisPorts))
                {
                    iisPorts = PORT.ToString();
                }
                iisPorts = iisPorts.Replace(" ", "");
                List<string> listPorts = new List<string>();

                // A string of spaces is not empty above but becomes "" after Replace, so no port
                // is added and nothing is bound.
                if (!string.IsNullOrEmpty(iisPorts))
                {
                    listPorts.AddRange(iisPorts.Split(','));
                }

                int port;
                foreach (string p in listPorts)
                {
                    // Entries that do not parse as integers, such as "abc" or the empty piece
                    // after a trailing comma, are skipped without any message.
                    if (int.TryParse(p, out port))
                    {
                        // Stops at the first port that cannot be bound and returns empty; bindings
                        // already made for earlier ports remain.
                        if (cert == null || !iis.CreateLink(cert.GetCertHash(), SITE_ID, port, true))
                        {
                            Log.Write("CertificateFacade", "ImportProductCertificate : Impossible d'enregistrer le certificat dans IIS", Severity.WARNING);
                            ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportProductCertificate_ImportError);
                            return string.Empty;
                        }
                    }
                }

            }

            // Services are reached only when the IIS step succeeded or was skipped. They restart
            // one after another, and RestartService swallows its own errors, so one failing
            // service does not stop the rest.
            if (serviceGroups != null && serviceGroups.Count > 0)
            {
                foreach (string service in serviceGroups)
                {
                    RestartService(service);
                }
            }

            return ImportProductCertificateDate;
        }

        /// <summary>
        /// Importe le certificat intermédiaire 2 dans les banques CurrentUser et/ou LocalMachine
        /// </summary>
        /// <param name="currentUser">Banque de certificat CurrentUser</param>
        /// <param name="localMachine">Banque de certificat LocalMachine</param>
        /// <returns>Retourne la date d'import si l'import s'est bien déroulé. "" sinon.</returns>
        public String ImportIntermediate2Certificate(bool currentUser, bool localMachine)
        {
            string fileName = null;

            // Uses the CA resource texts for both intermediate levels; only the success log line
            // and the config field differ from ImportIntermediate1Certificate.
            if (!IsAdministrator())
            {
                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_AdministratorNeeded);
                return string.Empty;
            }

            if (ShowOpenFileDialogCallback != null)
            {
                fileName = ShowOpenFileDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ImportCa_File_Type, UranusEnvironment.GetFileDialogFolder(), string.Empty, ".crt");
            }

            if (fileName == null || fileName.Equals(""))
            {
                return string.Empty;
            }

            if (!Path.GetExtension(fileName).Equals(".crt") && !Path.GetExtension(fileName).Equals(".cer"))
            {
                Log.Write("Extension non valide", "ImportIntermediate2Certificate : L'extension du fichier doit être en « .crt ou .cer ». Ext=\"" + Path.GetExtension(fileName) + "\"", Severity.WARNING);

                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_WrongExtensionError);
                return string.Empty;
            }

            ImportIntermediate2CertificateDate = string.Empty;

            string id = string.Empty;

            // Unlike the product import, CurrentUser is used only when LocalMachine is not
            // selected; with both flags set, only the LocalMachine store receives the certificate.
            if (currentUser && !localMachine)
            {
                // A null or empty id is treated as failure.
                id = CertificateManager.ImportIntermediateAuthorityCertificate(CertificateBank.CurrentUser, fileName, CertificateManager.FieldType.SerialNumber);

                if (string.IsNullOrEmpty(id))
                {
                    Log.Write("CertificateFacade", "ImportIntermediate2Certificate : Impossible d'importer le certificat", Severity.COMMENT);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportIntermediateCertificate_ImportError);
                    return string.Empty;
                }
            }

            // With neither flag set, no store is changed, yet the date below is still recorded.
            if (localMachine)
            {
                id = CertificateManager.ImportIntermediateAuthorityCertificate(CertificateBank.LocalMachine, fileName, CertificateManager.FieldType.SerialNumber);

                if (string.IsNullOrEmpty(id))
                {
                    Log.Write("CertificateFacade", "ImportIntermediate2Certificate : Impossible d'importer le certificat", Severity.COMMENT);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportIntermediateCertificate_ImportError);
                    return string.Empty;
                }
            }

            // Recorded and saved only after the selected store accepted the certificate.
            m_Config.ImportIntermediate2CertificateDate = DateTime.Today;
            m_Config.ImportIntermediate2CertificateDateSpecified = true;
            SaveConfig();

            ImportIntermediate2CertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                               DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));
            Log.Write("CertificateFacade", "ImportIntermediate2Certificate : Certificat Intermediaire 2 \"" + id + "\" importé.", Severity.COMMENT);

            return ImportIntermediate2CertificateDate;
        }

        /// <summary>
        /// Importe le certificat intermédiaire 1 dans les banques CurrentUser et/ou LocalMachine
        /// </summary>
        /// <param name="currentUser">Banque de certificat CurrentUser</param>
        /// <param name="localMachine">Banque de certificat LocalMachine</param>
        /// <returns>Retourne la date d'import si l'import s'est bien déroulé. "" sinon.</returns>
        public String ImportIntermediate1Certificate(bool currentUser, bool localMachine)
        {
            string fileName = null;

            if (!IsAdministrator())
            {
                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_AdministratorNeeded);
                return string.Empty;
            }

            if (ShowOpenFileDialogCallback != null)
            {
                fileName = ShowOpenFileDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ImportCa_File_Type, UranusEnvironment.GetFileDialogFolder(), string.Empty, ".crt");
            }

            if (fileName == null || fileName.Equals(""))
            {
                return string.Empty;
            }

            if (!Path.GetExtension(fileName).Equals(".crt") && !Path.GetExtension(fileName).Equals(".cer"))
            {
                Log.Write("Extension non valide", "ImportIntermediate1Certificate : L'extension du fichier doit être en « .crt ou .cer ». Ext=\"" + Path.GetExtension(fileName) + "\"", Severity.WARNING);

                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_WrongExtensionError);
                return string.Empty;
            }

            ImportIntermediate1CertificateDate = string.Empty;

            string id = string.Empty;

            // Same store rule as the intermediate 2 import: CurrentUser only when LocalMachine is
            // off.
            if (currentUser && !localMachine)
            {
                id = CertificateManager.ImportIntermediateAuthorityCertificate(CertificateBank.CurrentUser, fileName, CertificateManager.FieldType.SerialNumber);

                if (string.IsNullOrEmpty(id))
                {
                    Log.Write("CertificateFacade", "ImportIntermediate1Certificate : Impossible d'importer le certificat", Severity.COMMENT);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportIntermediateCertificate_ImportError);
                    return string.Empty;
                }
            }

            if (localMachine)
            {
                // Same call as for intermediate 2; the two methods differ only in the settings
                // field and property they update.
                id = CertificateManager.ImportIntermediateAuthorityCertificate(CertificateBank.LocalMachine, fileName, CertificateManager.FieldType.SerialNumber);

                if (string.IsNullOrEmpty(id))
                {
                    Log.Write("CertificateFacade", "ImportIntermediate1Certificate : Impossible d'importer le certificat", Severity.COMMENT);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportIntermediateCertificate_ImportError);
                    return string.Empty;
                }
            }

            // Saved right away so the label survives a restart.
            m_Config.ImportIntermediate1CertificateDate = DateTime.Today;
            m_Config.ImportIntermediate1CertificateDateSpecified = true;

            SaveConfig();

            ImportIntermediate1CertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                               DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));
            Log.Write("CertificateFacade", "ImportIntermediate1Certificate : Certificat Intermediaire 1 \"" + id + "\" importé.", Severity.COMMENT);

            return ImportIntermediate1CertificateDate;
        }

        /// <summary>
        /// Importe le certificat CA dans les banques CurrentUser et/ou LocalMachine
        /// </summary>
        /// <param name="currentUser">Banque de certificat CurrentUser</param>
        /// <param name="localMachine">Banque de certificat LocalMachine</param>
        /// <returns>Retourne la date d'import si l'import s'est bien déroulé. "" sinon.</returns>
        public String ImportCaCertificate(bool currentUser, bool localMachine)
        {
            string fileName = null;

            if (!IsAdministrator())
            {
                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_AdministratorNeeded);
                return string.Empty;
            }

            if (ShowOpenFileDialogCallback != null)
            {
                fileName = ShowOpenFileDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ImportCa_File_Type, UranusEnvironment.GetFileDialogFolder(), string.Empty, ".crt");
            }

            if (fileName == null || fileName.Equals(""))
            {
                return string.Empty;
            }

            if (!Path.GetExtension(fileName).Equals(".crt") && !Path.GetExtension(fileName).Equals(".cer"))
            {
                Log.Write("Extension non valide", "ImportCaCertificate : L'extension du fichier doit être en « .crt ou .cer ». Ext=\"" + Path.GetExtension(fileName) + "\"", Severity.WARNING);

                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_WrongExtensionError);
                return string.Empty;
            }

            ImportCaCertificateDate = string.Empty;

            string id = string.Empty;

            // Same store rule as the intermediate imports, but it calls ImportAuthorityCertificate
            // instead of the intermediate variant.
            if (currentUser && !localMachine)
            {
                id = CertificateManager.ImportAuthorityCertificate(CertificateBank.CurrentUser, fileName, CertificateManager.FieldType.SerialNumber);

                if (string.IsNullOrEmpty(id))
                {
                    Log.Write("CertificateFacade", "ImportCaCertificate : Impossible d'importer le certificat", Severity.COMMENT);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_ImportError);
                    return string.Empty;
                }
            }

            if (localMachine)
            {
                id = CertificateManager.ImportAuthorityCertificate(CertificateBank.LocalMachine, fileName, CertificateManager.FieldType.SerialNumber);

                if (string.IsNullOrEmpty(id))
                {
                    Log.Write("CertificateFacade", "ImportCaCertificate : Impossible d'importer le certificat", Severity.COMMENT);
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCaCertificate_ImportError);
                    return string.Empty;
                }
            }

            // Once set, this date overrides the store-based detection in UpdateModelFromConfig on
            // later runs.
            m_Config.ImportCaCertificateDate = DateTime.Today;
            m_Config.ImportCaCertificateDateSpecified = true;

            SaveConfig();

            ImportCaCertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import, 
                                                    DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));
            Log.Write("CertificateFacade", "ImportCaCertificate : Certificat CA \"" + id + "\" importé.", Severity.COMMENT);

            return ImportCaCertificateDate;
        }

        /// <summary>
        /// Importe la liste de certificats révoqués dans les banques CurrentUser et/ou LocalMachine
        /// </summary>
        /// <param name="commonName">Nom commun du certificat</param>
        /// <param name="currentUser">Banque de certificat CurrentUser</param>
        /// <param name="localMachine">Banque de certificat LocalMachine</param>
        /// <returns>Retourne la date d'import si l'import s'est bien déroulé. "" sinon.</returns>
        public String ImportCrl(string commonName, bool currentUser, bool localMachine)
        {
            string fileName = null;

            if (!IsAdministrator())
            {
                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCrl_AdministratorNeeded);
                return string.Empty;
            }

            if (ShowOpenFileDialogCallback != null)
            {
                fileName = ShowOpenFileDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ImportCrl_File_Type, UranusEnvironment.GetFileDialogFolder(), string.Empty, ".crl");
            }

            if (fileName == null || fileName.Equals(""))
            {
                return string.Empty;
            }
            // Only the exact lower-case ".crl" extension is accepted.
            if (!Path.GetExtension(fileName).Equals(".crl"))
            {
                Log.Write("Extension non valide", "ImportCrl : L'extension du fichier doit être en « .crl ». Ext=\"" + Path.GetExtension(fileName) + "\"", Severity.WARNING);

                ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCrl_WrongExtensionError);
                return string.Empty;
            }

            ImportCrlDate = string.Empty;
            string subjectName;
            string rootName;
  
            // The list is imported against the authority of the installed product certificate, so
            // the product certificate must already be in the selected store; otherwise the method
            // fails with an error dialog.
            if (currentUser && !localMachine)
            {
                var productCert = CertificateManager.GetApplicationCertificate(CertificateBank.CurrentUser, commonName);
                if (productCert == null)
                {
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCrl_ImportError);
                    return string.Empty;
                }
                // The subject name is normalized before it is used to find the root authority name
                // for the list.
                subjectName = CertificateManager.GetNormalizedDistinguishedName(productCert.SubjectName.Name);
                rootName = CertificateManager.GetApplicationCertificateRootAuthorityName(CertificateBank.CurrentUser, CertificateManager.FieldType.SubjectName, subjectName);

                if (!CertificateManager.ImportAuthorityRevokedCertificateList(CertificateBank.CurrentUser, fileName, rootName))
                {
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCrl_ImportError);
                    return string.Empty;
                }
            }

            // Same store rule as the certificate imports; failures on this path show a dialog
            // without a log entry.
            if (localMachine)
            {
                var productCert = CertificateManager.GetApplicationCertificate(CertificateBank.LocalMachine, commonName);
                if (productCert == null)
                {
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCrl_ImportError);
                    return string.Empty;
                }
                subjectName = CertificateManager.GetNormalizedDistinguishedName(productCert.SubjectName.Name);
                rootName = CertificateManager.GetApplicationCertificateRootAuthorityName(CertificateBank.LocalMachine, CertificateManager.FieldType.SubjectName, subjectName);

                if (!CertificateManager.ImportAuthorityRevokedCertificateList(CertificateBank.LocalMachine, fileName, rootName))
                {
                    ShowDialogBox(Properties.Resources.CertificateToolWindow_ImportCrl_ImportError);
                    return string.Empty;
                }
            }

            // Recorded only after every selected store accepted the list.
            m_Config.ImportCrlDate = DateTime.Today;
            m_Config.ImportCrlDateSpecified = true;
            SaveConfig();

            ImportCrlDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                          DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));

            return ImportCrlDate;
        }

        /// <summary>
        /// Every error message uses the same title resource, including export errors; with no
        /// callback attached, the message is dropped and the caller still returns empty.
        /// </summary>
        private void ShowDialogBox(string message)
        {
            if (ShowOkDialogCallback != null)
            {
                ShowOkDialogCallback.Invoke(Properties.Resources.CertificateToolWindow_ImportCrl_TitleError, message);
            }
        }

        /// <summary>
        /// Picks a single store for detection, preferring CurrentUser when both flags are set; with
        /// neither flag, CertificateBank.Unknown is passed to the store lookups.
        /// </summary>
        private void UpdateModelFromConfig(string commonName, bool currentUser, bool localMachine)
        {
            CertificateBank bank = CertificateBank.Unknown;
            if (currentUser)
            {
                bank = CertificateBank.CurrentUser;
            }
            else if (localMachine)
            {
                bank = CertificateBank.LocalMachine;
            }

            // Must run first; every step below reads or writes m_Config.
            LoadConfig();

            if (m_Config.ImportProductCertificateDateSpecified)
            {
                ImportProductCertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                             DateTimeExtensionUtil.FormatShortDateWithCultureRegion(m_Config.ImportProductCertificateDate));
            }
            else
            {
                // If no product import date was recorded but the certificate is already in the
                // store, today is recorded as its import date and shown.
                if (CertificateManager.IsApplicationCertificateInStore(bank, commonName))
                {
                    ImportProductCertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                                 DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));

                    m_Config.ImportProductCertificateDateSpecified = true;
                    m_Config.ImportProductCertificateDate = DateTime.Today;
                }
            }

            // The intermediate and revocation-list dates come only from the settings; unlike the
            // product and CA dates, they are never detected from a store.
            if (m_Config.ImportIntermediate2CertificateDateSpecified)
            {
                ImportIntermediate2CertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                                   DateTimeExtensionUtil.FormatShortDateWithCultureRegion(m_Config.ImportIntermediate2CertificateDate));
            }

            if (m_Config.ImportIntermediate1CertificateDateSpecified)
            {
                ImportIntermediate1CertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                                   DateTimeExtensionUtil.FormatShortDateWithCultureRegion(m_Config.ImportIntermediate1CertificateDate));
            }

            if (m_Config.ImportCaCertificateDateSpecified)
            {
                ImportCaCertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                DateTimeExtensionUtil.FormatShortDateWithCultureRegion(m_Config.ImportCaCertificateDate));
            }
            else
            {
                // The CA counts as imported only when the product certificate names an authority
                // and that authority is present in the same store.
                string caName = CertificateManager.GetApplicationCertificateAuthorityName(bank, commonName);
                if (!String.IsNullOrEmpty(caName) && CertificateManager.IsAuthorityCertificateInStore(bank, caName))
                {
                    ImportCaCertificateDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                                            DateTimeExtensionUtil.FormatShortDateWithCultureRegion(DateTime.Today));

                    m_Config.ImportCaCertificateDateSpecified = true;
                    m_Config.ImportCaCertificateDate = DateTime.Today;
                }
            }

            if (m_Config.ImportCrlDateSpecified)
            {
                ImportCrlDate = string.Format(Properties.Resources.CertificateToolWindow_Label_Content_Import,
                                              DateTimeExtensionUtil.FormatShortDateWithCultureRegion(m_Config.ImportCrlDate));
            }

            // Subject fields and serial number come from the last successful export stored in the
            // settings.
            State = m_Config.ProductCertificateState;
            City = m_Config.ProductCertificateCity;
            Organization = m_Config.ProductCertificateOrganization;
            OrganizationUnit = m_Config.ProductCertificateOrganizationalUnit;
            SerialNumber = m_Config.ProductSerialNumber;

            // Saves any dates detected above, so the next run reads them from the file and keeps
            // showing the first detection date instead of the current day.
            SaveConfig();
        }

        private void LoadConfig()
        {
            // Uses the program data folder, whereas the key path in ExportPreCertificat is built
            // under the application app-data folder.
            string path = Path.Combine(UranusEnvironment.GetApplicationProgramDataFolder(), SETTINGS_FILE_NAME);
            m_Config = SettingsConfiguration.Deserialize(path);
        }

        private void SaveConfig()
        {
            string path = Path.Combine(UranusEnvironment.GetApplicationProgramDataFolder(), SETTINGS_FILE_NAME);
            // Rewrites the whole settings object after each change.
            SettingsConfiguration.Serialize(m_Config, path);
        }

        private bool IsAdministrator()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);

            // Checks the current process token; under UAC, a non-elevated administrator account
            // fails this check.
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The argument is used as the service name. If the service is running, it is stopped and
        /// then started again; a stopped service is only started.
        /// </summary>
        private void RestartService(string serviceExe)
        {
            try
            {
                Log.Write("RestartService", string.Format("Service {0} Initialize()", serviceExe), Severity.INFORMATION);
                ServiceController service = new ServiceController(serviceExe);
                // Refresh fetches the current status before it is tested.
                service.Refresh();

                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    // Waits up to 30 seconds for the stop. On timeout an exception is thrown and
                    // caught below, so the service is not started.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    Log.Write("RestartService", string.Format("Service {0} Stop Service", serviceExe), Severity.INFORMATION);
                }

                // WaitForStatus refreshes Status, so a service that just stopped is seen as
                // Stopped here. Other states, such as a pending or paused service, are left alone.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    // Returns without waiting for the service to reach Running.
                    service.Start();
                    Log.Write("RestartService", string.Format("Service {0} Start Service", serviceExe), Severity.INFORMATION);
                }
            }
            catch (Exception e)
            {
                // Errors such as an unknown service name or the stop timeout are logged here and
                // not rethrown, so the caller goes on with the next service.
                Log.Write(string.Format("RestartService Service {0}", serviceExe), e);
            }
        }
    }
}
