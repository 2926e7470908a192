/*
 * Extension methods that format a DateTime with the standard .NET specifiers "G", "t", "T", "f",
 * "g" and "d", using the date-time conventions of the culture returned by
 * UranusEnvironment.GetCultureRegion(). One more method drops the sub-second part of a value. Each
 * formatter fetches the culture on every call, so its output follows whatever that method returns
 * at that moment.
 */
using System;
using Galdabex.Uranus.Framework.Environment;

namespace Galdabex.Uranus.Application.DeviceCertificate.Infrastructure.Extension
{
    /// <summary>
    /// Provides utility DateTime extension methods that return formatted string
    /// </summary>
    public static class DateTimeExtensionUtil
    {
        public static string FormatGeneralLongDateTimeWithCultureRegion(this DateTime dateTime)
        {
            // "G" is the general pattern: short date followed by long time, with separators and
            // order taken from the culture region.
            return dateTime.ToString("G", UranusEnvironment.GetCultureRegion().DateTimeFormat);
        }

        public static string FormatShortTimeWithCultureRegion(this DateTime dateTime)
        {
            return dateTime.ToString("t", UranusEnvironment.GetCultureRegion().DateTimeFormat);
        }

        public static string FormatLongTimeWithCultureRegion(this DateTime dateTime)
        {
            return dateTime.ToString("T", UranusEnvironment.GetCultureRegion().DateTimeFormat);
        }

        public static string FormatFullDateShortTimeWithCultureRegion(this DateTime dateTime)
        {
            return dateTime.ToString("f", UranusEnvironment.GetCultureRegion().DateTimeFormat);
        }

        /// <summary>
        /// This removes everything below the second. For example, 10:15:30.742 becomes
        /// 10:15:30.000.
        /// </summary>
        public static DateTime TruncateMiliseconds(this DateTime dateTime)
        {
            // Ticks counts 100-nanosecond units, so Ticks modulo 10,000,000 is the part below the
            // second; for 10:15:30.742 that remainder is 7,420,000, and subtracting it leaves
            // 10:15:30. A value already on a whole second has a remainder of 0 and comes back
            // unchanged, and the result is never later than the input.
            return dateTime.AddTicks(-(dateTime.Ticks % TimeSpan.TicksPerSecond));
        }

        public static string FormatGeneralShortDateTimeWithCultureRegion(this DateTime dateTime)
        {
            return dateTime.ToString("g", UranusEnvironment.GetCultureRegion().DateTimeFormat);
        }

        public static string FormatShortDateWithCultureRegion(this DateTime dateTime)
        {
            return dateTime.ToString("d", UranusEnvironment.GetCultureRegion().DateTimeFormat);
        }
    }
}
