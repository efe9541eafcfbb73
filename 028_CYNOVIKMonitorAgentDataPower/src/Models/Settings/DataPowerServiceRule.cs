namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// How the appliance's services (object status) are rated.
    /// </summary>
    public class DataPowerServiceRule
    {
        public bool IncludeConfigStateDeleted { get; set; }
    }
}
