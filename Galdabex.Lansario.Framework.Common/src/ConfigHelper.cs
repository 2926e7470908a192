/*
 * Reads one string value from a named configuration section that loads as a Hashtable, and throws
 * ConfigurationErrorsException when the section or key is absent.
 */
using System.Configuration;
using System.Collections;
using System.Globalization;

namespace Galdabex.Lansario.Framework.Common
{
    public static class ConfigHelper
    {
        private const string KEY_MISSING_MESSAGE = "Config key '{0}' is missing in section {1}";
        private const string SECTION_MISSING_MESSAGE = "Section '{0}' is missing";

        public static string GetValue(string section, string key)
        {
            // Null or empty section and key names are rejected before any lookup.
            if (string.IsNullOrEmpty(section))
                throw new System.ArgumentException("section is required", "section");

            if (string.IsNullOrEmpty(key))
                throw new System.ArgumentException("key is required", "key");

            // The as cast gives null both for a missing section and for one whose handler returns
            // another type, so both are reported as a missing section.
            var hash = ConfigurationManager.GetSection(section) as System.Collections.Hashtable;
            if (hash != null)
            {
                if (hash.ContainsKey(key))
                {
                    return hash[key].ToString();
                }

                throw new ConfigurationErrorsException(string.Format(CultureInfo.InvariantCulture,KEY_MISSING_MESSAGE, key, section));
            }

            throw new ConfigurationErrorsException(string.Format(CultureInfo.InvariantCulture,SECTION_MISSING_MESSAGE, section));
        }
    }
}
