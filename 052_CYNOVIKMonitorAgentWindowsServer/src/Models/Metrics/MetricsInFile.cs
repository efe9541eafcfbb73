/*
 * Groups the metric histories under one Name and Address: memory, overall CPU, and per-core CPU,
 * disk, network and ping histories keyed by string. The constructor fills every member except Name
 * and Address, so a new instance has no null histories while Name and Address start null.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class MetricsInFile : INameAddress
    {
        public MetricsInFile()
        {
            Memory = new MemoryMetricsInFile();
            CpuOverall = new CpuMetricsInFile();
            CpuCores = new Dictionary<string, CpuMetricsInFile>();
            Disks = new Dictionary<string, DiskMetricsInFile>();
            Networks = new Dictionary<string, NetworkMetricsInFile>();
            PingResponseTimes = new Dictionary<string, PingResponseTimeMetricsInFile>();
        }
        public string Name { get; set; }
        public string Address { get; set; }
        public MemoryMetricsInFile Memory { get; set; }
        public CpuMetricsInFile CpuOverall { get; set; }
        /// <summary>
        /// This dictionary and the ones below use the default string comparer, so keys are
        /// case-sensitive and adding a key that is already present throws.
        /// </summary>
        public Dictionary<string,CpuMetricsInFile> CpuCores { get; set; }
        public Dictionary<string, DiskMetricsInFile> Disks { get; set; }
        public Dictionary<string, NetworkMetricsInFile> Networks { get; set; }
        public Dictionary<string, PingResponseTimeMetricsInFile> PingResponseTimes { get; set; }
    }
}
