/*
 * Holds the OptionElement entries of an encoding, indexed by position and identified by their Key.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class OptionElementCollection : ConfigurationElementCollection
    {
        #region ConfigurationElementCollection

        public new OptionElement this[int index]
        {
            get { return BaseGet(index) as OptionElement; }
            // Replaces the element at this index by removing it and inserting the new one at the
            // same position.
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
            return new OptionElement();
        }

        /// <summary>
        /// Two options with the same Key count as the same entry for the base collection.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((OptionElement)element).Key;
        }

        #endregion
    }
}
