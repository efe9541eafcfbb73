/*
 * Holds a drive's size and format details, plus a timestamped statistic built from them. The
 * copying constructor stamps the current UTC time and keeps only TotalSize and TotalFreeSpace, as
 * doubles, dropping the name, type, label and format.
 */
using System;
using System.IO;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Data
{
    public class DiskUsageStatistic : DiskStatistic 
    {
        public DiskUsageStatistic() { }

        public DiskUsageStatistic(DiskUsage diskUsage) 
        {
            LogDateTime = DateTime.UtcNow;
            TotalSize = diskUsage.TotalSize;
            FreeSpace = diskUsage.TotalFreeSpace;
        }

        public double TotalSize { get; set; }
        public double FreeSpace { get; set; }
    }

    public class DiskUsage
    {
        public string Name { get; set; }
        public DriveType DriveType { get; set; }
        public string VolumeLabel { get; set; }
        public string DriveFormat { get; set; }
        public long TotalSize { get; set; }
        public long TotalFreeSpace { get; set; }
    }
}
