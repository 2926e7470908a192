using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Extension of an information (transmission settings, diagnostic...). Information is the back
    /// link set by Information.ExtendedInformation.
    /// </summary>
    [Serializable]
    public abstract class ExtendedInformation
    {
        public abstract int Id { get; }

        public Information Information { get; set; }
    }
}
