/*
 * Copies the connection settings of one FTP location (host, port, credentials, encryption and data
 * connection mode) into a separate object that FtpConnectionGroup_Comparer can match on.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using System.Net.FtpClient;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class FtpConnectionGroup
    {
        public FtpConnectionGroup(FtpLocationConfiguration ftpLocation)
        {
            Host = ftpLocation.Host;
            Port = ftpLocation.Port;
            Username = ftpLocation.Username;
            Password = ftpLocation.Password;
            EncryptionMode = ftpLocation.EncryptionMode;
            ConnectionMode = ftpLocation.ConnectionMode;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public FtpEncryptionMode EncryptionMode { get; set; }
        /// <summary>
        /// ConnectionMode has no setter, so only the constructor can set it.
        /// </summary>
        public FtpDataConnectionType ConnectionMode { get; }
    }
}
