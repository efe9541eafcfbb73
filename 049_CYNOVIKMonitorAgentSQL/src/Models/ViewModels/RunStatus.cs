namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    /// <summary>
    /// A job run's outcome as the job history page shows it: its name and its icon class.
    /// </summary>
    public class RunStatus
    {
        public RunStatus(string name, string icon)
        {
            Name = name;
            Icon = icon;
        }

        public string Name { get; set; }

        public string Icon { get; set; }
    }
}
