/*
 * One HTTP status code a web service response may return.
 */
using System.Net;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class ExpectedHttpStatusCode
    {
        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
