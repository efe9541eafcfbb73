using CYNOVIK.Libraries.Model.Api.v2;
using log4net;
using Newtonsoft.Json;
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Keeps the connection and the subscription / resource group a manager works in, and turns
    /// the connection's responses into models; a failed read is logged and thrown as an
    /// ApiResponseException.
    /// </summary>
    public abstract class _BaseManager
    {
        private static readonly ILog _log = LogManager.GetLogger("Azure Manager");

        protected IAzureConnectionManager _azureConnectionManager;
        protected string _subscriptionId;
        protected string _resourceGroup;
        protected string _subscriptionName;

        protected _BaseManager(ref IAzureConnectionManager azureConnectionManager, string subscriptionId, string resourceGroup, string subscriptionName)
        {
            _azureConnectionManager = azureConnectionManager;
            _subscriptionId = subscriptionId;
            _resourceGroup = resourceGroup;
            _subscriptionName = subscriptionName;
        }

        /// <summary>
        /// The agents keep the connection in a field of the concrete type and hand that field in.
        /// </summary>
        protected _BaseManager(ref AzureConnectionManager azureConnectionManager, string subscriptionId, string resourceGroup, string subscriptionName)
        {
            _azureConnectionManager = azureConnectionManager;
            _subscriptionId = subscriptionId;
            _resourceGroup = resourceGroup;
            _subscriptionName = subscriptionName;
        }

        /// <summary>
        /// Example: ResourceUrl("Microsoft.Web/sites/a/webjobs", "2016-08-01") gives
        /// {endpoint}subscriptions/{id}/resourceGroups/{group}/providers/Microsoft.Web/sites/a/webjobs?api-version=2016-08-01
        /// </summary>
        protected string ResourceUrl(string providerPath, string apiVersion)
        {
            return string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/{3}?api-version={4}",
                _azureConnectionManager.ManagementEndpoint, Uri.EscapeDataString(_subscriptionId), Uri.EscapeDataString(_resourceGroup), providerPath, apiVersion);
        }

        protected T Get<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(GetText(url));
        }

        protected string GetText(string url)
        {
            return EnsureSuccess(_azureConnectionManager.GetRequest(url), url).Body;
        }

        protected T Post<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(EnsureSuccess(_azureConnectionManager.PostRequest(url, null), url).Body);
        }

        /// <summary>
        /// For actions: true when the service accepted the call, otherwise false with the
        /// service's answer (or the error text) in error.
        /// </summary>
        protected bool Post(string url, out string error)
        {
            ApiResponse response = _azureConnectionManager.PostRequest(url, null);
            error = null;
            if (response.Exception != null)
            {
                error = string.IsNullOrEmpty(response.Body) ? response.Exception.Message : response.Body;
                _log.Error("Failed POST " + url + ": " + error, response.Exception);
            }
            return response.Exception == null;
        }

        private static ApiResponse EnsureSuccess(ApiResponse response, string url)
        {
            if (response.Exception != null)
            {
                string message = string.Format("Failed request {0} ({1}) {2}", url, (int)response.StatusCode, response.Body);

                _log.Error(message, response.Exception);
                throw new ApiResponseException(message, response.Exception, response);
            }
            return response;
        }
    }
}
