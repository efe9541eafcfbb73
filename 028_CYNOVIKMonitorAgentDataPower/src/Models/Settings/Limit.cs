namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// A warning and an error level of a value that rises toward trouble (usage in percent).
    /// </summary>
    public class Limit
    {
        public int WarningLimit { get; set; }
        public int ErrorLimit { get; set; }
    }
}
