using System.Globalization;

namespace Galdabex.Lansario.Framework.ResourcesLoading {
    /// <summary>
    /// Implements basic bahavior for <see cref="IResourcesLoader"/>.
    /// </summary>
    public abstract class AbstractResourcesLoader : IResourcesLoader {
        /// <summary>
        /// Culture used to retrieve resources.
        /// </summary>
        private CultureInfo m_Culture;

        /// <summary>
        /// Default builder for <see cref="AbstractResourcesLoader"/>.
        /// </summary>
        protected AbstractResourcesLoader() {
            // The culture is captured once here; later changes to the thread culture do not affect
            // this instance.
            m_Culture = CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Builder for <see cref="AbstractResourcesLoader"/> with a specific culture.
        /// </summary>
        /// <param name="culture">The culture used to retrieve resources.</param>
        protected AbstractResourcesLoader(CultureInfo culture) {
            // No null check: a null culture is stored as is and passed on to every lookup.
            m_Culture = culture;
        }

        /// <summary>
        /// Gets the culture used to retrieve resources.
        /// </summary>
        public CultureInfo Culture {
            get { return m_Culture; }
            // Setter is protected so derived loaders can pick their culture after construction, as
            // the configuration-based constructor does.
            protected set { m_Culture = value; }
        }

        public abstract string Get(string resourceId);

        public abstract string GetFormat(string resourceId, params object[] args);

        public abstract T Get<T>(string resourceId);

        /// <summary>
        /// Gets an object stored in resources.
        /// </summary>
        /// <typeparam name="T">Type of object to retrieve.</typeparam>
        /// <param name="resourceId">Resource identifiant.</param>
        /// <param name="culture">Culture that wants the resource.</param>
        /// <returns>Stored object of the demanded type.</returns>
        protected abstract T Get<T>(string resourceId, CultureInfo culture);
    }
}
