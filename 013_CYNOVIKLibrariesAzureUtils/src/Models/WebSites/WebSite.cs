using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites
{
    /// <summary>
    /// A web site tagged with the subscription and resource group it was read from.
    /// </summary>
    public class WebSite
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Resource type. ex: Microsoft.Web/sites
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// ex: app, functionapp, api
        /// </summary>
        public string kind { get; set; }
        public string location { get; set; }
        /// <summary>
        /// ex: Running, Stopped
        /// </summary>
        public string state { get; set; }
        public List<string> hostNames { get; set; }

        public string resourceGroup { get; set; }
        public string subscriptionId { get; set; }
        public string subscriptionName { get; set; }
    }
}
