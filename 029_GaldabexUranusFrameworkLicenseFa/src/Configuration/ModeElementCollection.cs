/*
 * Holds the ModeElement entries of the section, indexed by position and identified in the base
 * collection by their Key.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class ModeElementCollection : ConfigurationElementCollection
    {
        #region ConfigurationElementCollection

        public new ModeElement this[int index]
        {
            get { return BaseGet(index) as ModeElement; }
            // Removing and then inserting at the same index swaps the element in place without
            // moving its neighbours.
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
            return new ModeElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ModeElement)element).Key;
        }

        #endregion
    }
}
