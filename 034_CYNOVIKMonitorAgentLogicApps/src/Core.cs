/*
 * Runs a Logic Apps monitoring service. The constructor checks the environment and the settings
 * file, and brings the settings model up to the current layout. It then starts a web service API
 * and registers a 30-second monitor work item and a 60-second log work item, starting both
 * together. The source manager and the settings are passed by reference, so the API and the
 * monitor item share them. Stop closes the host before stopping the work items.
 */
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using CYNOVIK.MonitorAgent.LogicApps.WorkerItems;
using VALRITO.Libraries.Service.Core;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Common.Time;
using Newtonsoft.Json.Linq;
using VALRITO.Models.Generic.Diagnostics;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.Libraries.MonitorAgents;

namespace CYNOVIK.MonitorAgent.LogicApps
{
	public class Core : MonitorAgentWorkItemControllerServiceCore
	{
		//Sources
		private SourceManager _sourceManager;

		/// <summary>
		/// Public constructor to init the service
		/// </summary>
		/// <param name="settings">Init settings</param>
		public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
		{
			Log("Initialize", LogLevel.Debug);

			VerifyEnvironment();
            VerifyIfSettingsFileExists("SettingsFile");

            _sourceManager = new SourceManager(ref _settings);

            RefreashToLatestVersion(ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>());

			// Register Service Api
			ServiceApi webServiceimplementation = new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser, ref _settings);

			StartWebServiceHost(typeof(ServiceApi), webServiceimplementation);

			LogicAppsMonitorWorkItem monitorWorkItem = new LogicAppsMonitorWorkItem(ref _sourceManager, TimeHelper.SecondsToMilliseconds(30), _currentUser, ref _settings);
			workItemController.AddWorkItem(monitorWorkItem, true);

			// wait a few seconds before starting the next workitem (for logs)
			Thread.Sleep(2000);

			LogicAppsLogWorkItem logsWorkItem = new LogicAppsLogWorkItem(TimeHelper.SecondsToMilliseconds(60), _currentUser, ref _settings);
			workItemController.AddWorkItem(logsWorkItem, false);

            // Starting only after both items are added lets the controller launch them together.
            workItemController.StartAll();
		}

        /// <summary>
        /// Upgrades the settings model one version at a time: "1.1" becomes "1.2" and then "1.3" in
        /// the same call, because the checks run in sequence. Any other version is left alone. It
        /// then fills a null ResourceGroups, Log or Monitor on every subscription, and returns the
        /// same instance it was given.
        /// </summary>
        public static SettingsModel RefreashToLatestVersion(SettingsModel settingsModel)
        {
            if (settingsModel.Subscriptions == null)
            {
                settingsModel.Subscriptions = new List<SubscriptionSettings>();
            }

            // string.Compare returns 0 only on equality, and a null Version compares unequal.
            if (string.Compare(settingsModel.Version, "1.1") == 0)
            {
                JObject jsonSettings = JObject.Parse(ReadFromSettingsFile());

                // Pairs the raw JSON subscriptions with the model list by position. For example, a
                // second JSON entry with ResourceGroup "rg-b" sets Subscriptions[1].ResourceGroups
                // to one group named "rg-b". The model list needs at least as many entries as the
                // JSON array.
                int i = 0;
                foreach (var subscription in jsonSettings["Subscriptions"])
                {
                    var subscriptionResourceGroup = (string)subscription["ResourceGroup"];
                    settingsModel.Subscriptions[i].ResourceGroups = new List<ResourceGroupSettings> { new ResourceGroupSettings { Name = subscriptionResourceGroup } };
                    i++;
                }
                settingsModel.Version = "1.2";
            }

            if (string.Compare(settingsModel.Version, "1.2") == 0)
            {
                settingsModel.Version = "1.3";
            }

            foreach (SubscriptionSettings subscription in settingsModel.Subscriptions)
            {
                if (subscription.ResourceGroups == null)
                {
                    subscription.ResourceGroups = new List<ResourceGroupSettings>();
                }
                if (subscription.Log == null)
                {
                    subscription.Log = new LogSettings();
                }
                if (subscription.Monitor == null)
                {
                    subscription.Monitor = new MonitorSettings();

                }
            }

            return settingsModel;
        }

        public void Stop()
		{
			// Clearing the field after closing means a second Stop skips the close.
			if (_webServiceHost != null)
			{
				_webServiceHost.Close();
				_webServiceHost = null;
			}

            workItemController.StopAll();
		}

        ////////////////////////////////////
        // Protected methods
        ////////////////////////////////////
        protected static string ReadFromSettingsFile()
        {
            // The path comes from the SettingsFile app setting, and the whole file is returned as
            // text.
            using (var reader = new StreamReader(ConfigurationManager.AppSettings["SettingsFile"].ToString()))
            {
                var contents = reader.ReadToEnd();
                reader.Close();
                return contents;
            }
        }
    }
}
