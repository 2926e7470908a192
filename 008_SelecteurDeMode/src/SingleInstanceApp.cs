using System;
using System.Threading;

namespace SelecteurDeMode
{
    /// <summary>
    /// Guards against a second copy of the tray utility by holding a named mutex for the life of
    /// the process.
    /// </summary>
    public class SingleInstanceApp : IDisposable
    {
        private Mutex m_SiMutex;

        private bool m_SiMutexOwned;

        private bool m_Disposed = false;

        /// <summary>
        /// Constructeur
        /// </summary>
        public SingleInstanceApp(string name)
        {
            // initiallyOwned is false, so creating the object never takes the mutex. Only
            // IsRunning acquires it.
            m_SiMutex = new Mutex(false, name);
        }

        /// <summary>
        /// Fonction qui indique si l'application est déjà lancée.
        /// </summary>
        public bool IsRunning()
        {
            // A timeout of 0 returns at once. The result is true only if this process now holds
            // the named mutex.
            m_SiMutexOwned = m_SiMutex.WaitOne(0, true);
            return !m_SiMutexOwned;
        }

        /// <summary>
        /// Fonction Disposable
        /// <see cref="IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Fonction Disposable
        /// <see cref="IDisposable"/>
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    // ReleaseMutex throws if the calling thread does not own the mutex, so the
                    // release is skipped unless IsRunning acquired it.
                    if (m_SiMutexOwned)
                    {
                        m_SiMutex.ReleaseMutex();
                    }
                    m_SiMutex.Close();
                }
            }

            m_Disposed = true;
        }
    }
}
