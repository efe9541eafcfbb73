using CYNOVIK.MonitorAgent.WebServices.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    /// <summary>
    /// A watched web service in the JSON settings model (version 1.1, the configuration form's
    /// model): where it is, how often it is called, the request to send and what the response
    /// must look like.
    /// </summary>
    public class WebService : INameUri
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int PollingInterval { get; set; }
        public string Uri { get; set; }
        public Request Request { get; set; }
        public Response Response { get; set; }
    }
}
