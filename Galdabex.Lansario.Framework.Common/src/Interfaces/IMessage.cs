namespace Galdabex.Lansario.Framework.Common.Interfaces
{
    /// <summary>
    /// Message échangé entre le noyau et le CommunicationManager (Information, Action, paramètre d'exploitation).
    /// </summary>
    public interface IMessage
    {
    }
}
