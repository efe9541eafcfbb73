/*
 * Settings of an NFS location: the shared path, filter and age settings, plus the host, NFS
 * version, user and group ids, port and encoding options, which file time counts, and
 * impersonation.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;
using NFSLibrary;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class NfsLocationConfiguration : BaseLocationConfiguration
    {
        public string Host { get; set; }
        public bool UseIdEnabled { get; set; }
        public bool UsePrivilegedPorts { get; set; }
        public int UserId { get; set; }
        public int GroupId { get; set; }
        public NFSClient.NFSVersion Version { get; set; }
        public NfsEncoding Encoding { get; set; }
        public bool ReturnAllFileNames { get; set; }
        public TimeEvaluationType TimeEvaluationType { get; set; }
        public Impersonation Impersonation { get; set; }
    }
}
