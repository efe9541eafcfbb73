/*
 * Sets up the agent when constructed. After the base class and two verification calls, it creates
 * the single SourceManager that the service API and the web-job work item share. It then starts a
 * web service host for that API, and registers and starts the work item with a 30-second interval.
 * Stop closes the host before it stops all work items.
 */
using VALRITO.Libraries.Common.Time;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using CYNOVIK.MonitorAgent.AzureAppServices.WorkerItems;
using CYNOVIK.Libraries.MonitorAgents;
using System.ServiceModel.Description;

namespace CYNOVIK.MonitorAgent.AzureAppServices
{
    public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        private SourceManager _sourceManager;

        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            Log("Init", VALRITO.Models.Generic.Diagnostics.LogLevel.All);
            VerifyEnvironment();
            VerifyIfSettingsFileExists();

            _sourceManager = new SourceManager(ref _settings);

            var serviceApi = new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser, ref _settings);
            StartWebServiceHost(typeof(ServiceApi), serviceApi);

            // The work item is also stored on the shared settings object, so code that holds only
            // the settings can reach it.
            var wiWebJobs  = new AzureAppServicesMonitorWorkItem(ref _sourceManager, TimeHelper.SecondsToMilliseconds(30), _currentUser, ref _settings);
            ((ExtendedServiceSettings)_settings).WorkItemWebJobs = wiWebJobs;

            //workItems

            workItemController.AddWorkItem((VALRITO.Libraries.Service.WorkItems.Base.WorkItem)wiWebJobs);

            //Start all WorkItems
            workItemController.StartAll();
        }

        public void Stop()
        {
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            workItemController.StopAll();
        }
    }
}
