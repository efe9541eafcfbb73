/*
 * Sends HTTP requests to a REST API under one base address, adding the X-ApiKey header to each
 * request. Each public method builds a relative path and calls Send. Send writes an optional UTF-8
 * JSON body and stores the status code, body text and any WebException in an ApiResponse instead
 * of throwing. Actions is the one caller that throws on failure, and it reads the items of a
 * Collection+JSON answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CYNOVIK.Libraries.Model.Api.v2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace VALRITO.Libraries.Api
{
    /// <summary>
    /// Calls a REST API (a monitor agent's, Mule's management API): its base address and the
    /// X-ApiKey it expects. A failed call is not thrown: the status, body and exception come back.
    /// </summary>
    public class ApiConnectionManager
    {
        private readonly string _uri;
        private readonly string _xApiKey;

        public ApiConnectionManager(string uri, string xApiKey)
        {
            // Trailing slashes are trimmed so that Send can join with exactly one slash: a base of
            // "x/api/" plus "IsAlive" becomes "x/api/IsAlive".
            _uri = uri.TrimEnd('/');
            _xApiKey = xApiKey;
        }

        /// <summary>True when the agent answers IsAlive with true.</summary>
        public bool IsAlive()
        {
            var response = Send("GET", "IsAlive", null);
            // Case and surrounding whitespace are ignored, so a 200 with " True" counts as alive.
            // A 200 with "false" or an empty body does not, and neither does a failed call, since
            // it has no 200 status.
            return response.StatusCode == HttpStatusCode.OK && string.Equals(response.Body?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The agent's actions for a category (filter): the Data of its collection's items.</summary>
        public IEnumerable<Action> Actions(string filter)
        {
            // A null filter is sent as empty. The value is escaped so that spaces or an ampersand
            // cannot break the query.
            var response = Send("GET", "Actions?filter=" + Uri.EscapeDataString(filter ?? ""), null);
            if (response.Exception != null)
            {
                // Any WebException, including one caused by an HTTP error status, becomes an
                // ApiResponseException that carries the response.
                throw new ApiResponseException("Actions failed", response.Exception, response);
            }
            var items = JObject.Parse(response.Body).SelectToken("Collection.Items") as JArray;
            // An answer without Collection.Items gives an empty list. Otherwise each item's Data
            // object becomes an Action, and a body that is not a JSON object makes Parse throw.
            return items == null ? new List<Action>() : items.Select(i => i["Data"].ToObject<Action>()).ToList();
        }

        public ApiResponse GetAction(string name, string queryString)
        {
            return Send("GET", name + Query(queryString), null);
        }

        public ApiResponse DeleteAction(string name, string queryString)
        {
            return Send("DELETE", name + Query(queryString), null);
        }

        public ApiResponse PostAction(string name, object body)
        {
            return Send("POST", name, JsonConvert.SerializeObject(body));
        }

        public ApiResponse PutAction(string name, object body)
        {
            return Send("PUT", name, JsonConvert.SerializeObject(body));
        }

        public ApiResponse GetRequest(string path)
        {
            return Send("GET", path, null);
        }

        public ApiResponse PostRequest(string path, string body)
        {
            // A null body is sent as an empty string, so the POST still gets the JSON content
            // type.
            return Send("POST", path, body ?? "");
        }

        private static string Query(string queryString)
        {
            // A leading "?" is added only when it is missing: "id=4" and "?id=4" both give
            // "?id=4", and null or empty gives nothing.
            return string.IsNullOrEmpty(queryString) ? "" : (queryString.StartsWith("?") ? queryString : "?" + queryString);
        }

        private ApiResponse Send(string method, string path, string jsonBody)
        {
            var request = (HttpWebRequest)WebRequest.Create(_uri + "/" + path);
            request.Method = method;
            request.Headers.Add("X-ApiKey", _xApiKey);
            // The body must be written before GetResponse. GET and DELETE pass null and send no
            // body.
            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(jsonBody);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            var result = new ApiResponse();
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    result.StatusCode = response.StatusCode;
                    result.Body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                result.Exception = ex;
                // A WebException that carries an HTTP response, such as 404 or 500, still yields
                // its status and error body. A timeout or a connection failure leaves StatusCode
                // and Body unset.
                if (ex.Response is HttpWebResponse failed)
                {
                    result.StatusCode = failed.StatusCode;
                    result.Body = new StreamReader(failed.GetResponseStream()).ReadToEnd();
                }
            }
            return result;
        }
    }
}
