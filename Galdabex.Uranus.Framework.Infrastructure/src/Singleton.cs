namespace Galdabex.Uranus.Framework.Infrastructure
{
    /// <summary>
    /// Instance unique de T, créée au premier accès. Une création en échec est retentée à l'accès suivant.
    /// </summary>
    /// <typeparam name="T">Type de l'instance.</typeparam>
    public class Singleton<T> where T : class, new()
    {
        private static readonly object m_Lock = new object();
        private static T m_Instance;

        /// <summary>
        /// Instance unique.
        /// </summary>
        public static T Instance
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Instance ?? (m_Instance = new T());
                }
            }
        }
    }
}
