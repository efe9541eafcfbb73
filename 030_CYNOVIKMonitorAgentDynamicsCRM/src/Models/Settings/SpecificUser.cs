using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings
{
    /// <summary>
    /// A user named in the settings; Evaluate false leaves the user out of the inactive-user check.
    /// </summary>
    public class SpecificUser : IUsername
    {
        public string Username { get; set; }
        public bool Evaluate { get; set; }
    }
}
