/*
 * Converts one page of web site results into WebSite models. WebSites_ApiResult holds the list and
 * the next-page link, and each WebSite_ApiResult entry copies its own fields, plus the caller's
 * subscription and resource group, into a new WebSite. Unlike the namespace and policy converters,
 * an entry with no properties still yields a WebSite, just without host names or state.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.ApiResult
{
    class WebSites_ApiResult
    {
        public List<WebSite_ApiResult> value { get; set; }

        public string nextLink { get; set; }

        /// <summary>
        /// Gives an empty list when value is null; otherwise one WebSite per entry in the same
        /// order, never a null item. Only this page is converted, because nextLink is not followed.
        /// </summary>
        public List<WebSite> ConvertToList(string subscriptionId, string subscriptionName, string resourceGroup)
        {
            var r = new List<WebSite>();

            if (this.value != null)
            {
                r = value.Select(v => v.ConvertToWebSite(subscriptionId, subscriptionName, resourceGroup)).ToList();
            }

            return r;
        }
    }

    public class WebSite_ApiResult
    {
        /// <summary>
        /// Resource Id
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Resource Name
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Resource type. ex: Microsoft.Web/sites
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Web site kind
        /// </summary>
        public string kind { get; set; }
        /// <summary>
        /// Resource Location
        /// </summary>
        public string location { get; set; }
        /// <summary>
        /// Resource tags
        /// </summary>
        public Dictionary<string, string> tags { get; set; }
        /// <summary>
        /// Web site properties
        /// </summary>
        public WebSiteProperties_ApiResult properties { get; set; }


        /// <summary>
        /// Always returns a new WebSite. Its id, name, type, kind and location come from this
        /// result and the context fields come from the arguments; tags are not copied.
        /// </summary>
        internal WebSite ConvertToWebSite(string subscriptionId, string subscriptionName, string resourceGroup)
        {

            var o = new WebSite()
            {
                id = this.id,
                name = this.name,
                type = this.type,
                resourceGroup = resourceGroup,
                kind = this.kind,
                location = this.location,
                subscriptionId = subscriptionId,
                subscriptionName = subscriptionName
            };

            // Host names and state are filled only when properties exists; otherwise those fields
            // keep the WebSite defaults.
            if (this.properties != null)
            {
                o.hostNames = this.properties.hostNames;
                o.state = this.properties.state;
            }
            return o;
        }
    }
}
