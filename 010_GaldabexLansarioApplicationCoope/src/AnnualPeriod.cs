using System;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Annual period of a station: from StartDay/StartMonth StartHour:StartMinute to
    /// StopDay/StopMonth StopHour:StopMinute.
    /// </summary>
    [Serializable]
    public class AnnualPeriod : ExploitationParameter
    {
        public byte StartDay { get; set; }
        public byte StartMonth { get; set; }
        public byte StartHour { get; set; }
        public byte StartMinute { get; set; }
        public byte StopDay { get; set; }
        public byte StopMonth { get; set; }
        public byte StopHour { get; set; }
        public byte StopMinute { get; set; }
    }
}
