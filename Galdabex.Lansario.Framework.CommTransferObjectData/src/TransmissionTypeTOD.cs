namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Type de transmission côté application. Reprend les noms et codes de TransmissionTypeMsg
    /// (la conversion se fait par le nom), plus les noms propres aux objets de transfert.
    /// </summary>
    public enum TransmissionTypeTOD
    {
        /// <summary>
        /// Six names share 0: Banalized, UNKNOWN, Unknown, None, Dynamic and Information.
        /// Enum.Parse accepts each of them, but ToString or GetName of 0 returns only one, with no
        /// guarantee which, so a by-name round trip can change the name.
        /// </summary>
        Banalized = 0, TS = 1, TM = 2, TC = 3,
        TR = 4, TL = 5, BalanceTMAverageValue = 6, BalanceTMMinValue = 7,
        BalanceTMMaxValue = 8, BalanceTL = 9, BalanceTLSlice1 = 10, BalanceTLSlice2 = 11,
        BalanceTLSlice3 = 12, BalanceTS = 13, BalanceTSDurationOnHight = 14, SMSIncrementalCounter = 15,
        SMSFixCounteur = 16, SMSIncrementalFlowCounter = 17, SMSIncrementalFlow = 18, UNKNOWN = Banalized,
        Unknown = Banalized, None = Banalized, Dynamic = Banalized, Information = Banalized,
        ALARMSTATE = 19, ALARM_CONFIRMATION_BY_CONSIGN = 20, ALARM_MAINTENANCE = 21, ALARM_MAINTENANCE_WITH_HIGH_URGENCY = 22,
        ALARM_MAINTENANCE_WITH_LOW_URGENCY = 23, ALARM_MAINTENANCE_WITH_MEDIUM_URGENCY = 24, ALARM_MAINTENANCE_WITH_ORDINARY_URGENCY = 25, ALARM_MAINTENANCE_WITH_VERY_HIGH_URGENCY = 26,
        ALARM_WITH_EVENT_MEMORY = 27, ALARM_WITH_LOGIC_CONFIRMATION = 28, ALARM_WITH_LOGIC_CONFIRMATION_AND_STATUS = 29, LOWER_URGENCY_ALARM = 30,
        MEDIUM_URGENCY_ALARM = 31, ORDINARY_URGENCY_ALARM = 32, URGENT_ALARM = 33, PARAMETERSTATE = 34,
        COMMUNICATION_CONFIGURATION = 35, PLI_DAILY_HISTORICAL_TABLE = 36, STAND_BY_EXPLORATION_BATTERY_VOLTAGE = 37, ChangementConfiguration = 38,
        Consigne = 39, DemandeConfiguration = 40, DemandeHorodatage = 41, DemandeImageBrute = 42,
        DemandeImageDetaillee = 43, DemandeImageRapide = 44, DemandeImageTabulee = 45, DemandeReinit = 46,
        DemandeReinitHistogrammes = 47, DemandeReinitMesureTension = 48, MiseAJourParam = 49, MiseAJourParametre = 50,
        ModeConcentrateur = 51, ModificationParamExploit = 52, RecalageHorloge = 53, Telecommande = 54,
        PERIODIC = 55, NO_DELAY = 56, CLTIncident = 57, CLTIntervention = 58,
        Periodique = 59, FutureArchivedAlarm = 60, FutureArchivedAlarmsStart = 61, TSLog = 62,
        DataSamplingArchivedAverage = 63, DataSamplingArchivedMaximum = 64, DataSamplingArchivedMinimum = 65, IndexTariffMeasuringDevice = 66,
        NbArchivedEvents = 67, OverPowerFlag = 68, TransducerSlice1Counter = 69, TransducerSlice2Counter = 70,
        TransducerSlice3Counter = 71, qualifierBlocCounting = 72, qualifierBlocMeasure = 73, qualifierBlocSignaling = 74,
        TransmissionReguliere = 75, DataCommunicationStatusShort = 76, DataCommunicationUrc = 77, DataCommunicationValueShort = 78,
        ModifyParameter = 79, RemoteCommandIndex = 80, RemoteIndexResetting = 81,

        // Noms propres aux objets de transfert
        ALARM_WITH_CONFIRMATION_BY_CONSIGN = 200, AlarmEvent = 201, Alarm_Maintenance = 202, Alarm_With_High_Urgency = 203,
        Alarm_With_Low_Urgency = 204, Alarm_With_Medium_Urgency = 205, Alarm_With_Ordinary_Urgency = 206, ArchiveEvent = 207,
        Attr = 208, ComebackEvent = 209, CurrentStateEvent = 210, Detr = 211,
        DisturbanceEvent = 212, EndOfDisturbanceEvent = 213, EndOfTechnicalDefault = 214, FallEvent = 215,
        /// <summary>
        /// MiseAJourParamètreRapide contains a non-ASCII è, which a by-name match must reproduce
        /// exactly.
        /// </summary>
        FloatingAlarmEvent = 216, FloatingDisturbanceEvent = 217, InformationalEvent = 218, MiseAJourParamètreRapide = 219,
        ResetEvent = 220, TSH = 221, TSHB = 222,
    }
}
