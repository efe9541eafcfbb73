/*
 * Optional impersonation settings: an on/off flag, a domain user and its password.
 */
using VALRITO.Models.Generic.Base.Windows;

namespace CYNOVIK.MonitorAgent.FileFolder.Models.Settings
{
    public class Impersonation
    {
        public bool Enabled { get; set; }
        public DomainUser DomainUser { get; set; }

        public string Password { get; set; }
    }
}
