// Stand-in for the management REST API of one Mule server (the Mule runtime can't be had here).
// Serves, on an HttpListener prefix such as http://127.0.0.1:9610/, the routes the Mule agent calls:
//   GET  applications, application/{app}/endpoints, application/{app}/flows, application/{app}/connectors
//   POST application/{app}/start|stop, application/{app}/endpoint/{ep}/connect|disconnect,
//        application/{app}/connector/{c}/start|stop, restart (stops and starts every application)
// State is the JSON data file given at start; every change is written back to it. Requests must carry
// the X-ApiKey header with the server's key; an unknown application, endpoint or connector answers 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MuleManagementApi
{
    public class MuleServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;
        private readonly string _apiKey;
        private readonly object _lock = new object();
        private JObject _state;

        public MuleServer(string prefix, string dataFile, string apiKey)
        {
            _dataFile = dataFile;
            _apiKey = apiKey;
            _state = JObject.Parse(File.ReadAllText(dataFile));
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            string body;
            try
            {
                if (context.Request.Headers["X-ApiKey"] != _apiKey)
                {
                    status = 401; body = "{\"error\":\"missing or wrong X-ApiKey\"}";
                }
                else
                {
                    var path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                    lock (_lock)
                    {
                        body = Route(context.Request.HttpMethod, path, out status);
                    }
                }
            }
            catch (Exception ex)
            {
                status = 500; body = JsonConvert.SerializeObject(new { error = ex.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Route(string method, string[] path, out int status)
        {
            status = 200;
            var applications = (JArray)_state["applications"];

            if (method == "GET" && path.Length == 1 && path[0] == "applications")
                return new JArray(applications.Select(a => new JObject(((JObject)a).Properties()
                    .Where(p => p.Name != "endpoints" && p.Name != "flows" && p.Name != "connectors")))).ToString();

            if (method == "POST" && path.Length == 1 && path[0] == "restart")
            {
                foreach (JObject app in applications)
                    SetApplication(app, true);
                Save();
                return "{\"result\":\"Action restart successfully run.\"}";
            }

            if (path.Length < 3 || path[0] != "application")
            {
                status = 404; return "{\"error\":\"unknown route\"}";
            }

            var application = applications.Cast<JObject>().FirstOrDefault(a => (string)a["name"] == path[1]);
            if (application == null)
            {
                status = 404; return JsonConvert.SerializeObject(new { error = "unknown application " + path[1] });
            }

            if (method == "GET" && path.Length == 3 && (path[2] == "endpoints" || path[2] == "flows" || path[2] == "connectors"))
                return (application[path[2]] ?? new JArray()).ToString();

            if (method == "POST" && path.Length == 3 && (path[2] == "start" || path[2] == "stop"))
            {
                SetApplication(application, path[2] == "start");
                Save();
                return "{}";
            }

            if (method == "POST" && path.Length == 5 && (path[2] == "endpoint" || path[2] == "connector"))
            {
                var list = (JArray)application[path[2] + "s"] ?? new JArray();
                var item = list.Cast<JObject>().FirstOrDefault(i => (string)i["name"] == path[3]);
                string field = path[2] == "endpoint" ? "connected" : "started";
                string on = path[2] == "endpoint" ? "connect" : "start";
                string off = path[2] == "endpoint" ? "disconnect" : "stop";
                if (item == null || (path[4] != on && path[4] != off))
                {
                    status = 404; return JsonConvert.SerializeObject(new { error = "unknown " + path[2] + " " + path[3] });
                }
                item[field] = path[4] == on;
                Save();
                return "{}";
            }

            status = 404;
            return "{\"error\":\"unknown route\"}";
        }

        /// <summary>
        /// Starting an application connects its endpoints and starts its connectors; stopping it does the reverse.
        /// </summary>
        private static void SetApplication(JObject application, bool started)
        {
            application["stopped"] = !started;
            application["initialised"] = true;
            application["startTime"] = started ? (JToken)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : JValue.CreateNull();
            foreach (JObject endpoint in (JArray)application["endpoints"] ?? new JArray())
                endpoint["connected"] = started;
            foreach (JObject connector in (JArray)application["connectors"] ?? new JArray())
                connector["started"] = started;
        }

        private void Save()
        {
            File.WriteAllText(_dataFile, _state.ToString());
        }
    }
}
