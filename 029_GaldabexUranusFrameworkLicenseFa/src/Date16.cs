/*
 * Packs a calendar date into 16 bits with BitVector32: the day in bits 0–4, the month in bits 5–8
 * and the year minus 2000 in bits 9–15, so years 2000 to 2127 fit.
 */
using System;
using System.Collections.Specialized;

namespace Galdabex.Uranus.Framework.LicenseFactory {
    public class Date16 {
        const int YEAROFFSET = 2000;
        private static BitVector32.Section m_Day = BitVector32.CreateSection(31);
        private static BitVector32.Section m_Month = BitVector32.CreateSection(15, m_Day);
        private static BitVector32.Section m_Year = BitVector32.CreateSection(127, m_Month);
        private BitVector32 m_BitVector;

        public Date16(int value) {
            m_BitVector = new BitVector32(value);
        }


        /// <summary>
        /// The vector starts at zero. For 15 March 2024 the fields are 15, 3 and 24, which gives
        /// 24×512 + 3×32 + 15 = 12399.
        /// </summary>
        public Date16(DateTime date) {
            Year = date.Year;
            Month = date.Month;
            Day = date.Day;
        }

        public int Day {
            get { return m_BitVector[m_Day]; }
            set {
                m_BitVector[m_Day] = value;
            }
        }

        public int Month {
            get { return m_BitVector[m_Month]; }
            set {
                m_BitVector[m_Month] = value;
            }
        }

        public int Year {
            get {
                return m_BitVector[m_Year] + YEAROFFSET;
            }
            set {
                m_BitVector[m_Year] = value - YEAROFFSET;
            }
        }

        public int Value {
            // Convert.ToUInt16 throws OverflowException when an int passed to the constructor or
            // setter is negative or above 65535.
            get { return Convert.ToUInt16(m_BitVector.Data); }
            set {
                m_BitVector = new BitVector32(value);
            }
        }

        public DateTime ToDate() {
            // A value of 0 decodes to day 0 and month 0, so the DateTime constructor throws
            // ArgumentOutOfRangeException.
            return new DateTime(Year, Month, Day);
        }
    }
}
