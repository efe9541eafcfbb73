using System.ServiceModel;

namespace Gallerel.LogApi
{
    /// <summary>
    /// LogApiServiceSecure takes events from client and logs them to the config database.
    /// </summary>
    public class LogApiServiceSecure : LogApiService
    {
    }
}
