/*
 * Defines one option inside an encoding: a key, a size, a value range and an optional caption,
 * read from an add item of the options list.
 */
using System;
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class OptionElement : ConfigurationElement
    {
        #region ConfigurationElement

        [ConfigurationProperty("key", IsRequired = true)]
        [StringValidator(MaxLength = 60, InvalidCharacters = "~!@#$%^&*()[]{}/;'\"|\\")]
        public string Key
        {
            get { return this["key"] as string; }
        }

        /// <summary>
        /// Size, MaxValue and MinValue each have an upper limit of 65535 and no lower limit set
        /// here.
        /// </summary>
        [ConfigurationProperty("size", IsRequired = true)]
        [IntegerValidator(MaxValue = UInt16.MaxValue)]
        public int Size
        {
            get { return (int)this["size"]; }
        }

        /// <summary>
        /// Nothing here checks that MinValue is at most MaxValue, or that the range fits in Size.
        /// </summary>
        [ConfigurationProperty("maxValue", IsRequired = true)]
        [IntegerValidator(MaxValue = UInt16.MaxValue)]
        public int MaxValue
        {
            get { return (int)this["maxValue"]; }
        }

        [ConfigurationProperty("minValue", IsRequired = true)]
        [IntegerValidator(MaxValue = UInt16.MaxValue)]
        public int MinValue
        {
            get { return (int)this["minValue"]; }
        }

        /// <summary>
        /// Caption accepts apostrophes, which Key rejects.
        /// </summary>
        [ConfigurationProperty("caption", IsRequired = false)]
        [StringValidator(MaxLength = 60, InvalidCharacters = "~!@#$%^&*()[]{}/;\"|\\")]
        public string Caption
        {
            get { return this["caption"] as string; }
        }

        #endregion
    }
}
