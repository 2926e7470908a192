using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Helpers that treat logical and numeric informations alike.
    /// </summary>
    public static class InformationExtensions
    {
        /// <summary>
        /// Writes a value received as an object (OPC write, received TOD) into the information:
        /// converted to bool for a logical information (non zero is true), to double for a numeric
        /// one.
        /// </summary>
        public static void SetValue(this Information information, object value)
        {
            LogicalInformation logical = information as LogicalInformation;
            if (logical != null)
            {
                logical.Value = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                return;
            }
            NumericInformation numeric = information as NumericInformation;
            if (numeric != null)
            {
                numeric.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Stations linked to the information.
        /// </summary>
        public static IEnumerable<Station> GetStations(this Information information)
        {
            LogicalInformation logical = information as LogicalInformation;
            if (logical != null)
            {
                return logical.Stations;
            }
            NumericInformation numeric = information as NumericInformation;
            if (numeric != null)
            {
                return numeric.Stations;
            }
            return Enumerable.Empty<Station>();
        }
    }
}
