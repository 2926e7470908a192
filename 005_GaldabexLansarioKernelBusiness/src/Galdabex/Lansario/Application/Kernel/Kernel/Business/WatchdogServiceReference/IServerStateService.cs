namespace Galdabex.Lansario.Application.Kernel.Kernel.Business.WatchdogServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WatchdogServiceReference.IServerStateService")]
    public interface IServerStateService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/SetState", ReplyAction="http://tempuri.org/IServerStateService/SetStateResponse")]
        void SetState(bool Active);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/SetState", ReplyAction="http://tempuri.org/IServerStateService/SetStateResponse")]
        System.Threading.Tasks.Task SetStateAsync(bool Active);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/IAmAlive", ReplyAction="http://tempuri.org/IServerStateService/IAmAliveResponse")]
        void IAmAlive();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/IAmAlive", ReplyAction="http://tempuri.org/IServerStateService/IAmAliveResponse")]
        System.Threading.Tasks.Task IAmAliveAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/SetParameters", ReplyAction="http://tempuri.org/IServerStateService/SetParametersResponse")]
        void SetParameters(int WatchdogDelay, int WatchdogNbLost);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/SetParameters", ReplyAction="http://tempuri.org/IServerStateService/SetParametersResponse")]
        System.Threading.Tasks.Task SetParametersAsync(int WatchdogDelay, int WatchdogNbLost);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/StopMe", ReplyAction="http://tempuri.org/IServerStateService/StopMeResponse")]
        void StopMe();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerStateService/StopMe", ReplyAction="http://tempuri.org/IServerStateService/StopMeResponse")]
        System.Threading.Tasks.Task StopMeAsync();
    }
}
