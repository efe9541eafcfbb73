using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using CYNOVIK.Libraries.Contracts.Formatters;
using CYNOVIK.Libraries.Contracts.Helpers;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.Tests
{
    /// <summary>
    /// An agent's API served the way the agents' hosts serve it, and plain HTTP calls to it
    /// (shared by the queue agents' tests).
    /// </summary>
    public sealed class AgentHost : IDisposable
    {
        public const string Key = "Test-Key";
        private readonly WebServiceHost _host;

        public AgentHost(Type contract, IBaseContract api, string url)
        {
            _host = new WebServiceHost(api.GetType(), new Uri(url));
            _host.Description.Behaviors.Add(new ServiceApiBehavior(() => api));
            _host.AddServiceEndpoint(contract, new WebHttpBinding { ContentTypeMapper = new NewtonsoftJsonContentTypeMapper() }, "")
                .Behaviors.Add(new NewtonsoftJsonBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            _host.Open();
        }

        public void Dispose()
        {
            _host.Close();
        }

        /// <summary>
        /// The body of the answer; with a user name the call carries basic authentication instead
        /// of the agent's key. An error answer throws unless allowError is set.
        /// </summary>
        public static string Call(string method, string url, string body, bool allowError = false, string basicUser = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (basicUser != null)
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(basicUser));
            else
                request.Headers["X-ApiKey"] = Key;

            if (body != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
                if (!allowError)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        throw new WebException(url + " answered " + (int)response.StatusCode + ": " + reader.ReadToEnd(), ex);
                }
            }

            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
