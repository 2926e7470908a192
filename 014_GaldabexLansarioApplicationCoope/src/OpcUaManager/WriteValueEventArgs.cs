/*
 * A write request from the server manager, which OpcUaWorker passes unchanged, with its original
 * sender, to OrderAsked subscribers.
 */
namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public class WriteValueEventArgs
    {
        public string NodeName {get;set;}
        public object NewValue;
        public bool? Locked;
        public int ChanelIndex;
        public string SerialNumber;
        public string Address;
        public int Kind;
    }

}
