using CYNOVIK.Libraries.Model.Api.v2;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Sends authenticated requests for the managers; URLs are absolute, built from
    /// ManagementEndpoint or taken from links the service returned.
    /// </summary>
    public interface IAzureConnectionManager
    {
        /// <summary>
        /// Base address of the management service, always ending with a slash.
        /// </summary>
        string ManagementEndpoint { get; }

        ApiResponse GetRequest(string url);

        ApiResponse PostRequest(string url, string body);
    }
}
