namespace Galdabex.Lansario.Framework.CommTransferObjectData
{
    /// <summary>
    /// Type de donnée d'une information transmise.
    /// </summary>
    public enum DataTypeTOD
    {
        NOT_DEFINED = 0,
        ALARM = 1,
        DIGITAL = 2,
        ANALOG = 3,
        Bit = DIGITAL,
        Analogue = ANALOG,
    }

    /// <summary>
    /// Etat du verrou PL d'une information (UNLOCKED = 0 par défaut).
    /// </summary>
    public enum PLLockState
    {
        UNLOCKED = 0,
        LOCKED = 1,
        FROM_IHM = 2,
        Unlocked = UNLOCKED,
        Locked = LOCKED,
        Unknown = FROM_IHM,
    }

    /// <summary>
    /// Conversion entre valeur typée (station) et valeur banalisée (application).
    /// </summary>
    public enum ConversionType
    {
        None = 0,
        Affine = 1,
        Durostur = 2,
    }

    /// <summary>
    /// Sens de transfert d'une information.
    /// </summary>
    public enum InformationDirectionTOD
    {
        In = 0,
        Out = 1,
    }

    /// <summary>
    /// Support de communication d'un PLI.
    /// </summary>
    public enum SupportKind
    {
        Ethernet,
        PSTN,
        GSMData,
        RTC = PSTN,
    }
}
