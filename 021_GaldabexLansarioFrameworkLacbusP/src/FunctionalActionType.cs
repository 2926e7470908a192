/*
 * Names three functional action codes, 0 to 2, each with two alias names; INTERROGATION, for
 * example, equals Exploitation and converts to 1.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public enum FunctionalActionType
    {
        Configuration = 0,

        Exploitation = 1,

        RtuInterrogation = 2,

        // Noms employés par les appelants
        CONFIGURATIONPARAMETERS = Configuration, ConfigurationParameters = Configuration,
        INTERROGATION = Exploitation, ExploitParameters = Exploitation,
        CHANGEDATEORWP = RtuInterrogation, CommunicationParameters = RtuInterrogation,
    }
}
