using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Station of the network, holding the calculated and internal informations.
    /// </summary>
    [Serializable]
    public class NetworkStation : Station
    {
    }
}
