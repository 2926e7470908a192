using Galdabex.Uranus.Framework.LicenseFactory.Model;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Galdabex.Uranus.Framework.LicenseFactory
{
    [ComVisible(false)]
    public interface ISentinelHardwareProtectionService
    {
        /// <summary>
        /// Try to get the operating mode of the software. This method is used for HASP key or DONGLE as protection.
        /// If the Sentinel protection is not achieved, or there is an issue with the current configuration 
        /// operating mode is set to FeatureId.SERIALNUMBEROK. In other cases it is set to FeatureId.SERIALNUMBERNOK.
        /// </summary>
        OperatingMode GetOperatingMode(String productId);

        /// <summary>
        /// Try to get the operating mode of the software. This method is used for HASP key or DONGLE as protection.
        /// If the Sentinel protection is not achieved, or there is an issue with the current configuration 
        /// operating mode is set to FeatureId.SERIALNUMBEROK. In other cases it is set to FeatureId.SERIALNUMBERNOK.
        /// </summary>
        /// <param name="key">The physical key is choosen.</param>
        OperatingMode GetOperatingMode(UInt16 key, String productId);

        /// <summary>
        /// Try to get the operating mode of the software. This method is used for HASP key or DONGLE as protection.
        /// If the Sentinel protection is not achieved, or there is an issue with the current configuration 
        /// operating mode is set to FeatureId.SERIALNUMBEROK. In other cases it is set to FeatureId.SERIALNUMBERNOK.
        /// </summary>
        OperatingMode GetOperatingMode(String encryptedProtectionNumber, UInt16 key, String productId);

        /// <summary>
        /// Get the DEFAULT operating mode when M2M building from HASP key is achieved.
        /// This method is used for HASP key as protection.
        /// </summary>
        OperatingMode GetDefaultOperatingMode();

        /// <summary>
        /// Get the DEFAULT operating mode when M2M building from HASP/DONGLE API/CONFIG is achieved.
        /// This method is used for HASP key and DONGLE as protection.
        /// </summary>
        OperatingMode GetDefaultOperatingMode(String origine);

        /// <summary>
        /// Generate the encrypted protection number knowing the operating mode.
        /// </summary>
        String GenerateEncryptedProtectionNumber(OperatingMode operatingMode, UInt16 key);

        /// <summary>
        /// Generate the NOT encrypted protection number knowing the operating mode.
        /// </summary>
        string GenerateClearProtectionNumber(OperatingMode operatingMode);

        /// <summary>
        /// Get choosen physical key.
        /// </summary>
        UInt16 GetPhysicalKey();

        /// <summary>
        /// Get default physical key for PnfFactory.
        /// </summary>
        UInt16 GetPhysicalKeyForPNFactory();

        /// <summary>
        /// Try get choosen physical key.
        /// </summary>
        bool TryGetPhysicalKey(out UInt16 key);

        /// <summary>
        /// Set choose physical key.
        /// </summary>
        void SetPhysicalKey(UInt16 key);
    }
}
