using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using CYNOVIK.Libraries.Contracts.LogApi.Data;
using CYNOVIK.MonitorAgent.LogicApps.LogApi;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.ServiceModel;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;

namespace CYNOVIK.MonitorAgent.LogicApps.Helpers
{
    /// <summary>
    /// Sends the runs of a subscription's Logic Apps to the Log API as events, and formats dates
    /// in the culture the settings name.
    /// </summary>
    public class LogHelper : Log4NetLogger
    {
        /// <summary>
        /// The ids of the runs already sent, one a line, in a file beside the settings file, so
        /// each finished run is sent once, also after a restart.
        /// </summary>
        private static readonly string _sentFile = System.IO.Path.ChangeExtension(ConfigurationManager.AppSettings["SettingsFile"], "sent.txt");

        private readonly ExtendedServiceSettings _settings;

        public LogHelper(ref IServiceSettings settings) : base(ref settings)
        {
            _settings = (ExtendedServiceSettings)settings;
        }

        /// <summary>
        /// Logs every finished run not sent before, oldest first, of each Logic App in the
        /// subscription's resource groups to the subscription's Log API.
        /// </summary>
        public void SyncEvents(SubscriptionSettings subscription)
        {
            var sent = new HashSet<string>(System.IO.File.Exists(_sentFile) ? System.IO.File.ReadAllLines(_sentFile) : new string[0]);
            var client = new LogApiServiceClient(new BasicHttpBinding(), new EndpointAddress(subscription.Log.LogAPI));
            try
            {
                foreach (var resourceGroup in subscription.ResourceGroups)
                {
                    var manager = new LogicAppsManager(ref subscription.AzureConnectionManager, subscription.SubscriptionId, resourceGroup.Name, subscription.SubscriptionName);
                    foreach (var logicApp in manager.GetLogicApps())
                    {
                        var runs = manager.GetLogicAppRunsByName(logicApp.name, null, null, OrderByEnum.DESC);

                        foreach (var run in runs)
                        {
                            if (run.endTime == null || sent.Contains(run.id))
                                continue;

                            client.LogEvent(CreateEvent(logicApp, run, subscription.Log.LogAgentId), subscription.Log.LogAgentId);
                            System.IO.File.AppendAllLines(_sentFile, new[] { run.id });
                        }
                    }
                }
                client.Close();
            }
            catch (Exception)
            {
                client.Abort();
                throw;
            }
        }

        private Event CreateEvent(LogicApp logicApp, LogicAppRun run, int logAgentId)
        {
            return new Event
            {
                LogDateTime = run.startTime,
                EndPointName = logicApp.name,
                EndPointUri = logicApp.id,
                EndPointDirection = EndPointDirection.Receive,
                EndPointType = EndPointType.MicrosoftAzureLogicApps,
                ProcessingUser = Environment.UserName,
                LogAgentId = logAgentId,
                LogText = run.errorMessage == null ? run.status : string.Format("{0}: {1} {2}", run.status, run.errorCode, run.errorMessage),
                ApplicationInterchangeId = run.correlationId,
                LocalInterchangeId = Guid.NewGuid(),
                LogStatusId = run.status == "Succeeded" ? 0 : -1,
                ProcessName = logicApp.name,
                ProcessingMachineName = Environment.MachineName,
                ProcessingModuleName = run.name,
                ProcessingModuleType = logicApp.type,
                ProcessingTime = run.endTime.HasValue ? (int?)(run.endTime.Value - run.startTime).TotalMilliseconds : null,
                KeyValues = new Dictionary<string, string>
                {
                    { "SubscriptionId", logicApp.subscriptionId },
                    { "ResourceGroup", logicApp.resourceGroup },
                    { "RunId", run.id }
                }
            };
        }

        /// <summary>
        /// The date and time in the culture named, or in the current culture when the name is not
        /// a culture.
        /// </summary>
        public static string GetCultureDateTimeFormat(string settingsCultureInfo, DateTime dateTime)
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                culture = new CultureInfo(settingsCultureInfo);
            }
            catch
            {
            }

            return dateTime.ToString(culture.DateTimeFormat);
        }
    }
}
