/*
 * Declares a WCF service contract that adds one HTTP GET operation, returning a page of
 * notifications filtered by resource, category and application name.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CYNOVIK.MonitorAgent.DataPower.Contracts
{
    [ServiceContract]
    public interface IDataPowerContract : IMonitorAgentService
    {        
        [OperationContract]
        [WebGet]
        ApiCollection ListNotifications(string resourceName, string categoryName, string applicationName, int page);
    }
}
