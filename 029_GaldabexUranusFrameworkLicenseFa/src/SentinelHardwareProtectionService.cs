using Galdabex.Uranus.Framework.LicenseFactory.Configuration;
using Galdabex.Uranus.Framework.LicenseFactory.Model;

namespace Galdabex.Uranus.Framework.LicenseFactory
{
    /// <summary>
    /// Chooses default, custom or demonstration mode from the detected key and the encrypted
    /// protection number in configuration.
    /// </summary>
    public class SentinelHardwareProtectionService : ISentinelHardwareProtectionService 
    {
        internal const int OPERATINGMODEREVISION = 1;
        public const string OPTIONSSECTION = "encodedOptions";
        internal const string CUSTOMOPERATINGMODEKEY = "Custom";
        public const string DEMOOPERATINGMODEKEY = "Demonstration";
        public const string DEFAULTMODEKEY = "Default";
        public const int SHPID = 65528;


        ushort m_CurrentKey;
        string m_ProductId;

        /// <summary>
        /// Retourne le mode de fonctionnement en fonction de la clé.
        /// </summary>
        /// <returns></returns>
        public OperatingMode GetOperatingMode(string productId)
        {
            return GetOperatingMode(m_CurrentKey, productId);
        }

        /// <summary>
        /// Retourne le mode de fonctionnement en fonction d'une clé.
        /// </summary>
        /// <returns></returns>
        public OperatingMode GetOperatingMode(ushort key, string productId)
        {

            // On est en demo
            m_ProductId = productId;
            // m_ProductId must be assigned first, because the product check inside
            // GetDefaultOperatingMode reads it.
            OperatingMode om = GetDefaultOperatingMode(productId);
            // Without a valid key, the configured protection number is never read.
            if (om.Key == DEMOOPERATINGMODEKEY)
                return om;

            try
            {
                // A missing or undecryptable protection number surfaces as ShpException.
                ProtectionNumber pn = ReadProtectionNumberFromConfiguration(key);
                if (pn != null)
                    om.Initialize(pn);
            }
            catch (ShpException)
            {
                throw;
            }

            return om;
        }


        /// <summary>
        /// Retourne le mode de fonctionnement en fonction d'un numéro de protection.
        /// </summary>
        /// <param name="encryptedProtectionNumber">
        /// Le numéro de protection encrypté.
        /// </param>
        /// <param name="key">
        /// La clé de décryptage.
        /// </param>
        /// <returns>
        /// Le mode de fonctionnement configuré.
        /// </returns>
        public OperatingMode GetOperatingMode(string encryptedProtectionNumber, ushort key, string productId)
        {
            m_ProductId = productId;
            // The result is used only for its layout and dongle flag. The protection number is
            // still decrypted with key even when no dongle is found.
            OperatingMode om = GetDefaultOperatingMode(productId);

            var cryptographyService = new CryptographyServiceAdapter();
            try
            {
                // If key is VOIDKEY, Decrypt detects the physical key itself. Exceptions propagate
                // unwrapped, including one from a null decryption result.
                ProtectionNumber pn = new ProtectionNumber(cryptographyService.Decrypt(encryptedProtectionNumber, key));
                om.Initialize(pn);
            }
            catch (System.Exception )
            {
                throw;
            }

            return om;
        }

        /// <summary>
        /// Retourne le mode de fonctionnement par défaut.
        /// </summary>
        /// <returns></returns>
        public OperatingMode GetDefaultOperatingMode()
        {
            OperatingMode om = new OperatingMode();
            // Also refreshes m_CurrentKey, which the single-argument GetOperatingMode uses on its
            // next call.
            if (TryGetPhysicalKey(out m_CurrentKey))
            {
                om.IsDonglePresent = true;
                om.Initialize(DEFAULTMODEKEY, string.Empty , "PCWIN2");
                om.Key = DEFAULTMODEKEY;
            }
            else
            {
                om.IsDonglePresent = false;
                om.Initialize(DEMOOPERATINGMODEKEY, string.Empty, "PCWIN2");
                om.Key = DEMOOPERATINGMODEKEY;
            }
            return om;
        }

        public OperatingMode GetDefaultOperatingMode(string origine)
        {
            OperatingMode om = new OperatingMode();
            if (TryGetPhysicalKey(out m_CurrentKey))
            {
                om.IsDonglePresent = true;
                om.Initialize(DEFAULTMODEKEY, string.Empty, origine);
                om.Key = DEFAULTMODEKEY;
            }
            else
            {
                om.IsDonglePresent = false;
                om.Initialize(DEMOOPERATINGMODEKEY, string.Empty, origine);
                om.Key = DEMOOPERATINGMODEKEY;
            }
            return om;
        }


        /// <summary>
        /// Teste si la cl\u00e9 est valide.
        /// </summary>
        /// <param name="key">
        /// La clé détectée.
        /// </param>
        /// <returns>
        /// <b>True</b> : La clé est valide , <b>False</b> sinon.
        /// </returns>
        public bool TryGetPhysicalKey(out ushort key)
        {
            // Returns false with key set to the detected value when the product check fails; key
            // is VOIDKEY only when detection throws ShpException.
            var cryptographyService = new CryptographyServiceAdapter();
            try
            {
                key = cryptographyService.EnsurePhysicalKey();

                // Only ShpException is caught. A null serial number or a null m_ProductId makes
                // CheckProductKey throw past this method.
                if (CheckProductKey())
                    return true;
                else
                    return false;

            }
            catch (ShpException)
            {
                key = CryptographyServiceAdapter.VOIDKEY;
                return false;
            }
        }

        public string GetSerialNumber()
        {
            var configService = new ConfigurationService();
            return configService.ReadSetting(configService.SHP_SERIALNUMBER_SETTING);
        }

        private bool CheckProductKey()
        {
            var configService = new ConfigurationService();
            // The serial number must contain the product id as a substring.
            return configService.ReadSetting(configService.SHP_SERIALNUMBER_SETTING).Contains(m_ProductId);
        }



        /// <summary>
        /// Retourne la clé actuelle.
        /// </summary>
        /// <returns>
        /// la clé actuelle.
        /// </returns>
        public ushort GetPhysicalKey()
        {
            var cryptographyService = new CryptographyServiceAdapter();
            try
            {
                return cryptographyService.EnsurePhysicalKey();
            }
            catch (ShpException)
            {
                return CryptographyServiceAdapter.VOIDKEY;
            }
        }


        public ushort GetPhysicalKeyForPNFactory()
        {
            var cryptographyService = new CryptographyServiceAdapter();
            try {
                // Goes to the dongle directly, without reading the protection mode setting.
                return cryptographyService.EnsurePhysicalKeyForPNFactory();
            }
            catch (ShpException) {
                return CryptographyServiceAdapter.VOIDKEY;
            }
        }


        /// <summary>
        /// Affecte la cl\u00e9 actuelle.
        /// </summary>
        /// <param name="key">
        /// La clé actuelle.
        /// </param>
        public void SetPhysicalKey(ushort key)
        {
            var cryptographyService = new CryptographyServiceAdapter();
            cryptographyService.SetPhysicalKey(key);
            // Only m_CurrentKey persists beyond this call, because every other method builds its
            // own adapter.
            m_CurrentKey = key;
        }

        /// <summary>
        /// Génère le numéro de protection encrypté à partir du mode de fonctionnement courant.
        /// </summary>
        /// <param name="operatingMode">
        /// Le mode de fonctionnement courant.
        /// </param>
        /// <param name="key">
        /// La clé de cryptage.
        /// </param>
        /// <returns>
        /// Le numéro de protection encrypté.
        /// </returns>
        public string GenerateEncryptedProtectionNumber(OperatingMode operatingMode, ushort key)
        {
            // Starts from all-zero bits, so spare bits in each encoding encrypt as zero.
            ProtectionNumber pn = ProtectionNumber.NewProtectionNumber();
            operatingMode.SoftwareOptions.Write(pn);

            var cryptographyService = new CryptographyServiceAdapter();
            // With key VOIDKEY, the physical key is detected and used.
            return cryptographyService.Encrypt(pn.ToRaw(), key);
        }

        /// <summary>
        /// Génère le numéro de protection clair à partir du mode de fonctionnement courant.
        /// </summary>
        /// <param name="operatingMode">
        /// Le mode de fonctionnement courant.
        /// </param>
        /// <returns>
        /// Le numéro de protection clair.
        /// </returns>
        public string GenerateClearProtectionNumber(OperatingMode operatingMode)
        {
            ProtectionNumber pn = ProtectionNumber.NewProtectionNumber();
            operatingMode.SoftwareOptions.Write(pn);
            // Thirty uppercase hex digits with no dashes; the string constructor reads them back.
            return pn.ToString();
        }

        static ProtectionNumber ReadProtectionNumberFromConfiguration(ushort key)
        {
            var cryptographyService = new CryptographyServiceAdapter();
            var configService = new ConfigurationService();
            try
            {
                // An empty value and a decryption failure both end up in the catch below.
                string message = configService.EncodedOptionsSection.Settings[configService.SHP_PROTECTIONNUMBER_SETTING].Value;

                if (string.IsNullOrEmpty(message))
                    throw new ShpException("Le numéro de protection est introuvable dans le fichier de configuration.");

                ProtectionNumber pn = null;

                var cryptResults = cryptographyService.Decrypt(message, key);
                if (cryptResults != null)
                {
                    pn = new ProtectionNumber(cryptResults);
                }
                else
                {
                    throw new ShpException("Erreur de décryptage clé incompatible");
                }

                return pn;
            }
            catch (System.Exception ex)
            {
                // Any error, including the ShpExceptions thrown above, is rethrown with this
                // message and the original as its inner exception.
                throw new ShpException("Erreur de décryptage du numéro de protection", ex);
            }
        }

    }
}
