/*
 * Starts the Mule monitor agent service. It checks the environment and the settings file, then
 * builds one SourceManager and gives that same instance to a coordinator work item and to the web
 * API. If any startup step throws, the error is logged and Stop tears down whatever had already
 * started.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.MonitorAgent.Mule.Models;
using System;
using System.ServiceModel;

namespace CYNOVIK.MonitorAgent.Mule
{
    public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        private SourceManager _sourceManager;

        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            try
            {
                LogInformation();
                
                VerifyEnvironment();
                VerifyIfSettingsFileExists(MonitorAgentSettingKeys.SettingsFileKeyName);
                
                // The SourceManager must be created and initialised before the coordinator and
                // ServiceApi are built, because both take it as an argument and would otherwise
                // receive null.
                _sourceManager = new SourceManager(ref _settings);
                _sourceManager.Init();


                var coordinatorWorkerItem = new WorkerItems.MuleCoordinatorWorkerItem(ref _sourceManager, 60000, _currentUser, ref _settings);
                workItemController.AddWorkItem(coordinatorWorkerItem, true);
                coordinatorWorkerItem.Start(true);
                
                StartWebServiceHost(typeof(ServiceApi), new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser, ref _settings));

            }
            catch (Exception ex)
            {
                LogError("Could not start the service", ex);
                Stop();
            }
        }

        public void Stop()
        {
            if (_webServiceHost != null)
            {
                // Close is skipped for a host that is faulted, closed or closing, since WCF throws
                // when closing a faulted host. The field is still cleared, so a second call to
                // Stop passes over the host.
                if (_webServiceHost.State != CommunicationState.Faulted && _webServiceHost.State != CommunicationState.Closed &&
                    _webServiceHost.State != CommunicationState.Closing)
                {
                    _webServiceHost.Close();
                }
                _webServiceHost = null;
            }
            
            workItemController.StopAll();
        }
    }
}
