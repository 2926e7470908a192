/*
 * Wraps a Cryptographer so that its key comes from a 16-bit value: a word read from a dongle
 * through the Superpro wrapper, a number cut from a soft serial in configuration, or a key passed
 * in by the caller. EnsurePhysicalKey and EnsurePhysicalKeyForPNFactory find that value and hand
 * it to SetPhysicalKey, which derives a new key inside the shared Cryptographer. The byte methods
 * set or look up the key before each call, so they use whichever key was set last. Encrypt and
 * Decrypt add a hyphen-grouped hex text layer over the byte methods.
 */
using System;
using System.Globalization;
using System.Text;
using System.Configuration;

using Galdabex.Uranus.Framework.LicenseFactory.SafeNet;
using Galdabex.Uranus.Framework.LicenseFactory.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory {
    internal class CryptographyServiceAdapter {
        /// <summary>
        /// Zero means no key was given: the encrypt and decrypt methods then look the key up
        /// through EnsurePhysicalKey instead of using it.
        /// </summary>
        public const ushort VOIDKEY = 0;
        /// <summary>
        /// Passed to RNBOsproFindFirstUnit to pick which attached unit is opened.
        /// </summary>
        private const ushort DEVID = 34228;

        /// <summary>
        /// Holds the key state: each SetPhysicalKey call replaces the key derived in it, and every
        /// later encrypt or decrypt uses that key.
        /// </summary>
        private Cryptographer m_CryptographyService;
        public CryptographyServiceAdapter() {
            m_CryptographyService = new Cryptographer();

        }

        /// <summary>
        /// Returns the 16-bit key and installs it in the Cryptographer. With BypassDongle set to
        /// true in appSettings it returns 0 and installs nothing; a missing or unparsable setting
        /// counts as false. Otherwise the protection mode setting chooses the dongle or soft path,
        /// and any other value, or a failure reading the setting, throws ShpException.
        /// </summary>
        public ushort EnsurePhysicalKey() {
            UInt32 retcode = UInt32.MaxValue;
            UInt16 ramData = 0;

            bool parseRes = false;
            Boolean.TryParse(ConfigurationManager.AppSettings["BypassDongle"], out parseRes);
            

            if (parseRes)
                return 0;

            var configService = new ConfigurationService();
            string protectionModesetting;
            try {
                protectionModesetting = configService.ReadSetting(configService.SHP_PROTECTIONMODE_SETTING);
            }
            catch (Exception)
            {
                throw new ShpException("Dongle absent ou invalide.");
            }

            if (protectionModesetting == configService.SHP_PMDongle)
            {
                Int32 i = 0;
                // The probe runs at most once, because i starts at 0 and a failed or zero read
                // moves it to 1.
                while (i < 1 && ramData == 0) {
                    // The session is set up in this order (format packet, initialize, standalone
                    // server, terminal check) before the unit lookup, and it is disposed after
                    // each attempt.
                    using (Superpro protection = new Superpro()) {
                        protection.RNBOsproFormatPacket(Superpro.SPRO_APIPACKET_SIZE);
                        protection.RNBOsproInitialize();
                        protection.RNBOsproSetContactServer("RNBO_STANDALONE");
                        protection.RNBOsproCheckTerminalService(0);
                        retcode = protection.RNBOsproFindFirstUnit(DEVID);
                        if (retcode == 0) {
                            retcode = protection.RNBOsproRead(0, ref ramData);
                        }
                    }

                    if (retcode != 0 || ramData == 0) {
                        i++;
                    }
                }

                // Only the return code is checked, so a unit that reads a zero word still succeeds
                // and installs key 0.
                if (retcode != 0) {
                    throw new ShpException("Dongle absent ou invalide.");
                }
                SetPhysicalKey(ramData);
            } 
            else if (protectionModesetting == configService.SHP_PMSoft){
                // Clé soft
                var serialNumber = configService.ReadSetting(configService.SHP_SERIALNUMBER_SETTING);
                if (serialNumber != null)
                {
                    try
                    {
                        // The key is the last five characters of the serial, parsed and truncated
                        // to 16 bits: '…12345' gives 12345 and '…70000' gives 70000 − 65536 =
                        // 4464. A serial shorter than five characters, or one with non-digits
                        // there, ends in the format error below.
                        ramData = unchecked((UInt16)Convert.ToUInt32(serialNumber.Substring(serialNumber.Length - 5, 5)));
                        retcode = 0;

                    }
                    catch (Exception)
                    {
                        throw new ShpException("N° de série lu dans shp.config a un format non valide.");
                    }
                }

                // retcode still holds its starting value here only when the serial setting is
                // null.
                if (retcode != 0)
                {
                    throw new ShpException("Clé soft invalide.");
                }
                SetPhysicalKey(ramData);
            }
            else
            {
                throw new ShpException("Clé soft invalide.");
            }
            
            return ramData;
        }


        /// <summary>
        /// Runs the same dongle probe as the dongle branch of EnsurePhysicalKey but skips the
        /// protection mode setting, so the soft serial is not used here.
        /// </summary>
        public ushort EnsurePhysicalKeyForPNFactory() {
            UInt32 retcode = UInt32.MaxValue;
            UInt16 ramData = 0;

            bool parseRes = false;
            Boolean.TryParse(ConfigurationManager.AppSettings["BypassDongle"], out parseRes);

            if (parseRes)
                return 0;

            Int32 i = 0;
            while (i < 1 && ramData == 0) {
                using (Superpro protection = new Superpro()) {
                    protection.RNBOsproFormatPacket(Superpro.SPRO_APIPACKET_SIZE);
                    protection.RNBOsproInitialize();
                    protection.RNBOsproSetContactServer("RNBO_STANDALONE");
                    protection.RNBOsproCheckTerminalService(0);
                    retcode = protection.RNBOsproFindFirstUnit(DEVID);
                    if (retcode == 0) {
                        retcode = protection.RNBOsproRead(0, ref ramData);
                    }
                }

                if (retcode != 0 || ramData == 0) {
                    i++;
                }
            }

            if (retcode != 0) {
                throw new ShpException("Dongle absent ou invalide.");
            }

            SetPhysicalKey(ramData);

            return ramData;
        }



        /// <summary>
        /// BitConverter yields the two bytes in machine byte order; for example, 0x1234 becomes 34
        /// 12 on a little-endian machine. Those bytes are the password from which GenerateKey
        /// derives the cipher key.
        /// </summary>
        public void SetPhysicalKey(ushort key) {
            m_CryptographyService.GenerateKey(BitConverter.GetBytes(key));
        }

        public byte[] EncryptStream(byte[] dataStream, ushort key) {
            // With VOIDKEY the return value is dropped because EnsurePhysicalKey has already
            // installed the key. Under BypassDongle nothing is installed, and the key from the
            // Cryptographer constructor or an earlier call stays in use.
            if (key == VOIDKEY)
                EnsurePhysicalKey();
            else
                SetPhysicalKey(key);
            return m_CryptographyService.EncryptStream(dataStream);
        }
        public byte[] DecryptStream(byte[] dataStream, ushort key) {
            if (key == VOIDKEY)
                EnsurePhysicalKey();
            else
                SetPhysicalKey(key);
            // May return null, since Cryptographer.DecryptStream returns null when reading the
            // decrypted stream throws, for example on a wrong key.
            return m_CryptographyService.DecryptStream(dataStream);
        }

        public string Encrypt(byte[] data, ushort key) {
            if (data == null)
                throw new ArgumentNullException("data");

            byte[] ramData = EncryptStream(data, key);
            var builder = new StringBuilder();
            int i = 0;
            foreach (var b in ramData) {
                // A hyphen comes before every fourth byte after the first, which forms groups of
                // four bytes: 16 bytes print as four runs of eight hex digits joined by hyphens.
                if (i % 4 == 0 && i != 0)
                    builder.AppendFormat("-{0:X2}", b);
                else
                    builder.AppendFormat("{0:X2}", b);

                i++;
            }
            return builder.ToString();
        }


        public byte[] Decrypt(string text, ushort key) {
            if (text == null)
                throw new ArgumentNullException("text");
            // Hyphens are dropped so that any grouping parses. The integer division ignores an odd
            // trailing digit, and a non-hex pair throws FormatException.
            string textToDecrypt = text.Replace("-", string.Empty);
            int byteCount = textToDecrypt.Length / 2;
            var ramData = new byte[byteCount];
            for (int i = 0; i < byteCount; i++) {
                byte b = byte.Parse(textToDecrypt.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                ramData[i] = b;
            }
            return DecryptStream(ramData, key);  
        }
    }

}
