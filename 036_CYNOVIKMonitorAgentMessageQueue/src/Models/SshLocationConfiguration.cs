/*
 * Adds user name and password credentials to the host and port location settings.
 */
using CYNOVIK.MonitorAgent.MessageQueue.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models
{
    public class SshLocationConfiguration : BaseHostLocationConfiguration
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
