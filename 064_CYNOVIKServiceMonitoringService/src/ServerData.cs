/*
 * Holds one call's HTTP status code, any web exception, and a result string.
 */
using System.Net;

namespace CYNOVIK.Service.MonitoringService
{
    public class ServerData
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public WebException Exception { get; set; }
        public string Result { get; set; }
    }
}
