using System;

namespace Galdabex.Lansario.Application.Cooperate.OpcUaManager
{
    /// <summary>
    /// Dernier état connu d'une propriété (IdChannel 0), d'une voie ou d'une période d'un équipement,
    /// tel qu'il est sauvé dans le contexte.
    /// </summary>
    public class CurrentState
    {
        public int IdChannel { get; set; }
        public string PropertyName { get; set; }
        public object Value { get; set; }
        public DateTime SourceTimeStamp { get; set; }
        public DateTime ServerTimeStamp { get; set; }
        public string Quality { get; set; }
    }
}
