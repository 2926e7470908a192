/*
 * Custom configuration section exposing culture and OEM elements, loaded once and cached for the
 * process.
 */
namespace Galdabex.Uranus.Framework.Environment.Configuration
{
    using System.Configuration;
    using System.Web;
    using System.Web.Configuration;

    public class EnvironmentSettings : ConfigurationSection
    {
        private static EnvironmentSettings s_Instance;

        public static EnvironmentSettings GetInstance()
        {
            // The first call loads and caches the section; later calls reuse it, so config edits
            // at runtime go unseen.
            return s_Instance ?? (s_Instance = LoadSection());
        }

        [ConfigurationProperty("culture")]
        public CultureElement Culture
        {
            get { return (CultureElement)this["culture"]; }
        }

        [ConfigurationProperty("oem")]
        public CustomElement Oem
        {
            get { return (CustomElement)this["oem"]; }
        }

        private static EnvironmentSettings LoadSection()
        {
            // Web apps read the root web.config, others the executable's config; a missing section
            // yields a fresh instance, so this never returns null.
            return (HttpContext.Current != null ? WebConfigurationManager.OpenWebConfiguration("~") : ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None))
                .GetSection(Const.SECTION_CONFIGURATION) as EnvironmentSettings ?? new EnvironmentSettings();
        }
    }
}
