/*
 * Same three members as Impersonation: an enabled flag, a domain user and a password.
 */
using VALRITO.Models.Generic.Base.Windows;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class ImpersonationConfig
    {
        public bool Enabled { get; set; }
        public DomainUser DomainUser { get; set; }

        public string Password { get; set; }
    }
}
