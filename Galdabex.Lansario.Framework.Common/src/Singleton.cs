namespace Galdabex.Lansario.Framework.Common
{
    /// <summary>
    /// Instance unique (créée au premier accès) d'une classe T.
    /// Non scellée : Provider&lt;T&gt; (Distributor) en dérive.
    /// </summary>
    public class Singleton<T> where T : new()
    {
        private static readonly object m_Lock = new object();
        private static T m_Instance;
        private static bool m_Created;

        public static T Instance
        {
            get
            {
                lock (m_Lock)
                {
                    if (!m_Created)
                    {
                        m_Instance = new T();
                        m_Created = true;
                    }
                    return m_Instance;
                }
            }
        }
    }
}
