namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Codes for the kind of transmitted value. Values 1 to 5 are the basic bucket types, 6 to 14
    /// are predefined balance variants, and 15 to 18 are SMS counter and flow kinds. Banalized at 0
    /// is what an unset field reads as. The numbers are codes, so renumbering changes what existing
    /// codes mean.
    /// </summary>
    public enum TransmissionTypeMsg
    {
        /// <summary>
        /// Not Defined
        /// </summary>
        Banalized = 0,

        /// <summary>
        /// TS Bucket Type
        /// </summary>
        TS = 1,

        /// <summary>
        /// TM Bucket Type
        /// </summary>
        TM = 2,

        /// <summary>
        /// TC Bucket Type
        /// </summary>
        TC = 3,

        /// <summary>
        /// TR Bucket Type
        /// </summary>
        TR = 4,

        /// <summary>
        /// TL Bucket Type
        /// </summary>
        TL = 5,

        /// <summary>
        /// BalancePredefinedTM (Average Value)
        /// </summary>
        BalanceTMAverageValue = 6,

        /// <summary>
        /// BalancePredefinedTM (Min Value)
        /// </summary>
        BalanceTMMinValue = 7,

        /// <summary>
        /// BalancePredefinedTM (MAX Value)
        /// </summary>
        BalanceTMMaxValue = 8,

        /// <summary>
        /// BalancePredefinedTL (1 Time Slice)
        /// </summary>
        BalanceTL = 9,

        /// <summary>
        /// BalancePredefinedTL (Slice 1)
        /// </summary>
        BalanceTLSlice1 = 10,
        
        /// <summary>
        /// BalancePredefinedTL (Slice 2)
        /// </summary>
        BalanceTLSlice2 = 11,

        /// <summary>
        /// BalancePredefinedTL (Slice 3)
        /// </summary>
        BalanceTLSlice3 = 12,

        /// <summary>
        /// BalancePredefinedtTS (State)
        /// </summary>
        BalanceTS = 13,

        /// <summary>
        /// BalancePredefinedTS (Duration On High Level)
        /// </summary>
        BalanceTSDurationOnHight = 14,

        /// <summary>
        /// SMS
        /// </summary>
        SMSIncrementalCounter = 15,

        /// <summary>
        /// SMS
        /// </summary>
        SMSFixCounteur = 16,

        /// <summary>
        /// SMS
        /// </summary>
        SMSIncrementalFlowCounter = 17,

        /// <summary>
        /// SMS
        /// </summary>
        SMSIncrementalFlow = 18,

        // Noms employés par les appelants. Le type non défini garde la valeur 0 ;
        // les autres noms reçoivent des codes propres, à la suite des codes existants.
        UNKNOWN = Banalized, Unknown = Banalized, None = Banalized, Dynamic = Banalized, Information = Banalized,
        ALARMSTATE = 19, ALARM_CONFIRMATION_BY_CONSIGN = 20, ALARM_MAINTENANCE = 21, ALARM_MAINTENANCE_WITH_HIGH_URGENCY = 22,
        ALARM_MAINTENANCE_WITH_LOW_URGENCY = 23, ALARM_MAINTENANCE_WITH_MEDIUM_URGENCY = 24, ALARM_MAINTENANCE_WITH_ORDINARY_URGENCY = 25, ALARM_MAINTENANCE_WITH_VERY_HIGH_URGENCY = 26,
        ALARM_WITH_EVENT_MEMORY = 27, ALARM_WITH_LOGIC_CONFIRMATION = 28, ALARM_WITH_LOGIC_CONFIRMATION_AND_STATUS = 29, LOWER_URGENCY_ALARM = 30,
        MEDIUM_URGENCY_ALARM = 31, ORDINARY_URGENCY_ALARM = 32, URGENT_ALARM = 33, PARAMETERSTATE = 34,
        COMMUNICATION_CONFIGURATION = 35, PLI_DAILY_HISTORICAL_TABLE = 36, STAND_BY_EXPLORATION_BATTERY_VOLTAGE = 37, ChangementConfiguration = 38,
        Consigne = 39, DemandeConfiguration = 40, DemandeHorodatage = 41, DemandeImageBrute = 42,
        DemandeImageDetaillee = 43, DemandeImageRapide = 44, DemandeImageTabulee = 45, DemandeReinit = 46,
        DemandeReinitHistogrammes = 47, DemandeReinitMesureTension = 48, MiseAJourParam = 49, MiseAJourParamètreRapide = MiseAJourParam, MiseAJourParametre = 50,
        ModeConcentrateur = 51, ModificationParamExploit = 52, RecalageHorloge = 53, Telecommande = 54,
        PERIODIC = 55, NO_DELAY = 56, CLTIncident = 57, CLTIntervention = 58,
        Periodique = 59, FutureArchivedAlarm = 60, FutureArchivedAlarmsStart = 61, TSLog = 62,
        DataSamplingArchivedAverage = 63, DataSamplingArchivedMaximum = 64, DataSamplingArchivedMinimum = 65, IndexTariffMeasuringDevice = 66,
        NbArchivedEvents = 67, OverPowerFlag = 68, TransducerSlice1Counter = 69, TransducerSlice2Counter = 70,
        TransducerSlice3Counter = 71, qualifierBlocCounting = 72, qualifierBlocMeasure = 73, qualifierBlocSignaling = 74,
        TransmissionReguliere = 75, DataCommunicationStatusShort = 76, DataCommunicationUrc = 77, DataCommunicationValueShort = 78,
        ModifyParameter = 79, RemoteCommandIndex = 80, RemoteIndexResetting = 81,
    }
}
