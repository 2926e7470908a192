/*
 * Plain data holder for a licence's terms: expiry date, the maximum RTU and data logger counts,
 * the highest version number, a serial number and two feature flags.
 */
using System;

namespace Galdabex.Lansario.Application.Kernel.Kernel.BusinessObject {
    public class Licence {
        public DateTime ExpiryDate { get; set; }
        public int MaxNumberOfTelecontrolRTU { get; set; }
        public int MaxNumberOfDataLogger { get; set; }
        public int MaxVersionNumber { get; set; }
        public bool Redundancy { get; set; }
        public int SerialNumber { get; set; }
        public bool UploadDLConfiguration { get; set; }
    }
}
