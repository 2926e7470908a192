using System.Runtime.Serialization;

namespace Galdabex.Lansario.Kernel.Business
{
    /// <summary>
    /// Explicit values keep stored or transmitted numbers stable; append new modes rather than
    /// renumbering.
    /// </summary>
    public enum EnumWorkerStarMode
    {
        Anonymous = 0,
        BySystray = 1,
        ByWatchdog = 2,
        ByWatchdogSafeMode = 3,
        Service = 4,
        NTService = 5,
        // Noms employés par les hôtes (service NT, console, WCF)
        Systray = BySystray,
        Exe = BySystray,
        Watchdog = ByWatchdog,
        WatchdogSafeMode = ByWatchdogSafeMode,
    }

    public enum EnumWorkerStopMode
    {
        Anonymous = 0,
        BySystray = 1,
        OutOfOrder = 2,
        End = 3,
        NTService = 4,
        // Noms employés par les hôtes : arrêt demandé par l'utilisateur
        Install = BySystray,
        Exit = BySystray,
    }

    #region " Etat du service "

    /// <summary>
    /// Liste des états possibles du service
    /// </summary>
    [DataContractAttribute]
    public enum EnumWorkerState
    {
        [EnumMemberAttribute]
        Starting = 0,
        [EnumMemberAttribute]
        Started = 1,
        /// <summary>
        /// Members carry EnumMember so values cross the service boundary by name; renaming a member
        /// such as Operationnal changes the wire value and breaks peers still using the old name.
        /// </summary>
        [EnumMemberAttribute]
        Operationnal = 2,
        [EnumMemberAttribute]
        OutOfOrder = 3,
        [EnumMemberAttribute]
        Stopping = 4,
        [EnumMemberAttribute]
        Stopped = 5,
        [EnumMemberAttribute]
        Unknown = 6,
        // Noms employés par le sélecteur de mode et le service (sans EnumMember : même valeur sur le fil)
        INIT = Starting,
        RUNNING = Started,
        ERROR = OutOfOrder,
        STOPPING = Stopping,
        STOPPED = Stopped,
        NotLoaded = Unknown,
    }

    #endregion  // Etat du service
}
