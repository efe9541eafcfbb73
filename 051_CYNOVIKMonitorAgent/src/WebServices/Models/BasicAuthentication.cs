/*
 * User name and password for HTTP basic authentication, with a switch turning it on.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class BasicAuthentication
    {
        public bool Enabled { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
