// Part of the Azure management stand-in (see AzureManagementServer.cs): web jobs of Microsoft.Web/sites.
//   GET  .../sites/{site}/webjobs                            continuous and triggered jobs together
//   GET  .../sites/{site}/triggeredwebjobs[/{job}]           with latest_run taken from the job's history
//   GET  .../triggeredwebjobs/{job}/history                  {"runs":[...]}, newest first
//   POST .../triggeredwebjobs/{job}/run[&arguments=...]      adds a run (status Success) and its output
//   POST .../continuouswebjobs/{job}/start|stop              status Running / Stopped, noted in the job's log
// A run's output is the file history/{id}/output.txt; a continuous job's log is {job}/log.txt.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AzureManagementApi.Handlers
{
    public class WebJobsHandler : IRouteHandler
    {
        public AzureResponse Handle(AzureRequest request, DataStore store)
        {
            var s = request.Segments;
            int w = Array.IndexOf(s, "Microsoft.Web");
            if (w < 0 || s.Length < w + 4 || s[w + 1] != "sites")
                return null;

            var sitePath = string.Join("/", s.Take(w + 3));
            var rest = s.Skip(w + 3).ToArray();

            if (request.Method == "GET" && rest.Length == 1 && rest[0] == "webjobs")
            {
                var jobs = store.List(sitePath + "/continuouswebjobs")
                    .Concat(store.List(sitePath + "/triggeredwebjobs").Select(j => WithLatestRun(store, sitePath + "/triggeredwebjobs/" + (string)j["properties"]["name"], j)));
                return AzureResponse.Json(new JObject(new JProperty("value", new JArray(jobs))).ToString());
            }

            if (rest[0] == "triggeredwebjobs")
            {
                if (request.Method == "GET" && rest.Length == 1)
                {
                    var jobs = store.List(sitePath + "/triggeredwebjobs").Select(j => WithLatestRun(store, sitePath + "/triggeredwebjobs/" + (string)j["properties"]["name"], j));
                    return AzureResponse.Json(new JObject(new JProperty("value", new JArray(jobs))).ToString());
                }

                if (rest.Length < 2)
                    return null;
                var jobPath = sitePath + "/triggeredwebjobs/" + rest[1];
                var job = store.Read(jobPath);
                if (job == null)
                    return AzureResponse.Error(404, "NotFound", "Web job '" + rest[1] + "' not found.");

                if (request.Method == "GET" && rest.Length == 2)
                    return AzureResponse.Json(WithLatestRun(store, jobPath, job).ToString());

                if (request.Method == "GET" && rest.Length == 3 && rest[2] == "history")
                    return AzureResponse.Json(new JObject(new JProperty("runs", new JArray(History(store, jobPath)))).ToString());

                // The run is written at once as finished, with status Success and a one-second
                // duration, and no job program is started. In Azure the job actually runs, and its
                // history shows it running until it ends with its own result.
                if (request.Method == "POST" && rest.Length == 3 && rest[2] == "run")
                {
                    var id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                    var now = DateTime.UtcNow;
                    var run = new JObject
                    {
                        ["id"] = id,
                        ["name"] = id,
                        ["status"] = "Success",
                        ["start_time"] = now.ToString("o"),
                        ["end_time"] = now.AddSeconds(1).ToString("o"),
                        ["duration"] = "00:00:01",
                        ["output_url"] = store.BaseAddress + jobPath + "/history/" + id + "/output",
                        ["trigger"] = "External - " + (request.Query["arguments"] ?? "")
                    };
                    store.Write(jobPath + "/history/" + id, run);
                    store.WriteText(jobPath + "/history/" + id + "/output", string.Format("[{0:o}] Run {1} of {2}{3}\n[{4:o}] Success\n",
                        now, id, rest[1], request.Query["arguments"] != null ? " with arguments " + request.Query["arguments"] : "", now.AddSeconds(1)));
                    return AzureResponse.Json(new JObject(), 202);
                }
                return null;
            }

            if (rest[0] == "continuouswebjobs" && rest.Length == 3 && request.Method == "POST" && (rest[2] == "start" || rest[2] == "stop"))
            {
                var jobPath = sitePath + "/continuouswebjobs/" + rest[1];
                var job = store.Read(jobPath);
                if (job == null)
                    return AzureResponse.Error(404, "NotFound", "Web job '" + rest[1] + "' not found.");
                var status = rest[2] == "start" ? "Running" : "Stopped";
                job["properties"]["status"] = status;
                job["properties"]["detailed_status"] = status;
                store.Write(jobPath, job);
                store.WriteText(jobPath + "/log", (store.ReadText(jobPath + "/log") ?? "") + string.Format("[{0:o}] Status changed to {1}\n", DateTime.UtcNow, status));
                return new AzureResponse();
            }

            return null;
        }

        private static JObject[] History(DataStore store, string jobPath)
        {
            return store.List(jobPath + "/history").OrderByDescending(r => (DateTime?)r["start_time"]).ToArray();
        }

        private static JObject WithLatestRun(DataStore store, string jobPath, JObject job)
        {
            job["properties"]["latest_run"] = History(store, jobPath).FirstOrDefault();
            return job;
        }
    }
}
