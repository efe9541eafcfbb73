/*
 * The request sent to a watched web service. It holds the HTTP method, body and headers, a
 * timeout, and retry settings (whether allowed, how many, and a status code). It also holds the
 * certificate, Windows impersonation or basic authentication to present, and whether it is a SOAP
 * call.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class Request
    {
        public int Timeout { get; set; }
        public bool AllowRetries { get; set; }
        public int RetryCount { get; set; }
        public ResourceStatusCode RetryStatusCode { get; set; }
        public string Method { get; set; }
        public string Body { get; set; }
        public List<RequestHeader> Headers { get; set; }
        public Certificate Certificate { get; set; }
        public Impersonation Impersonation { get; set; }
        public BasicAuthentication BasicAuthentication { get; set; }
        public bool IsSoapRequest { get; set; }
    }
}
