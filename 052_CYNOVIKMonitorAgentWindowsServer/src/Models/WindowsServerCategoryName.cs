/*
 * Holds the fixed category labels for the monitored Windows Server areas. Because these are const,
 * callers compile the values in, so changing one needs every referencing assembly rebuilt.
 */
using System;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public static class WindowsServerCategoryName
    {
        public const string WindowsService = "Windows Service";
        public const string Disk = "Disk";
        public const string Memory = "Memory";
        public const string Cpu = "CPU";
        public const string CpuCore = "CPU - Core";
        public const string Network = "Network";
        public const string WindowsScheduledTask = "Windows Scheduled Task";
        public const string WindowsServer = "Windows Server";
        public const string EventLog = "Event Log";
        public const string Ping = "Ping";
    }
}
