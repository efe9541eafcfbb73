/*
 * Names the deployable parts of the system as fixed strings, which the search parameter docs cite
 * to say which caller a field applies to.
 */
namespace CYNOVIK.Libraries.Model.Core
{
    public static class ArtifactTypes
    {
        public static readonly string WebClient = "WebClient";
        public static readonly string WebAPI = "WebAPI";
        public static readonly string LogAPI = "LogAPI";
        public static readonly string LoggingService = "LoggingService";
        public static readonly string MonitoringService = "MonitoringService";
    }
}
