using System;

namespace Galdabex.Lansario.Application.Cooperate.DataTransfer.Services
{
    /// <summary>
    /// Type d'équipement joint en IP
    /// </summary>
    public enum EquipmentType
    {
        API = 0,
        LACBUS_SOFBUS_UNDEFINED = 1,
        Lift = 2,
        InductionLoop = 3,
    }

    /// <summary>
    /// Paramètres de connexion d'un PL enregistré
    /// </summary>
    public class InitComIp
    {
        /// <summary>
        /// Stores every argument as given, nulls included, with no checks. Only equipmentType is
        /// converted, into Type, and the bool Security is held as a bool?.
        /// </summary>
        public InitComIp(string ipAdress1, string ipAdress2, int siteNumber, string siteLabel, bool authenticationPwd,
            bool pliAlarmAcknowledgement, string pwd, int nbMaxRetries1, int nbMaxRetries2, int pcNumber, bool pliSettingDate,
            bool authenticationChallenge, UInt64 serialNumber, bool configurationRead, bool noHistory, int port, int portSecured,
            bool security, string equipmentType, string address, int nbHistoryToRead,
            int minimumCommunicationInterval1, int minimumCommunicationInterval2)
        {
            IpAdress1 = ipAdress1;
            IpAdress2 = ipAdress2;
            SiteNumber = siteNumber;
            SiteLabel = siteLabel;
            AuthenticationPwd = authenticationPwd;
            PLIAlarmAcknowledgement = pliAlarmAcknowledgement;
            Pwd = pwd;
            NbMaxRetries1 = nbMaxRetries1;
            NbMaxRetries2 = nbMaxRetries2;
            PcNumber = pcNumber;
            PLISettingDate = pliSettingDate;
            AuthenticationChallenge = authenticationChallenge;
            SerialNumber = serialNumber;
            ConfigurationRead = configurationRead;
            NoHistory = noHistory;
            Port = port;
            PortSecured = portSecured;
            Security = security;
            Address = address;
            NbHistoryToRead = nbHistoryToRead;
            MinimumCommunicationInterval_1 = minimumCommunicationInterval1;
            MinimumCommunicationInterval_2 = minimumCommunicationInterval2;
            // Le type d'équipement de la configuration (S500, AS, S4, DL) : un data logger
            // appelle lui-même le noyau, les autres sont des RTU Lacbus interrogées
            EquipmentType type;
            // Order matters: TryParse runs first, so exact names and numeric strings win. "Lift"
            // gives Lift, "3" gives InductionLoop, and "7" gives an undefined value 7. The match
            // is case-sensitive, so "api" or "S500" fall through to Lift. Only "DL" maps to API,
            // and only null or empty maps to LACBUS_SOFBUS_UNDEFINED.
            if (Enum.TryParse(equipmentType, out type))
                Type = type;
            else if (equipmentType == "DL")
                Type = EquipmentType.API;
            else if (string.IsNullOrEmpty(equipmentType))
                Type = EquipmentType.LACBUS_SOFBUS_UNDEFINED;
            else
                Type = EquipmentType.Lift;
        }

        public string IpAdress1 { get; private set; }
        public string IpAdress2 { get; private set; }
        public int SiteNumber { get; private set; }
        public string SiteLabel { get; private set; }
        public bool AuthenticationPwd { get; private set; }
        /// <summary>
        /// Unlike the other properties, this one, PLISettingDate and ConfigurationRead have public
        /// setters, so they can change after construction.
        /// </summary>
        public bool PLIAlarmAcknowledgement { get; set; }
        public string Pwd { get; private set; }
        public int NbMaxRetries1 { get; private set; }
        public int NbMaxRetries2 { get; private set; }
        public int PcNumber { get; private set; }
        public bool PLISettingDate { get; set; }
        public bool AuthenticationChallenge { get; private set; }
        public UInt64 SerialNumber { get; private set; }
        public bool ConfigurationRead { get; set; }
        public bool NoHistory { get; private set; }
        public int Port { get; private set; }
        public int PortSecured { get; private set; }
        /// <summary>
        /// Nullable, yet the constructor always sets it from a bool, so it is never null on an
        /// InitComIp.
        /// </summary>
        public bool? Security { get; private set; }
        public EquipmentType Type { get; private set; }
        /// <summary>
        /// Adresse "site/région/agence"
        /// </summary>
        public string Address { get; private set; }
        public int NbHistoryToRead { get; private set; }
        public int MinimumCommunicationInterval_1 { get; private set; }
        public int MinimumCommunicationInterval_2 { get; private set; }
    }

    /// <summary>
    /// Objet d'initialisation du service de transfert
    /// </summary>
    public class DtInitObject
    {
        /// <summary>
        /// No property has a default: RegistredPL and the strings start null, numbers at zero and
        /// nullable flags null until the caller sets them.
        /// </summary>
        public bool AsyncSending { get; set; }
        public string Checksum { get; set; }
        public string SqliteFilePath { get; set; }
        public bool TransfertSqliteFile { get; set; }
        public string PasswordPCCom { get; set; }
        public string HostAdress { get; set; }
        public int HostPort { get; set; }
        public int HostPortSecured { get; set; }
        public int InitializationMaxNumber { get; set; }
        public int MaxIpDirectCnx { get; set; }
        public int MaxIpDirectTelegestionCnx { get; set; }
        public int PcNumber { get; set; }
        public System.Collections.Generic.List<InitComIp> RegistredPL { get; set; }
        public int TimeOutReceiveData { get; set; }
        public bool? SecuredAuthentification { get; set; }
        public int TimeBetweenInterrogation { get; set; }
        public int NbFrameTry { get; set; }
        public bool SetDateTime { get; set; }
        public bool AuthentifyBySerialNumber { get; set; }
        public bool AckAlarm { get; set; }
        public int TimeOutToConnect { get; set; }
        public int MaxHistoFrame { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatPassword { get; set; }
    }
}
