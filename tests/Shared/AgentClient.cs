/*
 * Sends GET or POST requests to an agent's base URL with the X-ApiKey header and parses each
 * answer as JSON. A body is sent as UTF-8 with the application/json type only when JSON is given.
 * An error status that comes with a response is parsed the same way as a success, so tests can
 * check error bodies. Failures without any response still throw.
 */
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.MonitorAgent.Tests
{
    /// <summary>
    /// Calls a started agent's REST API as its clients do: the X-ApiKey header, JSON bodies.
    /// Linked into the agents' test projects.
    /// </summary>
    public class AgentClient
    {
        private readonly string _baseUrl;
        private readonly string _key;

        public AgentClient(string baseUrl, string key)
        {
            // Trimming and re-adding the slash makes "…/agent" and "…/agent/" give the same base,
            // so paths join with exactly one slash.
            _baseUrl = baseUrl.TrimEnd('/') + "/";
            _key = key;
        }

        public JToken Get(string path)
        {
            return Send("GET", path, null);
        }

        /// <summary>
        /// Posts the JSON text as the body.
        /// </summary>
        public JToken Post(string path, string json)
        {
            return Send("POST", path, json);
        }

        private JToken Send(string method, string path, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            request.Method = method;
            request.Headers["X-ApiKey"] = _key;
            // A GET passes null and so sends neither a body nor a content type.
            if (json != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(json);
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HttpWebRequest throws on 4xx/5xx statuses. The response held by the exception is
                // used as the answer instead.
                response = (HttpWebResponse)ex.Response;
            }

            using (var reader = new StreamReader(response.GetResponseStream()))
                return JToken.Parse(reader.ReadToEnd());
        }
    }
}
