using System;
using System.IO;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel;
using System.Configuration;
using System.Xml.Linq;
using System.Security.AccessControl;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Galdabex.Lansario.Application.Cooperate.ConfigurationManager;
using Galdabex.Lansario.Application.Cooperate.OpcUaManager;
using Microsoft.Win32;
using Galdabex.Lansario.Framework.Logger;
using Galdabex.Lansario.Application.Kernel.Kernel.Business.Manager;

namespace Galdabex.Lansario.Kernel.Business
{
    /// <summary>
    /// Description : WorkerService
    /// </summary>
    public sealed partial class WorkerService
    {
        /// <summary>
        /// Id Produit (Accessibilité Asset Solution)
        /// </summary>
        public const string ProductId = "OPUA";
        
        /// <summary>
        /// Nom de l'option OPC encodée
        /// </summary>
        public const string EncodedOptionOPC = "Opc";

        /// <summary>
        /// Diagnostic available number
        /// </summary>
        public const int DIAGNOSTIC_FIRST_AVAILABLE_NUMBERINSTATION = 6001;

        /// <summary>
        /// CommunicationState available number
        /// </summary>
        public const int COMMUNICATIONSTATEPL_MININFORMATIONNUMBER = 4001;

        #region Attribut

        private const string START_CALL = "StartCall";

        private const string START_KEEPS_CALLING = "StartKeepsCalling";

        private const string STOP_INTERROGATION = "StopInterrogation";

        private const string EQUIPMENTSTODELETEFILENAME = "./EqpToDelete.dat";

        private const string CONFIGURATIONLOGFILE = "Configuration.log";

        private static WorkerService instance;

        private static Galdabex.Lansario.Application.Cooperate.OpcUaManager.InformationDataManager m_InfoManager;

        public EnumWorkerState WorkerState;

        private Galdabex.Lansario.Application.Cooperate.CommunicationManager.CommunicationManager CommManager;

        /// <summary>
        /// InfoListManager manage information databases
        /// </summary>
        private InfoListManager infoListManager;

        /// <summary>
        /// List of stations managed by WorkService
        /// </summary>
        private List<Station> m_stationList;

        /// <summary>
        /// List of exploitations parameters managed by WorkService
        /// </summary>
        private List<ExploitationParameter> m_ExpParamList;

        /// <summary>
        /// List of parameters managed by WorkService
        /// </summary>
        private Parameters m_Parameters;

        /// <summary>
        /// Level of Traces defined in configuration
        /// </summary>
        private string m_TraceLevel;

        /// <summary>
        /// Stores ControlKey value in Configuration File
        /// </summary>
        private GaldabexControlKey m_ControlKey;

        /// <summary>
        /// Stores the IP value in Configuration File
        /// </summary>
        private GaldabexIP m_IP;

        /// <summary>
        /// Stores the global value in Configuration File
        /// </summary>
        private GaldabexGlobal m_Global;

        /// <summary>
        /// Equipments financial and secondary list
        /// </summary>
        private List<Equipment> m_EquipmentList;

        /// <summary>
        /// FinancialMonitor and SecondaryMonitor equipments paramter saved at Start-Up
        /// </summary>
        private Dictionary<string, bool> m_EquipmentConfig;

        /// <summary>
        /// MonitoringDate  of FinancialMonitor and SecondaryMonitor Pl and Dl at Start-Up
        /// </summary>
        private Dictionary<string, Information> m_EquipmentConfigDate;

        private bool m_IsFirstStart;

        private bool m_UpdateAsked;

        private List<OpcEquipment> m_OpcEquipmentList;

        private const string CONFIGURATION_FILENAME = "station_1.csv";

        private const string EQUIPEMENTS_PATH = "Equipments";

        private const string CONTEXTDELETIONFILE = "./EqpToDelete.dat";

        private ServiceHost WatchDogServiceInteractionHost;

        /// <summary>
        /// Thread to verify datatransfer periodically
        /// </summary>
        private Thread m_WorkerDateVerification;

        /// <summary>
        /// Event to Signal the end of Datatransfer Verification Thread
        /// </summary>
        private AutoResetEvent m_DateVerificationEvent;

        /// <summary>
        /// Thread to verify internet
        /// </summary>
        private Thread m_InternetVerificationThread;

        /// <summary>
        /// Event to Signal the end of Internet verification Thread
        /// </summary>
        private AutoResetEvent m_InternetVerificationEvent;

        /// <summary>
        /// Address used to verify the internet connection
        /// </summary>
        private const String INTERNETVERIFICATIONADRESS = "http://www.vendor.example";

        private ushort m_key;

        private const int LOGID = 998;

        /// <summary>
        /// Permet d'arrêter le Worker
        /// </summary>
        public static event EventHandler Stopping;

        /// <summary>
        /// Gets the instance (Singleton).
        /// </summary>
        public static WorkerService Instance
        {
            // m_InfoManager is static and replaced only when the instance is first created, so
            // every caller shares one manager.
            get
            {
                // The check and the assignment are not synchronized. Two threads reaching this
                // getter at the same time on first use could each create an instance and an
                // InformationDataManager.
                if (instance == null)
                {
                    // Worker Service Instance
                    instance = new WorkerService();

                    // Instance du InformationDataManager
                    m_InfoManager = new InformationDataManager();

                }
                return instance;
            }
        }

        /// <summary>
        /// Methos to findtoken return list of OpcEquipment
        /// </summary>
        /// <returns></returns>
        public List<OpcEquipment> GetOpcEquipmentList()
        {
            // This returns the live list and not a copy, so callers see and can change the
            // worker's own collection.
            return m_OpcEquipmentList;
        }
        #endregion

        #region Event

        public event EventHandler<EventArgs> WorkerStopped;

        #endregion

        #region Méthodes

        /// <summary>
        /// Methode qui permet l'instanciation des classes gerant le Worker
        /// </summary>
        public void Init()
        {
            // Manager des Database
            infoListManager = new InfoListManager();

            // Collection contenant les Stations surveillées
            m_stationList = new List<Station>();
            m_ExpParamList = new List<ExploitationParameter>();

            // Instanciation du thread de verification des datatransfers
            m_WorkerDateVerification = new Thread(DoWork_DateVerification);

            // Instanciation de l'evenement de verification des datatransfers
            m_DateVerificationEvent = new AutoResetEvent(false);

            // Instanciation de l'evenement de verification de la connexion internet
            m_InternetVerificationEvent = new AutoResetEvent(false);

            // Configuration des Monitors 
            m_EquipmentConfig = new Dictionary<String, bool>();

            // Configuration chaine des Monitors 
            m_EquipmentConfigDate = new Dictionary<String, Information>();
        }

        /// <summary>
        /// Get The Options of the Licence to create the new Information for the Database and the new List of OpcEquipment.
        /// </summary>
        /// <returns>true if the option are correct else return false</returns>
        public Boolean GetOptions()
        {
#pragma warning disable SF0001
            Uranus.Framework.LicenseFactory.SentinelHardwareProtectionService sentinel = new Uranus.Framework.LicenseFactory.SentinelHardwareProtectionService();
            Uranus.Framework.LicenseFactory.Model.OperatingMode OpMode;
            // SoftwareOptions entries are indexed without a null check. A key that lacks Deadline,
            // Version, PlniMaxCount or PliMaxCount throws outside the try block.
            int Deadline = 0;
            int MaxVersion = 0;
            int PlniMaxCount = 0;
            int PliMaxCount = 0;
            Boolean UploadDLConfiguration = false;
            DateTime date;

            try
            {
                // Récupération des options de la clé sentinel
                OpMode = sentinel.GetOperatingMode(ProductId);
                // The serial number is read only for its side effect and the result is discarded.
                // GetSerialNumber never throws, so a failure here cannot make GetOptions return
                // false.
                GetSerialNumber(sentinel);
            }
            catch (Exception ex)
            {
                // Any failure while reading the key, such as a missing key, is logged as a warning
                // and treated as an invalid licence.
                LogHandler.Write(LogHandler.Component.Trace, LOGID, String.Format("Exception in GetOptions: {0}", ex.Message), "DebugFile", SeverityLevel.Warning);
                return false;
            }

            //en version de demonstration c'est pour la date par defaut de la clé sentinel, donc on retourne false.
            if (OpMode.Key == "Demonstration" || OpMode.Key == "Default")
                return false;

            //récupération des options nécessaires au worker

            // Deadline en minute dans les options de la clé
            Deadline = OpMode.SoftwareOptions["Deadline"].Value;

            //Version maximum de l'application sous forme d'entier
            MaxVersion = OpMode.SoftwareOptions["Version"].Value;

            //Nb PlniMaxCount maximum de points logique (en307)
            PlniMaxCount = OpMode.SoftwareOptions["PlniMaxCount"].Value;

            //Nb PliMaxCount maximum de points logique (en304)
            PliMaxCount = OpMode.SoftwareOptions["PliMaxCount"].Value;

            // Uploading data logger configuration is always allowed here and is not read from the
            // key.
            UploadDLConfiguration = true;

            if (OpMode.SoftwareOptions[EncodedOptionOPC] == null)
                return false;

            // The OPC option must be present and hold this exact value. Any other value rejects
            // the licence, even when every other option is valid.
            if (OpMode.SoftwareOptions[EncodedOptionOPC].Value != 22235)
                return false;

            // Deadline is a 16-bit encoded date from the key. The expiry becomes the end of that
            // day, 23:59:59, so the licence stays valid for the whole of its last day.
            date = new Uranus.Framework.LicenseFactory.Date16(Deadline).ToDate();

            date = date.AddHours(23);
            date = date.AddMinutes(59);
            DateTime maxDate = date.AddSeconds(59);

            // These limits are pushed to the configuration and information managers before the
            // version and expiry checks. They are therefore already set when GetOptions returns
            // false because of those checks.
            ConfigurationBusiness.MaxNumberOfDataLogger = PlniMaxCount;
            ConfigurationBusiness.MaxNumberOfTelecontrolRTU = PliMaxCount;
            ConfigurationBusiness.UploadDLConfiguration = UploadDLConfiguration;

            // m_InfoManager is created only by the Instance getter. GetOptions must run after
            // Instance has been accessed, or this call throws.
            m_InfoManager.SetMaxDate(maxDate);                      // Max Date de la licence
            m_InfoManager.SetMaxDL(PlniMaxCount);                 // Max DL de la licence
            m_InfoManager.SetMaxPL(PliMaxCount);                  // Max PL de la licence
            m_InfoManager.SetMaxVersion(MaxVersion);                // Version Max de la licence
            m_InfoManager.SetUploadDLConfiguration(UploadDLConfiguration);  // Autorisé de réaliser les uploads de configuration de dl

            //Verification de la version uniquement
            if (VerifyVersion(MaxVersion) == false)
            {
                return false;
            }

            //En version deadline, verification de la date de fin du worker.
            if (maxDate < DateTime.Now)
            {
                return false;
            }

            return true;

#pragma warning restore SF0001
        }

        private string GetSerialNumber(Uranus.Framework.LicenseFactory.SentinelHardwareProtectionService shp)
        {
            try
            {
                return shp.GetSerialNumber();
            }
            catch (Exception)
            {
            }

            // An empty string means the serial number could not be read. The exception itself is
            // discarded.
            return string.Empty;
        }

        /// <summary>
        /// Verification de la version max du Kernel
        /// </summary>
        /// <returns>true if verification pass, else return false</returns>
        private Boolean VerifyVersion(int maxVersion)
        {
            Boolean retour = false;

            int MajorPart = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileMajorPart;

            // Only the file major version is compared. With maxVersion 3, a kernel at 3.9 passes
            // and a kernel at 4.0 fails.
            if (MajorPart <= maxVersion)
                retour = true;

            return retour;
        }

        /// <summary>
        /// Get the Version of the kernel
        /// </summary>
        /// <returns>return version of the kernel</returns>
        private static string KernelVersion()
        {
            string version = string.Empty;

            version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            return version;
        }

        /// <summary>
        /// Event when configuration changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Configuration_Changed(object sender, EventArgs e)
        {
            // Set the kernel state following if there are error in configuration files
            if (e == null)
                OpcUaWorker.SetGlobalError(true);
            else
                OpcUaWorker.SetGlobalError(false);
        }

        /// <summary>
        /// Modifie les informations de log (destination, trace, etc)
        /// </summary>
        public void ConfigureLogs()
        {
            // Creation of the executable name for the log files
            // mono-service names the domain after the path it was given, so only the file name is kept.
            string configFile = Path.GetFileName(AppDomain.CurrentDomain.FriendlyName) + ".config";
            // The path is built from the executing assembly's folder and the AppDomain's friendly
            // name, so the service must be started under its own executable name for the .config
            // file to be found.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

            // Map the file on the file system
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = path + configFile;

            // Load the XDocument to get & edit the data
            XDocument xDoc = XDocument.Load(configFileMap.ExeConfigFilename);

            // A document with no root element leaves the configuration file untouched.
            if (xDoc.Root == null)
            {
                return;
            }

            // Get the categorySources node
            var categorySources = (from x in xDoc.Root.Descendants() where x.Name.LocalName == "categorySources" select x);

            // Get the nodes of level TRACE, DEBUG, ERROR and RELEASE and modify the value
            var trace = categorySources.Descendants().ElementAtOrDefault(0).FirstAttribute;
            // Descendants() lists every element under categorySources in document order, so
            // indexes 0, 3, 6 and 9 assume each category source holds exactly two child elements
            // after it. If the layout of the configuration file changes, ElementAtOrDefault
            // returns null and reading FirstAttribute throws a NullReferenceException.
            var debug = categorySources.Descendants().ElementAtOrDefault(3).FirstAttribute;
            var error = categorySources.Descendants().ElementAtOrDefault(6).FirstAttribute;
            var release = categorySources.Descendants().ElementAtOrDefault(9).FirstAttribute;

            // All four category levels receive the same trace value. When m_TraceLevel is null,
            // SetValue throws ArgumentNullException, so the trace level must already be set before
            // ConfigureLogs is called.
            trace.SetValue(m_TraceLevel);
            debug.SetValue(m_TraceLevel);
            error.SetValue(m_TraceLevel);
            release.SetValue(m_TraceLevel);

            // Get the listeners node
            var listeners = (from x in xDoc.Root.Descendants() where x.Name.LocalName == "listeners" select x);

            // Get the nodes of level OPCUA, TRACE, DEBUG, ERROR and RELEASE
            var listenersOpcua = listeners.Descendants().ElementAtOrDefault(0).FirstAttribute;
            // Indexes 0 to 4 assume the five listener entries are consecutive elements with no
            // children of their own. The first attribute of each element is overwritten, so the
            // attribute order in the file matters as much as the element order.
            var listenersTrace = listeners.Descendants().ElementAtOrDefault(1).FirstAttribute;
            var listenersDebug = listeners.Descendants().ElementAtOrDefault(2).FirstAttribute;
            var listenersError = listeners.Descendants().ElementAtOrDefault(3).FirstAttribute;
            var listenersRelease = listeners.Descendants().ElementAtOrDefault(4).FirstAttribute;

            // Modify the traces
            listenersOpcua.SetValue(m_TraceLevel);
            listenersTrace.SetValue(m_TraceLevel);
            listenersDebug.SetValue(m_TraceLevel);
            listenersError.SetValue(m_TraceLevel);
            listenersRelease.SetValue(m_TraceLevel);

            // Save the modification on the configuration file 
            if (xDoc.Document != null)
            {
                // This overwrites the running application's own configuration file on disk. The
                // new trace levels take effect only when the logging configuration is read again.
                xDoc.Document.Save(configFileMap.ExeConfigFilename);
            }
        }

        #endregion methodes
    }
}
