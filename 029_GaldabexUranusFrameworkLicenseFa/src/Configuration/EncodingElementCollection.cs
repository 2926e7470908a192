/*
 * Holds the EncodingElement entries of the section, indexed by position, with each entry's Key as
 * its identity in the base collection.
 */
using System.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class EncodingElementCollection : ConfigurationElementCollection
    {
        #region ConfigurationElementCollection

        public new EncodingElement this[int index]
        {
            get { return BaseGet(index) as EncodingElement; }
            // Removing and then inserting at the same index replaces the element in place and
            // keeps the order of the others.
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
            return new EncodingElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((EncodingElement)element).Key;
        }

        #endregion
    }
}
