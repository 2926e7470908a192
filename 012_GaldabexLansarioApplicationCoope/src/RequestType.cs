/*
 * Separates manual requests from periodical ones, for use inside this assembly.
 */
namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    
    internal enum RequestType
    {
        Manual,
        Periodical

    }
}
