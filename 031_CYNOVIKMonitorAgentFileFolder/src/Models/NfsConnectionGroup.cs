/*
 * Copies the NFS connection settings of one location, including the optional impersonation
 * details, into a standalone object that NfsConnectionGroup_Comparer can compare.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using NFSLibrary;
using VALRITO.Models.Generic.Base.Windows;


namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public class NfsConnectionGroup
    {
        /// <summary>
        /// sshLocation must be non-null, or the first property read throws.
        /// </summary>
        public NfsConnectionGroup(NfsLocationConfiguration sshLocation)
        {
            Host = sshLocation.Host;
            GroupId = sshLocation.GroupId;
            UserId = sshLocation.UserId;
            Version = sshLocation.Version;
            Encoding = sshLocation.Encoding;
            UseIdEnabled = sshLocation.UseIdEnabled;
            // Without an Impersonation object, the three impersonation properties keep their
            // defaults: false, null and null.
            if (sshLocation.Impersonation != null)
            {
                ImpersonationEnabled = sshLocation.Impersonation.Enabled;
                ImpersonationDomainUser = sshLocation.Impersonation.DomainUser;
                ImpersonationPassword = sshLocation.Impersonation.Password;
            }

        }

        public bool UseIdEnabled { get; set; }
        public string Host { get; set; }
        public int GroupId { get; set; }
        public int UserId { get; set; }
        public NFSClient.NFSVersion Version { get; set; }
        public NfsEncoding Encoding { get; set; }
        public bool ImpersonationEnabled { get; set; }
        public DomainUser ImpersonationDomainUser { get; set; }
        public string ImpersonationPassword { get; set; }
    }
}
