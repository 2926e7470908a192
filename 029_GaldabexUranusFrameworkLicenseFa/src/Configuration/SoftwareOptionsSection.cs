using System.Configuration;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Configuration;

namespace Galdabex.Uranus.Framework.LicenseFactory.Configuration
{
    public class SoftwareOptionsSection : ConfigurationSection
    {
        #region ConfigurationSection

        [ConfigurationProperty("revision", IsRequired = true)]
        public int Revision
        {
            get { return (int)this["revision"]; }            
        }

        /// <summary>
        /// Inside the encodings list, each item is written as an encoding tag, and in the modes
        /// list below it is a mode tag.
        /// </summary>
        [ConfigurationProperty("encodings", IsRequired = true)]
        [ConfigurationCollection(typeof(EncodingElementCollection), AddItemName = "encoding", ClearItemsName = "clear", RemoveItemName = "remove")]
        public EncodingElementCollection Encodings
        {
            get { return this["encodings"] as EncodingElementCollection ?? new EncodingElementCollection(); }
        }

        /// <summary>
        /// Modes is optional, while Encodings is required.
        /// </summary>
        [ConfigurationProperty("modes", IsRequired = false)]
        [ConfigurationCollection(typeof(ModeElementCollection), AddItemName = "mode", ClearItemsName = "clear", RemoveItemName = "remove")]
        public ModeElementCollection Modes
        {
            get { return this["modes"] as ModeElementCollection ?? new ModeElementCollection(); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Name of the section looked up in the opened configuration file.
        /// </summary>
        private static string CONFIGURATIONSECTION = "softwareOptions";

        /// <summary>
        /// Return current software options section.
        /// </summary>
        public static SoftwareOptionsSection Section(string appPath)
        {
            System.Configuration.Configuration configuration = null;

            // A null HttpContext.Current means no web request is in progress, so the executable's
            // own config file is opened instead.
            if (HttpContext.Current == null)
            {
                configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }
            else
            {
                // "~" opens the web application's root configuration.
                configuration = WebConfigurationManager.OpenWebConfiguration("~");
            }            

            // If the section is missing or is of another type, a new section with no entries is
            // returned, so callers never receive null.
            return configuration.GetSection(CONFIGURATIONSECTION) as SoftwareOptionsSection ?? new SoftwareOptionsSection();
        }

        #endregion
    }
}
