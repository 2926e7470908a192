using System;
using Galdabex.Lansario.Framework.Common.Interfaces;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// A time-stamped (archived) value received from a station.
    /// </summary>
    [Serializable]
    public abstract class Archived : IMessage
    {
        protected Archived()
        {
        }

        public DateTime Date { get; set; }

        public DateTime UtcDate
        {
            get { return Date.ToUniversalTime(); }
        }
    }
}
