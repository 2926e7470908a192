using System;
using System.ServiceModel;
using System.ServiceProcess;

namespace Galdabex.Lansario.Application.WatchDog.WatchDog.Business
{
    /// <summary>
    /// Business chain of the watcher dog
    /// </summary>
    public class Worker : IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private const string ERROR_MESSAGE_CONFIGURATION_MISSING = "An error occured in {0} - Config file is missing ";

        // ReSharper disable once InconsistentNaming
        private const string ERROR_MESSAGE_CONFIGURATION_KEY_MISSING = "An error occured in {0} - Key {1} is missing ";

        #region Constantes privées
        internal const int WORKERID = 32770;
        #endregion

        #region Variables privées
        private string m_InstanceService;
        private AutomateState m_State;
        public EventHandler OnServiceStop;
        public ServiceHost serviceHost;
        private bool m_Disposed;
        #endregion

        /// <summary>
        /// property, state, to handle the state of the object worker
        /// </summary>
        public bool State { get; set; }
        #region Constructeurs

        public Worker()
        {
            m_InstanceService = string.Empty;
        }

        #endregion
        #region Méthodes publiques
        /// <summary>
        /// No set of value fields
        /// </summary>
        public void Initialize()
        {
        }
        public void Start()
        {
            // Démarrage du Service Host qui exploite le contrat
            if (serviceHost != null)
            {
                // A host left from an earlier Start is closed first, so only one host is ever kept
                // in the field.
                serviceHost.Close();
            }

            // The host is opened before monitoring starts, so a stop detected right away finds a
            // host to close.
            serviceHost = new ServiceHost(typeof(ServerStateService));
            serviceHost.Open();

            // On passe l'automate en mode démarré
            m_State = AutomateState.Running;

            // On démarre le process qui gère le controle de l'état des services
            ServerStateBusiness.OnServiceStopDetected -= this.ServerStateBusiness_OnServiceStopDetected;
            ServerStateBusiness.OnServiceStopDetected += this.ServerStateBusiness_OnServiceStopDetected;
            ServerStateBusiness.Start();
        }

        private void ServerStateBusiness_OnServiceStopDetected(object sender, EventArgs e)
        {
            Stop();
            // The owner is told only after the host is closed and the state is Stopped; sender and
            // arguments are passed as null.
            OnServiceStop?.Invoke(null, null);
        }

        public void Stop()
        {
            // On arrête le service host
            if (serviceHost != null)
            {
                serviceHost.Close();
                // Cleared so a later Stop or Start does not close the same host again.
                serviceHost = null;
            }

            // On coupe l'automate
            this.m_State = AutomateState.Stopped;
        }
        #endregion
        #region Dispose Pattern

        private void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
            }

            m_Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
