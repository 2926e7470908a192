using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Battery kind exploitation parameter.
    /// </summary>
    [Serializable]
    public class BatteryKindEP : ExploitationParameter
    {
    }
}
