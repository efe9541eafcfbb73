// Stand-in for Azure Resource Manager and the Azure AD token endpoint (Azure can't be reached here).
// Listens on an HttpListener prefix such as http://127.0.0.1:9620/ and serves:
//   POST login/{tenant}/oauth2/token   client-credentials grant, checked against Data/tenants/{tenant}.json
//   any other route, with the bearer token it handed out: first the IRouteHandler classes of this assembly
//   (Logic Apps, web jobs, ...), then the data folder's files (see DataStore): P.json, P.txt, or folder P
//   listed as {"value":[...]}.
// The agents point at it with the appSettings AzureManagementEndpoint (http://127.0.0.1:9620/) and
// AzureLoginEndpoint (http://127.0.0.1:9620/login/).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AzureManagementApi
{
    public class AzureManagementServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly DataStore _store;
        private readonly IRouteHandler[] _handlers;
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly object _lock = new object();

        public AzureManagementServer(string prefix, string dataFolder)
        {
            prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _listener.Prefixes.Add(prefix);
            _store = new DataStore(dataFolder, prefix);
            _handlers = typeof(AzureManagementServer).Assembly.GetTypes()
                .Where(t => typeof(IRouteHandler).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .OrderBy(t => t.FullName)
                .Select(t => (IRouteHandler)Activator.CreateInstance(t)).ToArray();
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
            AzureResponse response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                var request = new AzureRequest
                {
                    Method = context.Request.HttpMethod,
                    Segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray(),
                    Query = ParseQuery(context.Request.Url.Query),
                    Body = body
                };

                // The token route is matched on its path alone, so any HTTP method reaches Token,
                // while Azure AD accepts only POST there.
                if (request.Segments.Length == 4 && request.Segments[0] == "login" && request.Segments[2] == "oauth2" && request.Segments[3] == "token")
                    response = Token(request.Segments[1], ParseQuery(body));
                else if (!IsSignedIn(context.Request.Headers["Authorization"]))
                    response = AzureResponse.Error(401, "AuthenticationFailed", "Missing or expired bearer token.");
                else
                    lock (_lock)
                        response = Route(request);
            }
            catch (Exception ex)
            {
                response = AzureResponse.Error(500, "InternalServerError", ex.Message);
            }

            var bytes = Encoding.UTF8.GetBytes(response.Body ?? "");
            context.Response.StatusCode = response.StatusCode;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// "a=1&amp;b=x%20y" as a collection. Not System.Web's HttpUtility: under Mono it starts System.Web's
        /// configuration, after which the appSettings of a test domain hosting this stand-in read empty.
        /// </summary>
        private static System.Collections.Specialized.NameValueCollection ParseQuery(string query)
        {
            var values = new System.Collections.Specialized.NameValueCollection();
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                values.Add(Uri.UnescapeDataString(parts[0].Replace('+', ' ')), parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "");
            }
            return values;
        }

        private AzureResponse Token(string tenant, System.Collections.Specialized.NameValueCollection form)
        {
            var registered = _store.Read("tenants/" + tenant);
            if (registered == null)
                return AzureResponse.Error(400, "invalid_request", "Tenant '" + tenant + "' not found.");
            if (form["grant_type"] != "client_credentials" || form["client_id"] != (string)registered["clientId"] || form["client_secret"] != (string)registered["clientSecret"])
                return AzureResponse.Error(401, "invalid_client", "Invalid client id or secret.");

            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = DateTime.UtcNow.AddHours(1);
            // The reply holds token_type, expires_in, resource and access_token only; Azure AD's
            // v1 token endpoint also sends expires_on and not_before.
            return AzureResponse.Json(new { token_type = "Bearer", expires_in = 3600, resource = form["resource"], access_token = token });
        }

        private bool IsSignedIn(string authorization)
        {
            DateTime expires;
            return authorization != null && authorization.StartsWith("Bearer ")
                && _tokens.TryGetValue(authorization.Substring(7), out expires) && expires > DateTime.UtcNow;
        }

        private AzureResponse Route(AzureRequest request)
        {
            foreach (var handler in _handlers)
            {
                var answer = handler.Handle(request, _store);
                if (answer != null)
                    return answer;
            }

            if (request.Method != "GET")
                return AzureResponse.Error(404, "NotFound", "No route for " + request.Method + " " + request.Path);

            var resource = _store.Read(request.Path);
            if (resource != null)
                return AzureResponse.Json(resource.ToString());
            var text = _store.ReadText(request.Path);
            if (text != null)
                return new AzureResponse { ContentType = "text/plain", Body = text };
            if (_store.IsCollection(request.Path))
                return AzureResponse.Json(new JObject(new JProperty("value", new JArray(_store.List(request.Path)))).ToString());

            return AzureResponse.Error(404, "ResourceNotFound", "The resource '" + request.Path + "' was not found.");
        }
    }
}
