using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// The supervision station itself; its front end holds the communication cards.
    /// </summary>
    [Serializable]
    public class GlobalStation : Station
    {
        public FrontEnd FrontEnd { get; set; }
    }
}
