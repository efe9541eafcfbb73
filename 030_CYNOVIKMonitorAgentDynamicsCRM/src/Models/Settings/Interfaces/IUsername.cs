namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces
{
    /// <summary>
    /// A CRM user known by its user name (monitored users and configured specifics).
    /// </summary>
    public interface IUsername
    {
        string Username { get; set; }
    }
}
