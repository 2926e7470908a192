namespace Galdabex.Uranus.Framework.Environment.Configuration
{
    using System;
    using System.Configuration;

    public class CustomElement : ConfigurationElement
    {
        /// <summary>
        /// Company and product also name the data folders UranusEnvironment creates, so changing
        /// them moves those folders.
        /// </summary>
        [ConfigurationProperty(Const.COMPANY_KEY_NAME, DefaultValue = Const.DEFAULT_COMPANY, IsRequired = false)]
        public String Company
        {
            get { return base[Const.COMPANY_KEY_NAME] as String; }
        }

        [ConfigurationProperty(Const.PRODUCT_KEY_NAME, DefaultValue = Const.DEFAULT_PRODUCT, IsRequired = false)]
        public String Product
        {
            get { return base[Const.PRODUCT_KEY_NAME] as String; }
        }

        [ConfigurationProperty(Const.COPYRIGHT_KEY_NAME, DefaultValue = Const.DEFAULT_COPYRIGHT, IsRequired = false)]
        public String Copyright
        {
            get { return base[Const.COPYRIGHT_KEY_NAME] as String; }
        }
    }
}
