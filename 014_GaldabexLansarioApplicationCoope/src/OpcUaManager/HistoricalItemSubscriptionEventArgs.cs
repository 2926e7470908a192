/*
 * Carries the details of a historical item subscription as public fields on an EventArgs subclass;
 * nothing here validates or links them.
 */
using System;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public class HistoricalItemSubscriptionEventArgs : EventArgs
    {
        public string ClientName;
        public string UserName;
        public string MachineName;
        
        /// <summary>
        /// Channel number subscribed.
        /// </summary>
        public int ChannelNum;
        
        public bool StartSub;
        
        public bool EndSub;

        public string Address;
    }
}
