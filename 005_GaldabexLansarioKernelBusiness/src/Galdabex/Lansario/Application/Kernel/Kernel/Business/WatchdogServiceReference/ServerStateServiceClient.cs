namespace Galdabex.Lansario.Application.Kernel.Kernel.Business.WatchdogServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IServerStateServiceChannel : Galdabex.Lansario.Application.Kernel.Kernel.Business.WatchdogServiceReference.IServerStateService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ServerStateServiceClient : System.ServiceModel.ClientBase<Galdabex.Lansario.Application.Kernel.Kernel.Business.WatchdogServiceReference.IServerStateService>, Galdabex.Lansario.Application.Kernel.Kernel.Business.WatchdogServiceReference.IServerStateService {
        
        public ServerStateServiceClient() {
        }
        
        public ServerStateServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public void SetState(bool Active) {
            base.Channel.SetState(Active);
        }
        
        public System.Threading.Tasks.Task SetStateAsync(bool Active) {
            return base.Channel.SetStateAsync(Active);
        }
        
        public void IAmAlive() {
            base.Channel.IAmAlive();
        }
        
        public System.Threading.Tasks.Task IAmAliveAsync() {
            return base.Channel.IAmAliveAsync();
        }
        
        public void SetParameters(int WatchdogDelay, int WatchdogNbLost) {
            base.Channel.SetParameters(WatchdogDelay, WatchdogNbLost);
        }
        
        public System.Threading.Tasks.Task SetParametersAsync(int WatchdogDelay, int WatchdogNbLost) {
            return base.Channel.SetParametersAsync(WatchdogDelay, WatchdogNbLost);
        }
        
        public void StopMe() {
            base.Channel.StopMe();
        }
        
        public System.Threading.Tasks.Task StopMeAsync() {
            return base.Channel.StopMeAsync();
        }
    }
}
