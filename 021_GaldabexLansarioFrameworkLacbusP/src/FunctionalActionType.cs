namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// The kind of action a message serves: configuration, exploitation or station interrogation.
    /// </summary>
    public enum FunctionalActionType
    {
        Configuration = 0,

        Exploitation = 1,

        RtuInterrogation = 2,
    }
}
