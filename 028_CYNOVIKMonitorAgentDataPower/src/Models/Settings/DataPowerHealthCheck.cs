namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// Limits for the appliance's memory, system usage (load) and the three file systems.
    /// </summary>
    public class DataPowerHealthCheck
    {
        public FreeLimit FreeMemory { get; set; }
        public Limit SystemUsageLimit { get; set; }
        public FreeLimit FreeSpaceEncrypted { get; set; }
        public FreeLimit FreeSpaceInternal { get; set; }
        public FreeLimit FreeSpaceTemporary { get; set; }
    }
}
