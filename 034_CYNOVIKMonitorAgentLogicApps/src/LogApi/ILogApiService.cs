namespace CYNOVIK.MonitorAgent.LogicApps.LogApi
{
    using CYNOVIK.Libraries.Contracts.LogApi.Data;
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System.Threading.Tasks;
    
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.logproduct.example/LogApi/2012/1", ConfigurationName="LogApi.ILogApiService")]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface ILogApiService
    {
        [OperationContract(Action="http://schemas.logproduct.example/LogApi/2012/1/ILogApiService/LogEvent", ReplyAction="http://schemas.logproduct.example/LogApi/2012/1/ILogApiService/LogEventResponse" +
            "")]
        LogReceipt LogEvent(Event e, int logAgentId);
        
        [OperationContract(
            Action = "http://schemas.logproduct.example/LogApi/2012/1/ILogApiService/LogEvent",
            ReplyAction = "http://schemas.logproduct.example/LogApi/2012/1/ILogApiService/LogEventResponse" +
            "")]
        Task<LogReceipt> LogEventAsync(Event e, int logAgentId);
    }

}
