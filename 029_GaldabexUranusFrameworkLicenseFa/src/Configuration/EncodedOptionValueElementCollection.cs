/*
 * Keyed configuration collection whose EncodedOptionValueElement entries are found and replaced by
 * their Key string rather than by position.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class EncodedOptionValueElementCollection : ConfigurationElementCollection
    {
        #region ConfigurationElementCollection

        public new EncodedOptionValueElement this[string key]
        {
            get { return BaseGet(key) as EncodedOptionValueElement; }
            // Assigning to a key that is already present removes the old element first, so the new
            // one ends up as the single entry for that key.
            set
            {
                if (BaseGet(key) != null)
                {
                    BaseRemove(key);
                }
                
                BaseAdd(value);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new EncodedOptionValueElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The base class uses this Key for BaseGet(key) lookups and to decide whether two
            // elements are the same entry.
            return ((EncodedOptionValueElement)element).Key;
        }

        #endregion
    }
}
