namespace CYNOVIK.MonitorAgent.LogicApps.LogApi {
    // The service contract of this client is ILogApiService.cs.
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class LogApiServiceClient : System.ServiceModel.ClientBase<CYNOVIK.MonitorAgent.LogicApps.LogApi.ILogApiService>, CYNOVIK.MonitorAgent.LogicApps.LogApi.ILogApiService {
        
        public LogApiServiceClient() {
        }
        
        public LogApiServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public LogApiServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LogApiServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LogApiServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public CYNOVIK.Libraries.Contracts.LogApi.Data.LogReceipt LogEvent(CYNOVIK.Libraries.Contracts.LogApi.Data.Event e, int logAgentId) {
            return base.Channel.LogEvent(e, logAgentId);
        }
        
        public System.Threading.Tasks.Task<CYNOVIK.Libraries.Contracts.LogApi.Data.LogReceipt> LogEventAsync(CYNOVIK.Libraries.Contracts.LogApi.Data.Event e, int logAgentId) {
            return base.Channel.LogEventAsync(e, logAgentId);
        }
    }
}
