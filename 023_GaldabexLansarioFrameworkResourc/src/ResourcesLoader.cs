using System.Collections;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using System;


namespace Galdabex.Lansario.Framework.ResourcesLoading {
    /// <summary>
    /// Loads resources binaries from resource files.
    /// </summary>
    public class ResourcesLoader : AbstractResourcesLoader {

        /// <summary>
        /// Error message used when a resource cannot be retrieved.
        /// </summary>
        private const string ERROR_RETRIEVING_RESOURCE = "Error retrieving resource";

        /// <summary>
        /// Default culture.
        /// </summary>
        private const string DEFAULT_CULTURE = "fr-FR";

        /// <summary>
        /// Manager of the resource file.
        /// </summary>
        private ResourceManager m_ResourceManager;

        /// <summary>
        /// Default builder for <see cref="ResourcesLoader"/>.
        /// </summary>
        public ResourcesLoader()
            : this(CultureInfo.CurrentCulture) {
        }

        /// <summary>
        /// Builder for <see cref="ResourcesLoader"/>.
        /// </summary>
        /// <param name="culture">The currently used culture.</param>
        public ResourcesLoader(CultureInfo culture)
            : base(culture) {
            //Initialization of the resource manager with the resources of this type.
            m_ResourceManager = new ResourceManager(typeof(ResourcesLoader));
        }

        /// <summary>
        /// Resource loader for a specific resource assembly.
        /// </summary>
        /// <param name="resourceName">Resource name.</param>
        /// <param name="resourceAssembly">Resource assembly.</param>
        public ResourcesLoader(string resourceName, Assembly resourceAssembly)
            : base(CultureInfo.CurrentCulture) {
            // Initialization of the resource manager.
            m_ResourceManager = new ResourceManager(resourceName, resourceAssembly);
        }

        /// <summary>
        /// Resource loader with the culture read from the configuration.
        /// </summary>
        /// <param name="resourceName">Resource name.</param>
        /// <param name="resourceAssemblyName">Resource assembly name.</param>
        public ResourcesLoader(string resourceName, string resourceAssemblyName) {
            var resourceNameSave = resourceName;
            var section = ConfigurationManager.GetSection("Language") as Hashtable;
            // The custom path runs only when the configured name differs from fr-FR; a missing
            // section or key, or an explicit fr-FR, loads the neutral assembly directly.
            var withCustomLanguage = section != null && section.ContainsKey("CultureName") && section["CultureName"].ToString() != DEFAULT_CULTURE;
            var cultureName = withCustomLanguage ? section["CultureName"].ToString() : DEFAULT_CULTURE;

            // The base constructor ran without a culture, so the culture must be set here before
            // it is used to build the satellite names.
            Culture = new CultureInfo(cultureName);
            // Changes the UI culture of the calling thread as a side effect, not just this loader.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cultureName);

            Assembly resourceAssembly = null;

            try {
                // Throws for a malformed name; the catch then retries with the raw name, which
                // fails again outside any handler.
                var resourceAssemblyNameParameter = new AssemblyName(resourceAssemblyName);

                // For a configured "en-US", the names become "{resourceName}.en" and
                // "{assembly}.resources" with culture "en"; only the two-letter language is used,
                // so region variants share one satellite.
                if (withCustomLanguage) {
                    // ResourceName format: {ControlName}.{Culture}
                    resourceName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", resourceName, Culture.TwoLetterISOLanguageName);

                    // Culture of the satellite assembly.
                    resourceAssemblyNameParameter.CultureInfo = new CultureInfo(Culture.TwoLetterISOLanguageName);

                    // ResourceAssemblyName format: {LibraryName}.resources, Version=x.x.x.x, Culture={Culture}, PublicKeyToken=null
                    resourceAssemblyNameParameter.Name = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", resourceAssemblyNameParameter.Name, "resources");
                }

                resourceAssembly = Assembly.Load(resourceAssemblyNameParameter);
            }
            catch {
                // Any failure, including a missing satellite assembly, falls back to the default
                // resources. Culture still holds the configured culture, so lookups keep asking
                // for it while the thread UI culture is reset to fr-FR.
                cultureName = DEFAULT_CULTURE;
                // The culture suffix must be stripped, or the default assembly would be searched
                // for a resource named for the satellite.
                resourceName = resourceNameSave;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cultureName);
                // Unlike the try block, this load is unguarded: if the default assembly is
                // missing, the constructor throws.
                resourceAssembly = Assembly.Load(resourceAssemblyName);
            }

            // Initialization of the resource manager.
            m_ResourceManager = new ResourceManager(resourceName, resourceAssembly);
        }

        /// <summary>
        /// Resource loader with specific culture information.
        /// </summary>
        /// <param name="resourceName">Resource name.</param>
        /// <param name="resourceAssemblyName">Resource assembly name.</param>
        /// <param name="resourceCultureName">Resource culture name.</param>
        public ResourcesLoader(string resourceName, string resourceAssemblyName, string resourceCultureName)
            : base(new CultureInfo(resourceCultureName)) {

            // Sets the UI culture of the calling thread as well as the loader's own culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(resourceCultureName);

            // Initialization of the assembly in which the resources are stored.
            Assembly resourceAssembly = Assembly.Load(resourceAssemblyName);

            // Initialization of the resource manager.
            m_ResourceManager = new ResourceManager(resourceName, resourceAssembly);
        }

        /// <summary>
        /// Gets the resource of the specified identifiant in the loaded resource file.
        /// </summary>
        /// <param name="resourceId">Resource identifiant.</param>
        /// <returns>The resource.</returns>
        public override string Get(string resourceId) {
            string resource;

            try {
                // Returns null for an unknown id instead of throwing; only manager failures are
                // wrapped.
                resource = m_ResourceManager.GetString(resourceId, Culture);
            }
            catch (Exception ex) {
                throw new ResourcesLoaderException(ERROR_RETRIEVING_RESOURCE, ex);
            }

            return resource;
        }

        public override string GetFormat(string resourceId, params object[] args) {
            string resource;

            try {
                // This method never throws: errors and missing ids come back as marker text, so
                // callers must not test the result for null.
                resource = m_ResourceManager.GetString(resourceId, Culture);

                if (resource != null) {
                    // Formatting uses the loader culture, so "{0:N2}" with 1234.5 gives "1 234,50"
                    // under fr-FR.
                    resource = string.Format(Culture, resource, args);
                }
            }
            catch (Exception ex) {
                return string.Format("### RESOURCE ERROR [{0}] : {1}", resourceId, ex.Message);
            }

            return resource ?? string.Format("### RESOURCE [{0}] NOT FOUND ###", resourceId);
        }

        /// <summary>
        /// Gets an object stored in resources.
        /// </summary>
        /// <typeparam name="T">Type of object to retrieve.</typeparam>
        /// <param name="resourceId">Resource identifiant.</param>
        /// <returns>Stored object of the demanded type.</returns>
        public override T Get<T>(string resourceId) {
            return Get<T>(resourceId, Culture);
        }

        /// <summary>
        /// Gets an object stored in resources.
        /// </summary>
        /// <typeparam name="T">Type of object to retrieve.</typeparam>
        /// <param name="resourceId">Resource identifiant.</param>
        /// <param name="culture">Culture that wants the resource.</param>
        /// <returns>Stored object of the demanded type.</returns>
        protected override T Get<T>(string resourceId, CultureInfo culture) {
            var resource = default(T);

            try {
                // A missing id gives null, so the cast yields null for reference types but throws
                // for value types, and that is wrapped as a ResourcesLoaderException.
                resource = (T)m_ResourceManager.GetObject(resourceId, culture);
            }
            catch (Exception ex) {
                throw new ResourcesLoaderException(ERROR_RETRIEVING_RESOURCE, ex);
            }

            return resource;
        }
    }
}
