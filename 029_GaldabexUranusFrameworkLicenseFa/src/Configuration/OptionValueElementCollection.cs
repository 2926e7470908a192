/*
 * Holds a mode's OptionValueElement entries, indexed by position and identified by their Key, so
 * each option key names one entry.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class OptionValueElementCollection : ConfigurationElementCollection
    {
        #region ConfigurationElementCollection

        public new OptionValueElement this[int index]
        {
            get { return BaseGet(index) as OptionValueElement; }
            // Replacing at an index removes the current element and inserts the new one there, so
            // the count stays the same.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }

                BaseAdd(index, value);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new OptionValueElement();
        }

        /// <summary>
        /// The Key is the identity the base class uses for lookups and duplicate handling.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((OptionValueElement)element).Key;
        }

        #endregion
    }
}
