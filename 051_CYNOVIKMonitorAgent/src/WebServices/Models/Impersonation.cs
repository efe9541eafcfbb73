using VALRITO.Models.Generic.Base.Windows;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    /// <summary>
    /// The Windows account a request is sent as (its network credentials).
    /// </summary>
    public class Impersonation
    {
        public bool Enabled { get; set; }
        public DomainUser DomainUser { get; set; }
        public string Password { get; set; }
    }
}
