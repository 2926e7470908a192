/*
 * Names the reasons a stop can be recorded with; None, the first member, is the enum's default
 * value.
 */
namespace Galdabex.Lansario.Application.Kernel.Kernel.Business
{
    public enum StopReason
    {
        None,
        Normal,
        Configuration,
        Version,
        Error,
        Licence,
        Key,
        DefaultComm
    }
}
