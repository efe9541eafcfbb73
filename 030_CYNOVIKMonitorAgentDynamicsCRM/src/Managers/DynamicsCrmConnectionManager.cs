using System;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using VALRITO.Libraries.Api;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Managers
{
    /// <summary>
    /// The connection to one CRM instance: the XrmTooling connection string of its organization
    /// Uri and user, and plain GETs against the instance's Web API.
    /// </summary>
    public class DynamicsCrmConnectionManager
    {
        private readonly ApiConnectionManager _apiConnectionManager;

        public DynamicsCrmConnectionManager(DynamicsCRMObject crm)
        {
            OrganizationUri = crm.OrganizationUri;
            _apiConnectionManager = new ApiConnectionManager(crm.OrganizationUri ?? "", null);
            ConnectionString = string.Format("AuthType=Office365;Url={0};Username={1};Password={2}", crm.OrganizationUri, crm.Username, crm.Password);
        }

        public string OrganizationUri { get; private set; }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// GET {OrganizationUri}/api/data/v8.1/{url}?{parameters}
        /// </summary>
        public ApiResponse GetRequest(string url, ApiVersion apiVersion, string parameters)
        {
            string version = apiVersion.ToString().Replace("_", ".");
            string requestUri = string.Format("api/data/{0}/{1}{2}", version, url, string.IsNullOrEmpty(parameters) ? "" : "?" + parameters);
            return _apiConnectionManager.GetRequest(requestUri);
        }
    }
}
