/*
 * Settings for one SFTP location: host and port from the base, plus username and password.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class SshLocationConfiguration : BaseHostLocationConfiguration
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
