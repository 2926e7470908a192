/*
 * Describes one encoding entry of the softwareOptions section: a required key, a required size and
 * a required nested list of option definitions, all read from the XML by the configuration system.
 */
using System;
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class EncodingElement : ConfigurationElement
    {
        #region ConfigurationElement

        /// <summary>
        /// Key is limited to 60 characters and must not contain any of the listed punctuation.
        /// </summary>
        [ConfigurationProperty("key", IsRequired = true)]
        [StringValidator(MaxLength = 60, InvalidCharacters = "~!@#$%^&*()[]{}/;'\"|\\")]
        public string Key
        {
            get { return this["key"] as string; }
        }

        /// <summary>
        /// Only an upper bound of 65535 is set; the validator sets no lower bound here.
        /// </summary>
        [ConfigurationProperty("size", IsRequired = true)]
        [IntegerValidator(MaxValue = UInt16.MaxValue)]
        public int Size
        {
            get { return (int)this["size"]; }
        }

        [ConfigurationProperty("options", IsRequired = true)]
        [ConfigurationCollection(typeof(OptionElementCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
        public OptionElementCollection Options
        {
            // Falls back to a new empty collection, so callers can iterate without a null check.
            get { return this["options"] as OptionElementCollection ?? new OptionElementCollection(); }
        }

        #endregion
    }
}
