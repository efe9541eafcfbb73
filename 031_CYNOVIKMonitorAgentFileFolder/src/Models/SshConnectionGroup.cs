/*
 * Holds the host, port, username and password copied from one SshLocationConfiguration, as a
 * lighter value that SshConnectionGroup_Comparer can match on.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class SshConnectionGroup
    {
        /// <summary>
        /// A null sshLocation throws on the first property read.
        /// </summary>
        public SshConnectionGroup(SshLocationConfiguration sshLocation)
        {
            Host = sshLocation.Host;
            Port = sshLocation.Port;
            Username = sshLocation.Username;
            Password = sshLocation.Password;
        }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
