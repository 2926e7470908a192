/*
 * Defines the two authentication methods, Authority and NoCertif, as enum values.
 */
namespace Galdabex.Lansario.Application.Cooperate.CommunicationManager
{
    

    public enum EnumAuthenticationMethod
    {
        Authority,
        NoCertif
    }

   
}
