/*
 * Answers client calls over WCF by forwarding each one to the WorkerService singleton. PerSession
 * gives each client session its own instance, and Single concurrency serves that session's calls
 * one at a time. Every method fetches WorkerService.Instance afresh and falls back to a default
 * when it is null: NotLoaded for the state and an empty string for the text queries. Start and
 * Stop let a client start the worker in Systray mode or stop it with the Install stop mode.
 */
using System.ServiceModel;

using Galdabex.Lansario.Application.Kernel.Kernel.Service;
using Galdabex.Lansario.Kernel.Business;

namespace Galdabex.Lansario.Application.Kernel.Kernel.NTService
{
    /// <summary>
    /// Service Interacton or Client
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Single)]
    class ServiceInteraction : IServiceInteraction
    {
        #region Methods

        public void InitInteraction()
        { }

        public void Start()
        {
            worker = WorkerService.Instance;

            if (worker != null)
            {
                // The start mode is always Systray here, whatever mode the service started with.
                worker.Start(EnumWorkerStarMode.Systray);
            }

        }

        public void Stop()
        {
            worker = WorkerService.Instance;

            if (worker != null)
            {
                // Uses the Install stop mode, not the NTService mode that OnStop passes.
                worker.Stop(EnumWorkerStopMode.Install);
            }
        }

        public EnumWorkerState GetKernelState()
        {
            worker = WorkerService.Instance;

            if (worker != null)
            {
                return worker.WorkerState;
            }

            return EnumWorkerState.NotLoaded;
        }

        public string GetExpiryDate()
        {
            string expiry = string.Empty;

            worker = WorkerService.Instance;

            if (worker != null)
            {
                expiry = worker.GetExpiryDate();
            }

            return expiry;
        }

        public string GetMaxPLNumber()
        {
            string max = string.Empty;

            worker = WorkerService.Instance;

            if (worker != null)
            {
                max = worker.GetMaxPLNumber();
            }

            return max;
        }

        public string GetMaxDLNumer()
        {
            string max = string.Empty;

            worker = WorkerService.Instance;

            if (worker != null)
            {
                max = worker.GetMaxDLNumer();
            }

            return max;
        }

        public string GetConfigurationOption()
        {
            string config = string.Empty;

            worker = WorkerService.Instance;

            if (worker != null)
            { config = worker.GetConfigurationOption(); }

            return config;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Refreshed from the singleton at the start of every call, so it carries nothing between
        /// calls.
        /// </summary>
        private WorkerService worker;

        #endregion

    
    }
}
