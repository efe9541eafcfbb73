// Part of the Azure management stand-in (see AzureManagementServer.cs): one request as the handlers see it.
using System.Collections.Specialized;

namespace AzureManagementApi
{
    public class AzureRequest
    {
        public string Method { get; set; }

        /// <summary>
        /// The path segments, unescaped, e.g. subscriptions, {id}, resourceGroups, {rg}, providers, ...
        /// </summary>
        public string[] Segments { get; set; }

        public NameValueCollection Query { get; set; }

        public string Body { get; set; }

        public string Path
        {
            get { return string.Join("/", Segments); }
        }
    }
}
