/*
 * Sends GET and POST calls through HttpWebRequest, each carrying a bearer token from
 * GetAccessToken. The token is fetched from the login endpoint with the client id and secret, and
 * it is kept in two fields under one lock until its expiry passes. Read turns every answer, failed
 * or not, into an ApiResponse, but a failed token request is thrown. Both endpoints are fixed at
 * construction, and the management endpoint also serves as the token's resource.
 */
using CYNOVIK.Libraries.Azure.Utils.Constants;
using CYNOVIK.Libraries.Model.Api.v2;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Holds the service principal of one tenant and signs every request with a bearer token got
    /// by the client credentials grant. The token is cached until shortly before it expires and
    /// shared by all managers (and threads) that use this instance.
    /// </summary>
    public class AzureConnectionManager : IAzureConnectionManager
    {
        private readonly string _tenantId;
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// Guards _accessToken and _accessTokenExpiresUtc together, so only one thread at a time
        /// checks and renews them.
        /// </summary>
        private readonly object _tokenLock = new object();
        private string _accessToken;
        private DateTime _accessTokenExpiresUtc;

        public AzureConnectionManager(string tenantId, string clientId, string clientSecret)
        {
            _tenantId = tenantId;
            _clientId = clientId;
            _clientSecret = clientSecret;

            // A missing key gives null and the constant is used; an empty value is kept, and the
            // setter turns it into "/".
            ManagementEndpoint = ConfigurationManager.AppSettings[AzureConstants.ManagementEndpointSettingKey] ?? AzureConstants.ManagementEndpoint;
            LoginEndpoint = ConfigurationManager.AppSettings[AzureConstants.LoginEndpointSettingKey] ?? AzureConstants.LoginEndpoint;
        }

        private string _managementEndpoint;
        public string ManagementEndpoint
        {
            get { return _managementEndpoint; }
            // Appends a slash when absent ("x" becomes "x/"), so ResourceUrl and the token URL can
            // add paths directly; a null value throws here.
            set { _managementEndpoint = value.EndsWith("/") ? value : value + "/"; }
        }

        private string _loginEndpoint;
        /// <summary>
        /// Token authority; the token is requested from {LoginEndpoint}{tenantId}/oauth2/token.
        /// </summary>
        public string LoginEndpoint
        {
            get { return _loginEndpoint; }
            set { _loginEndpoint = value.EndsWith("/") ? value : value + "/"; }
        }

        public ApiResponse GetRequest(string url)
        {
            return Send("GET", url, null);
        }

        public ApiResponse PostRequest(string url, string body)
        {
            return Send("POST", url, body);
        }

        private ApiResponse Send(string method, string url, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + GetAccessToken();

            // Only POST gets a body; a null body is written as an empty one with ContentLength 0.
            if (method == "POST")
            {
                WriteBody(request, "application/json", body ?? "");
            }
            return Read(request);
        }

        private string GetAccessToken()
        {
            lock (_tokenLock)
            {
                if (_accessToken == null || DateTime.UtcNow >= _accessTokenExpiresUtc)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LoginEndpoint + Uri.EscapeDataString(_tenantId) + "/oauth2/token");
                    request.Method = "POST";
                    // Every value is escaped for the form; a null client id or secret is sent
                    // empty, and the resource is the management endpoint with its trailing slash.
                    WriteBody(request, "application/x-www-form-urlencoded", string.Format("grant_type=client_credentials&client_id={0}&client_secret={1}&resource={2}",
                        Uri.EscapeDataString(_clientId ?? ""), Uri.EscapeDataString(_clientSecret ?? ""), Uri.EscapeDataString(ManagementEndpoint)));

                    ApiResponse response = Read(request);
                    // On failure the old token and expiry stay as they were, so the next call
                    // tries again; the lock is released as the exception leaves.
                    if (response.Exception != null)
                    {
                        throw new ApiResponseException("Failed to get an access token for tenant " + _tenantId, response.Exception, response);
                    }

                    JObject token = JObject.Parse(response.Body);
                    // A missing access_token stores null, so the next call fetches again. Example:
                    // expires_in 3600 keeps the token 3300 seconds; below 300 the expiry is
                    // already past and every call renews.
                    _accessToken = (string)token["access_token"];
                    // Renewed five minutes early, so a token never expires during a request.
                    _accessTokenExpiresUtc = DateTime.UtcNow.AddSeconds((token.Value<double?>("expires_in") ?? 3600) - 300);
                }
                return _accessToken;
            }
        }

        private static void WriteBody(HttpWebRequest request, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentType = contentType;
            // Counts UTF-8 bytes, not characters, and must be set before the request stream is
            // opened.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A failed call is not thrown: its status, body and exception are handed back for the
        /// caller to judge.
        /// </summary>
        private static ApiResponse Read(HttpWebRequest request)
        {
            ApiResponse response = new ApiResponse();
            try
            {
                // GetResponse throws WebException for error statuses too, which the catch below
                // turns into a response.
                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    response.StatusCode = webResponse.StatusCode;
                    response.Body = ReadBody(webResponse);
                }
            }
            catch (WebException error)
            {
                // Exception is set for any WebException, so callers test it rather than
                // StatusCode. Without a response, for example when there is no connection,
                // StatusCode and Body stay unset. Other exception types are not caught.
                response.Exception = error;
                using (HttpWebResponse errorResponse = error.Response as HttpWebResponse)
                {
                    if (errorResponse != null)
                    {
                        response.StatusCode = errorResponse.StatusCode;
                        response.Body = ReadBody(errorResponse);
                    }
                }
            }
            return response;
        }

        private static string ReadBody(HttpWebResponse webResponse)
        {
            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
