/*
 * Adds extension methods to Station: one reads its logical and numeric informations as a single
 * sequence, and the other picks the lowest free number at or above 7001.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    public static class StationExtensions
    {
        #region Constants
        private const int BALANCEFIRSTNUMBER = 7001;
        #endregion

        #region Methods

        public static IEnumerable<Information> ConcatInformations(this Station station)
        {
            var logicalInformations = station.LogicalInformations.Cast<Information>();
            var numericInformations = station.NumericInformations.Cast<Information>();

            // Logical informations come first, then numeric ones, and both stay lazy until
            // enumerated.
            return logicalInformations.Concat(numericInformations);
        }

        public static int FirstNumberForBalance(this Station station)
        {
            int firstNumber = BALANCEFIRSTNUMBER - 1;
            var informations =
                station.ConcatInformations()
                       .Where(x => x.NumberInStation >= BALANCEFIRSTNUMBER)
                       .OrderBy(x => x.NumberInStation);

            if (informations.Count() == 0)
            {
                return BALANCEFIRSTNUMBER;
            }

            // Walks the sorted numbers and returns the first gap. With 7001, 7002 and 7004 in use,
            // the step from 7002 to 7004 returns 7003. With no gap it returns one past the
            // highest, and a repeated number changes nothing.
            foreach (Information item in informations)
            {
                if (firstNumber + 1 < item.NumberInStation)
                {
                    return firstNumber + 1;
                }
                firstNumber = item.NumberInStation;
            }
            return firstNumber + 1;
        }

        #endregion
    }
}
