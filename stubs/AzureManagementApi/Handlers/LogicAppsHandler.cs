// Part of the Azure management stand-in (see AzureManagementServer.cs): Microsoft.Logic/workflows.
//   GET  .../workflows/{name}/runs        the runs, newest first, with $filter "StartTime ge ..." / "Status eq '...'"
//   POST .../workflows/{name}/enable      properties.state = Enabled
//   POST .../workflows/{name}/disable     properties.state = Disabled
// Workflows, runs and triggers are otherwise plain files of the data folder.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace AzureManagementApi.Handlers
{
    public class LogicAppsHandler : IRouteHandler
    {
        public AzureResponse Handle(AzureRequest request, DataStore store)
        {
            var s = request.Segments;
            int w = Array.IndexOf(s, "Microsoft.Logic");
            if (w < 0 || s.Length < w + 4 || s[w + 1] != "workflows")
                return null;

            var workflowPath = string.Join("/", s.Take(w + 3));
            var workflow = store.Read(workflowPath);
            if (workflow == null)
                return AzureResponse.Error(404, "WorkflowNotFound", "The workflow '" + s[w + 2] + "' could not be found.");

            if (request.Method == "GET" && s.Length == w + 4 && s[w + 3] == "runs")
            {
                var runs = store.List(workflowPath + "/runs")
                    .OrderByDescending(r => (DateTime?)r["properties"]?["startTime"]).ToList();
                // Only the "StartTime ge" and "Status eq" clauses are read from $filter, and $top
                // is ignored. Every matching run comes back in one "value" array with no nextLink.
                // Azure also filters on ClientTrackingId, honours $top and pages long run lists.
                var filter = request.Query["$filter"] ?? "";
                var since = Regex.Match(filter, @"StartTime ge (\S+)");
                if (since.Success)
                {
                    var from = DateTime.Parse(since.Groups[1].Value).ToUniversalTime();
                    runs = runs.Where(r => ((DateTime?)r["properties"]?["startTime"])?.ToUniversalTime() >= from).ToList();
                }
                var status = Regex.Match(filter, @"Status eq '([^']*)'");
                if (status.Success)
                    runs = runs.Where(r => (string)r["properties"]?["status"] == status.Groups[1].Value).ToList();
                return AzureResponse.Json(new JObject(new JProperty("value", new JArray(runs))).ToString());
            }

            if (request.Method == "POST" && s.Length == w + 4 && (s[w + 3] == "enable" || s[w + 3] == "disable"))
            {
                workflow["properties"]["state"] = s[w + 3] == "enable" ? "Enabled" : "Disabled";
                workflow["properties"]["changedTime"] = DateTime.UtcNow.ToString("o");
                store.Write(workflowPath, workflow);
                return new AzureResponse();
            }

            return null;
        }
    }
}
