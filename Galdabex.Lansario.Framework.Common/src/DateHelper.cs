using System;

namespace Galdabex.Lansario.Framework.Common.DateHelper
{
    /// <summary>
    /// Conversions de dates.
    /// </summary>
    public static class DateHelper
    {
        /// <summary>
        /// Date en double (date OLE Automation : jours depuis le 30/12/1899).
        /// </summary>
        public static double DateTimeToDouble(DateTime date)
        {
            return date.ToOADate();
        }
    }
}
