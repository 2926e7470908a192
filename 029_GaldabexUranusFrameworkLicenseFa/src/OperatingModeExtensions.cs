/*
 * Builds an OperatingMode's option layout from configuration, then fills option values from a
 * decoded ProtectionNumber. The first Initialize creates SoftwareOptions with one Encoding per
 * configured encoding and one EncodedOption per configured option, through AddEncoding and
 * AddOption, after it checks the revision and sizes. The second Initialize must come after the
 * first, because it reads values into those options and sets the mode key to custom, or to
 * demonstration when the read runs past the number.
 */
using System;
using System.Globalization;
using System.Linq;

using Galdabex.Uranus.Framework.LicenseFactory.Configuration;
using Galdabex.Uranus.Framework.LicenseFactory.Model;


namespace Galdabex.Uranus.Framework.LicenseFactory {
    public static class OperatingModeExtensions {
        public static void Initialize(this OperatingMode om, string operatingModeKey, string appPath, string origine) {
            if (operatingModeKey == null)
                throw new ArgumentNullException("operatingModeKey");

            if (appPath == null)
                throw new ArgumentNullException("appPath");

            om.SoftwareOptions = new SoftwareOptions();
            om.SoftwareOptions.Revision = SentinelHardwareProtectionService.OPERATINGMODEREVISION;
            om.SoftwareOptions.Encodings = new EncodingCollection();

            // appPath selects the configuration that SoftwareOptionsSection reads, and the
            // revision found there must equal OPERATINGMODEREVISION.
            var section = SoftwareOptionsSection.Section(appPath);

            if (section.Revision != SentinelHardwareProtectionService.OPERATINGMODEREVISION)
                throw new ShpException(string.Format(CultureInfo.InvariantCulture, "La révision de la configuration du mode de fonctionnement est invalide. Révision attendue : {0}", SentinelHardwareProtectionService.OPERATINGMODEREVISION));

            // Sizes are in bits, and the encodings must total 120 bits, the 15 bytes of a
            // ProtectionNumber. For example, encodings of 64, 40 and 16 bits pass, and any other
            // sum throws.
            if (section.Encodings.Cast<EncodingElement>().Sum(x => x.Size) != 120)
                throw new ShpException("La taille de la structure configurée doit être égale à 15 octets.");

            foreach (EncodingElement encodingelement in section.Encodings) {
                // Each encoding must also hold all its options; they may leave spare bits, which
                // the offset layout skips.
                if (encodingelement.Options.Cast<OptionElement>().Sum(x => x.Size) > encodingelement.Size)
                    throw new ShpException("La taille totale des options dépasse la taille de l'encodage.");

                Encoding encoding = om.AddEncoding(encodingelement.Key, encodingelement.Size);

                foreach (OptionElement option in encodingelement.Options) {
                    encoding.AddOption(option.Key, option.MaxValue, option.MinValue, option.Size, option.Caption);
                }
            }

        }


        public static void Initialize(this OperatingMode om, ProtectionNumber pn) {
            if (pn == null)
                throw new ArgumentNullException("pn");


            try {

                // SoftwareOptionsExtensions.Read places options at bit offsets. An offset past bit
                // 119 makes the bit array throw ArgumentOutOfRangeException, which selects
                // demonstration mode instead of failing.
                om.SoftwareOptions.Read(pn);
                om.Key = SentinelHardwareProtectionService.CUSTOMOPERATINGMODEKEY;

            }
            catch (ArgumentOutOfRangeException)  {
                om.Key = SentinelHardwareProtectionService.DEMOOPERATINGMODEKEY;
            }
        }


        private static Encoding AddOption(this Encoding encoding, string optionElementKey, int optionElementMaxValue, int optionElementMinValue, int optionElementSize, string optionElementCaption) {
            var newOption = new EncodedOption();
            newOption.Key = optionElementKey;
            newOption.MaxValue = optionElementMaxValue;
            newOption.MinValue = optionElementMinValue;
            newOption.Size = optionElementSize;
            // A new option starts at its maximum value until Read overwrites it.
            newOption.Value = optionElementMaxValue;
            newOption.Caption = optionElementCaption;
            newOption.Encoding = encoding;
            encoding.EncodedOptions.Add(newOption);
            return encoding;
        }


        private static Encoding AddEncoding(this OperatingMode om, string encodingKey, int encodingValue) {
            var encoding = new Encoding();
            encoding.Key = encodingKey;
            encoding.Size = encodingValue;
            // These back-references let an encoding reach its SoftwareOptions and let an option
            // reach its encoding.
            encoding.SoftwareOption = om.SoftwareOptions;
            encoding.EncodedOptions = new EncodedOptionCollection();
            om.SoftwareOptions.Encodings.Add(encoding);
            return encoding;
        }
    }
}
