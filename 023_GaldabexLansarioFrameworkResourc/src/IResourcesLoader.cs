using System.Globalization;

namespace Galdabex.Lansario.Framework.ResourcesLoading {
    /// <summary>
    /// Basic interface to retrieve resources.
    /// </summary>
    public interface IResourcesLoader {

        /// <summary>
        /// Gets the culture used by this instance.
        /// </summary>
        CultureInfo Culture { get; }

        /// <summary>
        /// Gets a resource from its id.
        /// </summary>
        /// <param name="resourceId">Resource identifiant.</param>
        /// <returns>The resource.</returns>
        string Get(string resourceId);

        /// <summary>
        /// Gets a formatted resource string from its id.
        /// </summary>
        /// <param name="resourceId">The resource id.</param>
        /// <param name="args">Params use to format the string.</param>
        /// <returns>Formatted string.</returns>
        string GetFormat(string resourceId, params object[] args);

        /// <summary>
        /// Gets a resource from its identifiant.
        /// </summary>
        /// <typeparam name="T">Type of the resource to retrieve.</typeparam>
        /// <param name="resourceId">Resource identifiant.</param>
        /// <returns>The resource of the demanded type.</returns>
        T Get<T>(string resourceId);
    }
}
