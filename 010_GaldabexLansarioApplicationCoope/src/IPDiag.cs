using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// IP fault diagnostic of the global station, with its communication test period.
    /// </summary>
    [Serializable]
    public class IPDiag : Diagnostic
    {
        public int CommunicationTestPeriod { get; set; }
    }
}
