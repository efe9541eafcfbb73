namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// Free and total memory, as the free memory rule compares them.
    /// </summary>
    public class MemoryUsage
    {
        public double FreeMemory { get; set; }
        public double TotalMemory { get; set; }
    }
}
