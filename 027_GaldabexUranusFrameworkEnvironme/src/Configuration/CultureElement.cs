/*
 * Configuration element giving the UI language name and the language resource subfolder name, each
 * read by key from the element's property bag.
 */
namespace Galdabex.Uranus.Framework.Environment.Configuration
{
    using System;
    using System.Configuration;

    public class CultureElement : ConfigurationElement
    {
        [ConfigurationProperty(Const.LANGUAGE_KEY_NAME, DefaultValue = Const.DEFAULT_LANG, IsRequired = true)]
        public String Language
        {
            get { return base[Const.LANGUAGE_KEY_NAME] as String; }
        }

        /// <summary>
        /// The folder defaults to the language constant, so it matches the default language name.
        /// </summary>
        [ConfigurationProperty(Const.LANGUAGE_RESOURCE_FOLDER_KEY_NAME, DefaultValue = Const.DEFAULT_LANG, IsRequired = true)]
        public String LanguageResourceFolder
        {
            get { return base[Const.LANGUAGE_RESOURCE_FOLDER_KEY_NAME] as String; }
        }
    }
}
