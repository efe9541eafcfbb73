// Stand-in for the product's web API (the Log API host, not in this repository) as the Non Events
// agent reads it over HTTP on 127.0.0.1:
//   GET /api/LogViews/{id}          the log view, as a Collection+JSON reply with one item
//   GET /api/LogViews/{id}/Fields   the log view's display fields, one item each
//   GET <any path>?logviewid={id}&searchjson={...}
//                                   the flow search: the view's logged events whose time lies in
//                                   [From, To], NumberOfItems a page (Page from 1), with the total
//                                   in Pagination; with a GroupBy in searchjson, the events grouped
//                                   by their group values, the total counting groups.
// Everything comes from a data file (see LogViews.data.json):
//   { "LogViews": [ {log view} ], "Fields": { "{id}": [ {display field} ] },
//     "Events": [ { "LogViewId": 1, "Ago": "00:30:00", "GroupValues": ["..."], "Event": {event} } ] }
// An event's LogDateTime is the server's start time less its Ago, so the data file stays valid
// whenever it is served. The data file is read again on every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LogViewsWebApi
{
    public sealed class LogViewsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;
        private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
        private Thread _thread;

        public LogViewsServer(int port, string dataFile)
        {
            _dataFile = dataFile;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "LogViewsWebApi" };
            _thread.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    var reply = Answer(context.Request.Url);
                    Write(context.Response, reply == null ? HttpStatusCode.NotFound : HttpStatusCode.OK, reply ?? Error("404", "Not found: " + context.Request.Url.AbsolutePath));
                }
                catch (Exception ex)
                {
                    Write(context.Response, HttpStatusCode.InternalServerError, Error("500", ex.Message));
                }
            }
        }

        private JObject Answer(Uri url)
        {
            var data = JObject.Parse(File.ReadAllText(_dataFile));
            var query = url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]).ToLowerInvariant(), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            var segments = url.AbsolutePath.Trim('/').Split('/');

            if (query.ContainsKey("searchjson"))
                return Search(data, query.ContainsKey("logviewid") ? query["logviewid"] : null, JObject.Parse(query["searchjson"]));

            if (segments.Length >= 3 && segments[0].Equals("api", StringComparison.OrdinalIgnoreCase) && segments[1].Equals("LogViews", StringComparison.OrdinalIgnoreCase))
            {
                if (segments.Length == 3)
                {
                    var view = ((JArray)data["LogViews"]).FirstOrDefault(v => (string)v["LogViewId"] == segments[2]);
                    return view == null ? null : Reply(new[] { view }, null);
                }

                if (segments.Length == 4 && segments[3].Equals("Fields", StringComparison.OrdinalIgnoreCase))
                {
                    var fields = (JArray)data["Fields"]?[segments[2]];
                    return fields == null ? null : Reply(fields, null);
                }
            }

            return null;
        }

        private JObject Search(JObject data, string logViewId, JObject search)
        {
            var from = search["From"] == null || search["From"].Type == JTokenType.Null ? DateTimeOffset.MinValue : search["From"].ToObject<DateTimeOffset>();
            var to = search["To"] == null || search["To"].Type == JTokenType.Null ? DateTimeOffset.MaxValue : search["To"].ToObject<DateTimeOffset>();
            var numberOfItems = (int?)search["NumberOfItems"] ?? 0;
            var page = Math.Max((int?)search["Page"] ?? 1, 1);
            var groupBy = search["GroupBy"] as JArray;

            var events = ((JArray)data["Events"])
                .Where(e => (string)e["LogViewId"] == logViewId)
                .Select(e => new { Logged = _started - TimeSpan.Parse((string)e["Ago"]), Group = (e["GroupValues"] ?? new JArray()).Select(v => (string)v).ToList(), Event = (JObject)e["Event"] })
                .Where(e => e.Logged >= from && e.Logged <= to)
                .OrderBy(e => e.Logged)
                .ToList();

            foreach (var e in events)
                e.Event["LogDateTime"] = e.Logged;

            if (groupBy == null || groupBy.Count == 0)
                return Reply(events.Skip((page - 1) * numberOfItems).Take(numberOfItems).Select(e => (JToken)e.Event), new JObject { ["TotalNumberOfItemsAvailable"] = events.Count, ["Page"] = page, ["NumberOfItems"] = numberOfItems });

            var groups = events.GroupBy(e => string.Join("\u0001", e.Group)).ToList();
            var items = groups.Skip((page - 1) * numberOfItems).Take(numberOfItems).Select((g, i) => (JToken)new JObject
            {
                ["GroupNumber"] = (page - 1) * numberOfItems + i + 1,
                ["Values"] = new JArray(g.First().Group),
                ["Events"] = new JArray(g.Select((e, row) => { var copy = (JObject)e.Event.DeepClone(); copy["GroupRowNumber"] = row + 1; return copy; }))
            });
            return Reply(items, new JObject { ["TotalNumberOfItemsAvailable"] = groups.Count, ["Page"] = page, ["NumberOfItems"] = numberOfItems });
        }

        private static JObject Reply(IEnumerable<JToken> data, JObject pagination)
        {
            return new JObject
            {
                ["Collection"] = new JObject
                {
                    ["Version"] = "1.0",
                    ["Items"] = new JArray(data.Select(d => new JObject { ["Data"] = d })),
                    ["Pagination"] = pagination
                }
            };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["Collection"] = new JObject { ["Items"] = new JArray(), ["Error"] = new JObject { ["Code"] = code, ["Title"] = "Error", ["Message"] = message } } };
        }

        private static void Write(HttpListenerResponse response, HttpStatusCode status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = (int)status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
