namespace CYNOVIK.MonitorAgent.DataPower.Models.Data
{
    /// <summary>
    /// Free and total space of one file system, as the free space rule compares them.
    /// </summary>
    public class DiskUsage
    {
        public double TotalFreeSpace { get; set; }
        public double TotalSize { get; set; }
    }
}
