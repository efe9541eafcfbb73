/*
 * Runs WMI queries against the given management scope and maps the returned objects into the
 * agent's usage models: memory in megabytes, fixed disks in bytes, per-core processor load,
 * processor descriptions and network adapters. Every reader goes through Query. Network speeds
 * need the list returned by the previous call passed back in, so the caller keeps that state from
 * one reading to the next.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>
    /// Reads memory, disks, processors and network adapters of the monitored server through its
    /// WMI scope.
    /// </summary>
    internal static class PerformanceHelper
    {
        /// <summary>
        /// Results are turned into a list before the searcher is disposed, so callers can go
        /// through them afterwards.
        /// </summary>
        private static List<ManagementBaseObject> Query(ManagementScope scope, string query)
        {
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            {
                return searcher.Get().ToList();
            }
        }

        /// <summary>Free and total physical memory in megabytes.</summary>
        internal static MemoryUsage GetFreeMemoryFromManagment(ManagementScope scope)
        {
            // Win32_OperatingSystem reports both values in kilobytes, so dividing by 1024 gives
            // megabytes, e.g. 8388608 KB becomes 8192 MB. First throws if the query returns no
            // row.
            var os = Query(scope, "SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem").First();
            return new MemoryUsage
            {
                FreeMemory = Convert.ToDouble(os["FreePhysicalMemory"]) / 1024,
                TotalMemory = Convert.ToDouble(os["TotalVisibleMemorySize"]) / 1024
            };
        }

        /// <summary>The local disks (DriveType 3), sizes in bytes.</summary>
        internal static List<DiskUsage> GetDisksUsage(ManagementScope scope)
        {
            // DriveType = 3 keeps local fixed disks only. Size and FreeSpace stay in bytes, and
            // DiskHelper divides them into megabytes.
            return Query(scope, "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 3").Select(d => new DiskUsage
            {
                Name = (string)d["DeviceID"],
                DriveType = DriveType.Fixed,
                VolumeLabel = (string)d["VolumeName"],
                DriveFormat = (string)d["FileSystem"],
                TotalSize = Convert.ToInt64(d["Size"]),
                TotalFreeSpace = Convert.ToInt64(d["FreeSpace"])
            }).ToList();
        }

        /// <summary>The usage in percent of each core; total gets the "_Total" instance.</summary>
        internal static List<CpuUsage> GetProcessorUsageCores(ManagementScope scope, out CpuUsage total)
        {
            // The counter class returns one row per logical processor plus an aggregate "_Total"
            // row. That row goes into total and is left out of the returned list. If it is
            // missing, total is an empty usage with that name.
            var usages = Query(scope, "SELECT Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor")
                .Select(p => new CpuUsage { Name = (string)p["Name"], Usage = Convert.ToInt32(p["PercentProcessorTime"]) }).ToList();
            total = usages.FirstOrDefault(u => u.Name == "_Total") ?? new CpuUsage { Name = "_Total" };
            return usages.Where(u => u.Name != "_Total").ToList();
        }

        internal static string GetProcessorsInformation(ManagementScope scope)
        {
            // One text block per Win32_Processor row, with the blocks joined by CRLF.
            return string.Join("\r\n", Query(scope, "SELECT * FROM Win32_Processor").Select(p =>
                string.Format("{0}\r\nCores: {1}, Logical processors: {2}, Max clock speed: {3} MHz", p["Name"], p["NumberOfCores"], p["NumberOfLogicalProcessors"], p["MaxClockSpeed"])));
        }

        /// <summary>
        /// The adapters with their byte counters; upload and download speeds (bits per second) come
        /// from the counters' change since the previous reading of the same adapter.
        /// </summary>
        internal static List<NetworkUsage> GetNetworkUsage(ManagementScope scope, List<NetworkUsage> previous)
        {
            // One timestamp for all adapters in this reading. It is stored as CollectionTime and
            // is the start of the next call's interval.
            var now = DateTime.UtcNow;
            return Query(scope, "SELECT * FROM Win32_NetworkAdapter").Select(a =>
            {
                var usage = new NetworkUsage
                {
                    Name = (string)a["NetConnectionID"],
                    Speed = Convert.ToInt64(a["Speed"]),
                    IPAddresses = ((string[])a["IPAddress"]).ToList(),
                    OperationalStatus = Convert.ToInt16(a["NetConnectionStatus"]),
                    BytesReceived = Convert.ToInt64(a["BytesReceived"]),
                    BytesSent = Convert.ToInt64(a["BytesSent"]),
                    CollectionTime = now,
                    MACAddress = (string)a["MACAddress"],
                    AdapterType = (string)a["AdapterType"],
                    ProductName = (string)a["ProductName"],
                    ServiceName = (string)a["ServiceName"]
                };
                // Adapters are paired with the previous reading by NetConnectionID. With no match,
                // no previous list, or a clock that has not moved forward, the speeds are left
                // unset.
                var last = previous == null ? null : previous.FirstOrDefault(p => p.Name == usage.Name);
                if (last != null && now > last.CollectionTime)
                {
                    var seconds = (now - last.CollectionTime).TotalSeconds;
                    // The byte change times 8, over the elapsed seconds, gives bits per second,
                    // e.g. 1,250,000 more bytes in 10 s is 1,000,000 bit/s. A counter that went
                    // down counts as zero.
                    usage.DownloadSpeed = Math.Max(0, usage.BytesReceived - last.BytesReceived) * 8 / seconds;
                    usage.UploadSpeed = Math.Max(0, usage.BytesSent - last.BytesSent) * 8 / seconds;
                }
                return usage;
            }).ToList();
        }

        /// <summary>The share of the adapter's speed in percent.</summary>
        internal static double GetNetworkProcent(double speed, double maxPossibleSpeed)
        {
            // A maximum of zero or less gives 0 rather than dividing by it. For example,
            // 25,000,000 of 100,000,000 is 25%.
            return maxPossibleSpeed <= 0 ? 0 : speed / maxPossibleSpeed * 100;
        }
    }
}
