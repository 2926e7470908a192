namespace Galdabex.Lansario.Framework.Common.Patterns
{
    /// <summary>
    /// Observateur : reçoit les notifications de type T.
    /// </summary>
    public interface INotify<T>
    {
        void Notify(T payload);
    }
}
