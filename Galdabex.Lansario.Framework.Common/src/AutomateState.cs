namespace Galdabex.Lansario.Framework.Common
{
    /// <summary>
    /// Etat des automates (DataTransfer, CommunicationManager).
    /// Les composants nomment l'état "en marche" de plusieurs façons : ces noms ont tous la même valeur.
    /// </summary>
    public enum AutomateState
    {
        NOT_INITIALIZED = 0,
        INITIALIZED = 1,
        STARTED = 2,
        Started = STARTED,
        RUNNING = STARTED,
        Running = STARTED,
        Working = STARTED,
        AuthorizedTreatment = STARTED,
        Paused = 3,
        Stopping = 4,
        Stopped = 5,
        Idle = 6
    }

    /// <summary>
    /// Code retour des traitements de messages.
    /// </summary>
    public enum MessageResponseType
    {
        Success = 0
    }

    /// <summary>
    /// Module émetteur d'une trace (code passé au LogHandler).
    /// </summary>
    public enum ModuleCode
    {
        GuiFileteFournie = 0
    }
}
