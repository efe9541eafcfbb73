using CYNOVIK.Libraries.Azure.Utils.Constants;
using CYNOVIK.Libraries.Azure.Utils.Models;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using CYNOVIK.Libraries.Model.Api.v2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Logic Apps (workflows) of one resource group, their runs and run actions.
    /// </summary>
    public class LogicAppsManager : _BaseManager, ILogicAppsManager
    {
        public LogicAppsManager(ref AzureConnectionManager azureConnectionManager, string subscriptionId, string resourceGroup, string subscriptionName) : base(ref azureConnectionManager, subscriptionId, resourceGroup, subscriptionName) { }

        public List<LogicApp> GetLogicApps()
        {
            LogicAppsApiResult result = Get<LogicAppsApiResult>(WorkflowUrl(null, null));

            return (result.value ?? new List<LogicAppApiResult>()).Select(a => a.ConvertToLogicApp(_subscriptionId, _subscriptionName, _resourceGroup)).ToList();
        }

        public LogicApp GetLogicAppByName(string logicAppName)
        {
            return Get<LogicAppApiResult>(WorkflowUrl(logicAppName, null)).ConvertToLogicApp(_subscriptionId, _subscriptionName, _resourceGroup);
        }

        /// <summary>
        /// Reads every page of runs, or only the first one with firstListOnly. byDate keeps the
        /// runs started at or after it, status the runs in that status. ASC (the default) keeps
        /// the service's order, newest run first, which the callers' lastRun = runs.FirstOrDefault()
        /// rests on; DESC gives the reverse.
        /// </summary>
        public List<LogicAppRun> GetLogicAppRunsByName(string logicAppName, DateTime? byDate = null, string status = null, OrderByEnum orderBy = OrderByEnum.ASC, bool firstListOnly = false)
        {
            List<string> filters = new List<string>();
            if (byDate.HasValue)
            {
                filters.Add("StartTime ge " + byDate.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
            if (!string.IsNullOrEmpty(status))
            {
                filters.Add("Status eq '" + status + "'");
            }

            string url = WorkflowUrl(logicAppName, "runs");
            if (filters.Count > 0)
            {
                url += "&$filter=" + Uri.EscapeDataString(string.Join(" and ", filters));
            }

            List<LogicAppRun> runs = new List<LogicAppRun>();
            while (!string.IsNullOrEmpty(url))
            {
                LogicAppRunsApiResult page = Get<LogicAppRunsApiResult>(url);
                if (page.value != null)
                {
                    runs.AddRange(page.value.Select(r => r.ConvertToLogicAppRun()));
                }
                url = firstListOnly ? null : page.nextLink;
            }

            if (orderBy == OrderByEnum.DESC)
            {
                runs.Reverse();
            }
            return runs;
        }

        /// <summary>
        /// All actions of one run, following nextLink over the pages.
        /// </summary>
        public List<LogicAppOperation> GetLogicAppOperations(string logicAppName, string runName)
        {
            List<LogicAppOperation> operations = new List<LogicAppOperation>();

            string url = WorkflowUrl(logicAppName, "runs/" + Uri.EscapeDataString(runName) + "/actions");
            while (!string.IsNullOrEmpty(url))
            {
                LogicAppOperationsApiResult page = Get<LogicAppOperationsApiResult>(url);
                if (page.value != null)
                {
                    operations.AddRange(page.value.Select(o => o.ConvertToLogicAppOperation()));
                }
                url = page.nextLink;
            }
            return operations;
        }

        /// <summary>
        /// The name of the workflow's (first) trigger, or null when it has none.
        /// </summary>
        public string GetTrigger(string logicAppName)
        {
            JToken trigger = JObject.Parse(GetText(WorkflowUrl(logicAppName, "triggers")))["value"]?.FirstOrDefault();

            return (string)trigger?["name"];
        }

        public bool EnableLogicApp(string logicAppName)
        {
            string error;
            return Post(WorkflowUrl(logicAppName, "enable"), out error);
        }

        public bool DisableLogicApp(string logicAppName)
        {
            string error;
            return Post(WorkflowUrl(logicAppName, "disable"), out error);
        }

        /// <summary>
        /// A run is resubmitted through the trigger history that started it, which carries the
        /// run's id as its name.
        /// </summary>
        public bool ResubmitRun(string logicAppName, string runId)
        {
            string trigger = GetTrigger(logicAppName);
            if (trigger == null)
            {
                return false;
            }

            string error;
            return Post(WorkflowUrl(logicAppName, "triggers/" + Uri.EscapeDataString(trigger) + "/histories/" + Uri.EscapeDataString(runId) + "/resubmit"), out error);
        }

        public ApiResponse GetRequest(string url)
        {
            return _azureConnectionManager.GetRequest(url);
        }

        private string WorkflowUrl(string logicAppName, string path)
        {
            string providerPath = "Microsoft.Logic/workflows";
            if (logicAppName != null)
            {
                providerPath += "/" + Uri.EscapeDataString(logicAppName);
            }
            if (path != null)
            {
                providerPath += "/" + path;
            }
            return ResourceUrl(providerPath, AzureConstants.LogicAppsApiVersion);
        }
    }
}
