using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.ViewModels
{
    /// <summary>
    /// One user of the inactive-user grid, with the time since the last logon and its status.
    /// </summary>
    public class UserInactiveRowViewModel
    {
        public string Username { get; set; }
        public string FullName { get; set; }
        public string CreatedOn { get; set; }
        public string LastLogon { get; set; }
        public ResourceStatusCode StatusCode { get; set; }
        public string Time { get; set; }
    }
}
