using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.ApiResult
{
    /// <summary>
    /// The web site properties that are kept: its state and host names.
    /// </summary>
    public class WebSiteProperties_ApiResult
    {
        public string state { get; set; }
        public List<string> hostNames { get; set; }
    }
}
