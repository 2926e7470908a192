namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Contient les différents états du verrou PL 
    /// </summary>
    public enum PLLockState
    {
        /// <summary>
        /// None is 2, so a default-initialised field reads as PLUnlocked (0), not None.
        /// </summary>
        None = 2,
        PLLocked = 1,
        PLUnlocked = 0
        ,
        // Noms employés par les appelants
        UNLOCKED = PLUnlocked, LockOff = PLUnlocked, NotLock = PLUnlocked,
        LOCKED = PLLocked, LockOn = PLLocked, Locked = PLLocked, Lock = PLLocked,
        FROM_IHM = None
    }
}
