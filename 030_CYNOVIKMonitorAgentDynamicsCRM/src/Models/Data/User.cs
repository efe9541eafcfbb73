using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    /// <summary>
    /// A CRM user and the last logon found for it.
    /// </summary>
    public class User
    {
        public Guid UserId { get; set; }
        public DateTime? LastLogon { get; set; }
    }
}
