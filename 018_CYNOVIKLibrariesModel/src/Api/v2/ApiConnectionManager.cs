using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    /// <summary>
    /// Calls a REST API described by an ApiConnection: paths are relative to its Uri and every
    /// request carries its key in the X-ApiKey header. A failed call is not thrown: the status,
    /// body and exception are handed back for the caller to judge.
    /// </summary>
    public class ApiConnectionManager
    {
        private readonly ApiConnection _apiConnection;

        public ApiConnectionManager(string uri, string xApiKey)
        {
            _apiConnection = new ApiConnection(uri, xApiKey);
        }

        public ApiResponse GetRequest(string path)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, _apiConnection.Uri + path));
        }

        public ApiResponse PostRequest(string path, string body)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, _apiConnection.Uri + path)
            {
                Content = new StringContent(body ?? "", Encoding.UTF8, "application/json")
            });
        }

        private ApiResponse Send(HttpRequestMessage request)
        {
            var response = new ApiResponse();
            try
            {
                using (var client = new HttpClient())
                {
                    if (_apiConnection.Timeout.HasValue)
                        client.Timeout = TimeSpan.FromMilliseconds(_apiConnection.Timeout.Value);
                    request.Headers.Add("X-ApiKey", _apiConnection.XApiKey);
                    using (var reply = client.SendAsync(request).Result)
                    {
                        response.StatusCode = reply.StatusCode;
                        response.Body = reply.Content.ReadAsStringAsync().Result;
                        if (!reply.IsSuccessStatusCode)
                            response.Exception = new WebException(string.Format("{0} {1} answered {2}", request.Method, request.RequestUri, (int)reply.StatusCode));
                    }
                }
            }
            catch (Exception ex)
            {
                response.Exception = ex;
            }
            return response;
        }
    }
}
