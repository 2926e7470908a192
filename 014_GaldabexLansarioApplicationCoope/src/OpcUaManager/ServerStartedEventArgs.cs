/*
 * Event data holding one timestamp. OpcUaWorker fills it with the current time for both its
 * Started and Stopped events.
 */
using System;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    public class ServerStartedEventArgs : EventArgs
    {
        public DateTime StartTime { get; set; }
    }
}
