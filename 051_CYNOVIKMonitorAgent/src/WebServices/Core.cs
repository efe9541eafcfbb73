using System;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.WorkerItems;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts;
using VALRITO.Libraries.Service.Core;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.MonitorAgent.WebServices
{
    /// <summary>
    /// Object that provides all of the basic methods needed for any service to run
    /// </summary>
    public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        private SourceManager _sourceManager;
        
        /// <summary>
        /// Constructor that populates the required global objects for this service
        /// </summary>
        /// <param name="settings">Settings object to use in reading and writing all settings</param>
        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            this.LogInformation("Init");

            //verify initial environment setup
            this.VerifyEnvironment();

            //verify the settings file exists
            this.VerifyIfSettingsFileExists("SettingsFile");

            //init source manager
            _sourceManager = new SourceManager(ref _settings);
            _sourceManager.Init();

            //Create the WebRequestCoordinator work item and add it to the controller
            WebRequestCoordinatorWorkerItem webRequestCoordinatorWorkerItem = new WebRequestCoordinatorWorkerItem(ref _sourceManager, 60000, _currentUser, ref _settings);
            // The coordinator is added and started with true, while the metrics worker is started
            // with false.
            workItemController.AddWorkItem(webRequestCoordinatorWorkerItem, true);
            webRequestCoordinatorWorkerItem.Start(true);

            // StartAll runs before the metrics worker is added.
            workItemController.StartAll();

            //Create the Metrics work item and add it to the controller
            MetricsWorkerItem metricsWorkerItem = new MetricsWorkerItem(ref _sourceManager, 20000, _currentUser, ref _settings);
            workItemController.AddWorkItem(metricsWorkerItem, true);
            // The metrics worker runs every 20000 and the coordinator every 60000, in the same
            // units.
            metricsWorkerItem.Start(false);

            //init and start API
            ServiceApi serviceApi = new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser, ref _settings, ref webRequestCoordinatorWorkerItem);
            // The API gets the same coordinator instance that the controller runs.
            base.StartWebServiceHost(typeof(ServiceApi), serviceApi);
        }

        /// <summary>
        /// Method that stops the services main thread and web host
        /// </summary>
        public void Stop()
        {
            //host
            if (_webServiceHost != null)
            {
                // The web host is closed before the workers stop. Setting it to null makes a
                // second Stop call skip the close.
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            //Controller
            workItemController.StopAll();
        }

        public static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            // Only settings at version 1.0 are upgraded, compared ignoring case. Any other
            // version, including 1.1, is returned unchanged.
            if (Strings.Compare(settingsModel.Version, "1.0", true))
            {
                // The version is raised before the loop, so the loop runs at most once for a given
                // settings object.
                settingsModel.Version = "1.1";

                foreach (var item in settingsModel.WebServices)
                {
                    // The upgrade turns retries off on every watched web service, so one attempt
                    // is made. RetryCount is set to 1 to match, and the retry status code is reset
                    // to its default value.
                    item.Request.AllowRetries = false;
                    item.Request.RetryCount = 1;
                    item.Request.RetryStatusCode = default(ResourceStatusCode);
                }
            }

            return settingsModel;
        }
    }
}
