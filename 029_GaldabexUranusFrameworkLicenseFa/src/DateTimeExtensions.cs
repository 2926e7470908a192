/*
 * Lets a DateTime be packed into a Date16 with extension-method syntax.
 */
using System;

namespace Galdabex.Uranus.Framework.LicenseFactory {
    public static class DateTimeExtensions {
        public static Date16 ToDate16(this DateTime dateTime) {
            return new Date16(dateTime);
        }
    }
}
