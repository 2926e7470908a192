/*
 * Defines the section that ConfigurationService reads. It is a default collection of add elements,
 * and each one needs a key and a value that are checked by string validators when the section
 * loads. The properties have only getters, so values are changed by editing the XML file directly.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    /// <summary>
    /// Encoded Options Section
    /// </summary>
    public class EncodedOptionsSection : ConfigurationSection
    {
        ///<summary>
        /// Collection of <see cref="EncodedOptionValueElement"/> elements.
        ///</summary>
        [ConfigurationProperty("", IsDefaultCollection = true, IsRequired = false)]
        [ConfigurationCollection(typeof(OptionValueElementCollection),
            AddItemName = "add",
            ClearItemsName = "clear",
            RemoveItemName = "remove")]
        public EncodedOptionValueElementCollection Settings
        {
            get
            {
                // If no collection is stored, a new empty one is returned, so Settings can be
                // indexed without a null check; that fallback collection is not attached to the
                // section.
                return (EncodedOptionValueElementCollection) this[""] ?? new EncodedOptionValueElementCollection();
            }
        }
    }

    /// <summary>
    /// A configuration element for indivdual name/value items.
    /// </summary>
    public class EncodedOptionValueElement : ConfigurationElement
    {
        /// <summary>
        /// A key longer than 60 characters, or one containing any listed character, fails
        /// validation on load.
        /// </summary>
        [ConfigurationProperty("key", IsRequired = true)]
        [StringValidator(InvalidCharacters = "~!@#$%^&*()[]{}/;'\"|\\", MaxLength = 60)]
        public string Key
        {
            get { return this["key"] as string; }

        }

        [ConfigurationProperty("value", IsRequired = true)]
        [StringValidator(InvalidCharacters = "~!@#$%^&*()[]{}/;'\"|\\")]
        public string Value
        {
            get { return (string)this["value"]; }
        }
    }
}
