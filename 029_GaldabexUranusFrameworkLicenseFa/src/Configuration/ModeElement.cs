/*
 * Describes one operating mode: a required key, an optional caption, three optional boolean
 * restrictions and an optional list of option values. Each element comes from a mode item inside
 * the section's modes list.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class ModeElement : ConfigurationElement
    {
        #region ConfigurationElement

        [ConfigurationProperty("key", IsRequired = true)]
        [StringValidator(MaxLength = 60, InvalidCharacters = "~!@#$%^&*()[]{}/;'\"|\\")]
        public string Key
        {
            get { return this["key"] as string; }
        }

        /// <summary>
        /// Unlike Key, the caption may contain an apostrophe, because the quote character is
        /// missing from this invalid-character list.
        /// </summary>
        [ConfigurationProperty("caption", IsRequired = false)]
        [StringValidator(MaxLength = 60, InvalidCharacters = "~!@#$%^&*()[]{}/;\"|\\")]
        public string Caption
        {
            get { return this["caption"] as string; }
        }

        /// <summary>
        /// This flag and the two restrictions below default to true, so a mode that leaves them out
        /// gets all three set.
        /// </summary>
        [ConfigurationProperty("manualStartup", IsRequired = false, DefaultValue = true)]
        public bool ManualStartup
        {
            get { return (bool)this["manualStartup"]; }
        }

        [ConfigurationProperty("restrictedCommunication", IsRequired = false, DefaultValue = true)]
        public bool RestrictedCommunication
        {
            get { return (bool)this["restrictedCommunication"]; }
        }

        [ConfigurationProperty("restrictedContinuousUse", IsRequired = false, DefaultValue = true)]
        public bool RestrictedContinuousUse
        {
            get { return (bool)this["restrictedContinuousUse"]; }
        }

        [ConfigurationProperty("optionValues", IsRequired = false)]
        [ConfigurationCollection(typeof(OptionValueElementCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
        public OptionValueElementCollection OptionValues
        {
            // An absent or mismatched optionValues entry yields a new empty collection rather than
            // null.
            get { return this["optionValues"] as OptionValueElementCollection ?? new OptionValueElementCollection(); }
        }

        #endregion
    }
}
