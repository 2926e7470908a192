/*
 * Event data with one flag, HistoricRefusal, which OpcUaWorker passes unchanged to its
 * ClientContextChanged subscribers.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public class ClientContextEventArgs
    {
        public bool HistoricRefusal;

        public ClientContextEventArgs()
        {
        }
    }
}
