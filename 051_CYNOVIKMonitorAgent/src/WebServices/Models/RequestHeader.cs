/*
 * A single name and value pair added as an HTTP request header.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class RequestHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
