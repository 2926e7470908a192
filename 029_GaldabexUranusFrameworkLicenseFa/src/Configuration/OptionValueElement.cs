/*
 * Assigns a value to one option by its key within a mode; this is read from an add item of the
 * mode's optionValues list.
 */
using System;
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class OptionValueElement : ConfigurationElement
    {
        #region ConfigurationElement

        [ConfigurationProperty("key", IsRequired = true)]
        [StringValidator(MaxLength = 60, InvalidCharacters = "~!@#$%^&*()[]{}/;'\"|\\")]
        public string Key
        {
            get { return this["key"] as string; }
        }

        /// <summary>
        /// Value must not exceed 65535; no lower limit is set here.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = true)]
        [IntegerValidator(MaxValue = UInt16.MaxValue)]
        public int Value
        {
            get { return (int)this["value"]; }
        }

        #endregion
    }
}
