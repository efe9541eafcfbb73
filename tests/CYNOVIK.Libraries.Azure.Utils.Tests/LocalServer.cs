/*
 * Runs an HTTP server with canned answers on a loopback port for the Azure manager tests. The
 * constructor picks a free port, starts the listener and a background thread running Serve, and
 * adds a default token route. Tests then add routes with Set, call the code under test, and read
 * Requests to see what was sent. Serve reads Routes and appends to Requests for every call until
 * Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CYNOVIK.Libraries.Azure.Utils.Tests
{
    /// <summary>
    /// Test helper: an HTTP server on 127.0.0.1 that answers "METHOD /path" with the body set for
    /// it ("{base}" is replaced by its own address; 404 when unset) and records each request with
    /// its Authorization header.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are "METHOD /path" without the query string, so one route answers every query on
        /// that path; Item1 is the status code and Item2 the body.
        /// </summary>
        public readonly Dictionary<string, Tuple<int, string>> Routes = new Dictionary<string, Tuple<int, string>>();
        /// <summary>
        /// Each entry is the route, then the raw query, then a space and the Authorization header,
        /// e.g. "GET /subscriptions Bearer tok"; without that header the entry ends in a space.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public LocalServer()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped before HttpListener
            // takes that port, so the two never hold it together.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // Any connection whose login endpoint is this server gets the token "tok" for tenant
            // "tenant"; tests can check for "Bearer tok" in Requests.
            Set("POST /tenant/oauth2/token", "{\"access_token\":\"tok\",\"expires_in\":\"3599\"}");
        }

        public void Set(string route, string body, int status = 200)
        {
            Routes[route] = Tuple.Create(status, body);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener; returning here ends the
                // background thread.
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                lock (Requests) Requests.Add(route + context.Request.Url.Query + " " + context.Request.Headers["Authorization"]);
                Tuple<int, string> answer;
                if (!Routes.TryGetValue(route, out answer)) answer = Tuple.Create(404, "");
                byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2.Replace("{base}", Url));
                context.Response.StatusCode = answer.Item1;
                // A body that starts with "<" is sent as XML, as in storage listings; every other
                // body, the empty one included, is sent as JSON.
                context.Response.ContentType = answer.Item2.StartsWith("<") ? "application/xml" : "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
