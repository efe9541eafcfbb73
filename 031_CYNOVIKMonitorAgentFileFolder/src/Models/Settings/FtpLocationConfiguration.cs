/*
 * Settings for one FTP location: host and port from the base, plus credentials, encryption mode
 * and data connection type; FtpConnectionGroup copies these.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;
using System.Net.FtpClient;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class FtpLocationConfiguration : BaseHostLocationConfiguration
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public FtpEncryptionMode EncryptionMode { get; set; }
        public FtpDataConnectionType ConnectionMode { get; set; }
    }
}
