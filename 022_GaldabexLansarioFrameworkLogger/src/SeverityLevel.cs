namespace Galdabex.Lansario.Framework.Logger
{
    /// <summary>
    /// Niveau d'une trace, et niveau de trace configuré (LogHandler.m_SeverityLevel).
    /// Une trace est écrite quand sa valeur est inférieure ou égale au niveau configuré
    /// (Low &lt; Medium &lt; High &lt; Verbose). Les composants nomment les niveaux de plusieurs
    /// façons : les noms d'un même niveau ont la même valeur.
    /// </summary>
    public enum SeverityLevel
    {
        // toujours écrit
        Critical = 0,
        Exception = Critical,
        ErrorProgrammingError = Critical,
        Error = Critical,
        ERROR = Critical,
        error = Critical,
        Application = Critical,

        Low = 1,
        Warning = Low,
        WARN = Low,
        warning = Low,
        WARNING_LOW = Low,
        Important = Low,
        Notice = Low,

        Medium = 2,
        Information = Medium,
        Informational = Medium,
        Info = Medium,
        INFO = Medium,
        info = Medium,
        INFO_CONSULTING = Medium,
        Normal = Medium,
        Log = Medium,
        Message = Medium,
        Minor = Medium,
        ELEMENTARY = Medium,

        High = 3,
        FunctionalTrace = High,

        // trace de décodage
        Verbose = 4,
        VERBOSE = Verbose,
        Debug = Verbose,
        DEBUG = Verbose,
        debug = Verbose,
        Debug1 = Verbose,
        Trace = Verbose,
        TechnicalTrace = Verbose,
        DEBUG2_CAPTURE = Verbose,
        DEBUG3 = Verbose
    }

    /// <summary>
    /// Périodicité de trace (valeur passée en code de trace).
    /// </summary>
    public enum LogPeriod
    {
        None = 0
    }

    /// <summary>
    /// Code retour du gestionnaire de traces.
    /// </summary>
    public enum LogManagerReturnCode
    {
        LogManagerSuccess = 0
    }

    public enum SubLogID
    {
        Generic = 0
    }

    public enum LogID
    {
        LLIDPcAutom_Info_Generic = 0
    }

    /// <summary>
    /// Fichier de trace (nom du fichier Log\&lt;nom&gt;.log).
    /// </summary>
    public enum LogComponent
    {
        DebugFile = 0
    }
}
