using System.ServiceModel;
using Galdabex.Lansario.Kernel.Business;

namespace Galdabex.Lansario.Application.Kernel.Kernel.Service
{
    /// <summary>
    /// Contrat WCF du noyau (hôte : ServiceInteraction du service NT ; client : le sélecteur de mode, en BasicHttpBinding)
    /// </summary>
    [ServiceContract]
    public interface IServiceInteraction
    {
        [OperationContract]
        void InitInteraction();

        [OperationContract]
        void Start();

        [OperationContract]
        void Stop();

        [OperationContract]
        EnumWorkerState GetKernelState();

        [OperationContract]
        string GetExpiryDate();

        [OperationContract]
        string GetMaxPLNumber();

        [OperationContract]
        string GetMaxDLNumer();

        [OperationContract]
        string GetConfigurationOption();
    }
}
