// Stand-in for the WMI provider of a Windows host: the instances of the WMI classes the agents
// read, taken from this machine (/proc, /sys, the mounted file systems) and, for
// Win32_PingStatus, from a real ping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace WindowsHost
{
    public static class LocalMachine
    {
        /// <summary>
        /// The condition is read only for Win32_PingStatus: every other class gives all its
        /// instances whatever the condition, unlike WMI, which filters by it, and an unknown class
        /// gives an empty list where WMI reports an invalid class.
        /// </summary>
        public static List<Dictionary<string, object>> Instances(string className, string condition)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_operatingsystem": return OperatingSystem();
                case "win32_logicaldisk": return LogicalDisks();
                case "win32_processor": return Processors();
                case "win32_perfformatteddata_perfos_processor": return ProcessorUsage();
                case "win32_networkadapter": return NetworkAdapters();
                case "win32_pingstatus": return Ping(condition);
                default: return new List<Dictionary<string, object>>();
            }
        }

        private static Dictionary<string, long> MemInfo()
        {
            return File.ReadAllLines("/proc/meminfo")
                .Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(p => p[0], p => long.Parse(p[1], CultureInfo.InvariantCulture));
        }

        private static List<Dictionary<string, object>> OperatingSystem()
        {
            var uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            var memInfo = MemInfo();
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "csname", Environment.MachineName },
                    { "Caption", File.Exists("/etc/os-release") ? Regex.Match(File.ReadAllText("/etc/os-release"), "PRETTY_NAME=\"?([^\"\\n]*)").Groups[1].Value : Environment.OSVersion.ToString() },
                    { "Version", Environment.OSVersion.Version.ToString() },
                    { "LastBootUpTime", ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddSeconds(-uptime)) },
                    // KB, as WMI gives them.
                    { "TotalVisibleMemorySize", (ulong)memInfo["MemTotal"] },
                    { "FreePhysicalMemory", (ulong)memInfo["MemAvailable"] }
                }
            };
        }

        private static List<Dictionary<string, object>> LogicalDisks()
        {
            var seen = new HashSet<string>();
            var disks = new List<Dictionary<string, object>>();
            foreach (var line in File.ReadAllLines("/proc/mounts"))
            {
                var parts = line.Split(' ');
                if (!parts[0].StartsWith("/dev/") || !seen.Add(parts[0]))
                {
                    continue;
                }
                var drive = new DriveInfo(parts[1]);
                // DeviceID is the mount point, not a drive letter such as C:, and DriveType is
                // always 3, the WMI code for a local disk.
                disks.Add(new Dictionary<string, object>
                {
                    { "DeviceID", parts[1] },
                    { "DriveType", 3u },
                    { "VolumeName", parts[0] },
                    { "FileSystem", parts[2] },
                    { "Size", (ulong)drive.TotalSize },
                    { "FreeSpace", (ulong)drive.AvailableFreeSpace }
                });
            }
            return disks;
        }

        private static List<Dictionary<string, object>> Processors()
        {
            var cpuInfo = File.ReadAllLines("/proc/cpuinfo");
            var model = cpuInfo.Where(l => l.StartsWith("model name")).Select(l => l.Split(':')[1].Trim()).FirstOrDefault() ?? "Unknown";
            var mhz = cpuInfo.Where(l => l.StartsWith("cpu MHz")).Select(l => double.Parse(l.Split(':')[1], CultureInfo.InvariantCulture)).FirstOrDefault();
            // NumberOfCores is the logical processor count, not the physical core count WMI gives,
            // only one processor instance is returned whatever the number of sockets, and
            // MaxClockSpeed is the first core's current clock from /proc/cpuinfo rather than its
            // maximum.
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "Name", model },
                    { "NumberOfCores", (uint)Environment.ProcessorCount },
                    { "NumberOfLogicalProcessors", (uint)Environment.ProcessorCount },
                    { "MaxClockSpeed", (uint)mhz }
                }
            };
        }

        private static Dictionary<string, long[]> CpuTimes()
        {
            // "cpu" is the total, "cpuN" a core: user nice system idle iowait irq softirq steal.
            return File.ReadAllLines("/proc/stat").Where(l => l.StartsWith("cpu"))
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(p => p[0] == "cpu" ? "_Total" : p[0].Substring(3), p => p.Skip(1).Take(8).Select(long.Parse).ToArray());
        }

        private static List<Dictionary<string, object>> ProcessorUsage()
        {
            var first = CpuTimes();
            Thread.Sleep(500);
            var second = CpuTimes();
            return second.Select(c =>
            {
                var total = c.Value.Sum() - first[c.Key].Sum();
                var idle = (c.Value[3] + c.Value[4]) - (first[c.Key][3] + first[c.Key][4]);
                var percent = total <= 0 ? 0 : (ulong)Math.Round(100.0 * (total - idle) / total);
                return new Dictionary<string, object> { { "Name", c.Key }, { "PercentProcessorTime", percent } };
            }).ToList();
        }

        private static List<Dictionary<string, object>> NetworkAdapters()
        {
            var adapters = new List<Dictionary<string, object>>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var sys = Path.Combine("/sys/class/net", nic.Name);
                long speed;
                // Mbit/s in /sys; virtual adapters give none, so they count as 1 Gbit/s.
                if (!long.TryParse(ReadOrEmpty(Path.Combine(sys, "speed")), out speed) || speed <= 0)
                {
                    speed = 1000;
                }
                var up = ReadOrEmpty(Path.Combine(sys, "operstate")) != "down";
                adapters.Add(new Dictionary<string, object>
                {
                    { "Name", nic.Name },
                    { "NetConnectionID", nic.Name },
                    { "ProductName", nic.Description },
                    { "ServiceName", nic.Name },
                    { "AdapterType", nic.NetworkInterfaceType.ToString() },
                    { "MACAddress", string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))) },
                    // NetConnectionStatus 2 is Connected, 7 Media disconnected.
                    { "NetConnectionStatus", (ushort)(up ? 2 : 7) },
                    { "Speed", (ulong)(speed * 1000000) },
                    { "IPAddress", nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray() },
                    { "BytesReceived", (ulong)long.Parse(ReadOrEmpty(Path.Combine(sys, "statistics/rx_bytes")).PadLeft(1, '0')) },
                    { "BytesSent", (ulong)long.Parse(ReadOrEmpty(Path.Combine(sys, "statistics/tx_bytes")).PadLeft(1, '0')) }
                });
            }
            return adapters;
        }

        private static string ReadOrEmpty(string file)
        {
            try
            {
                return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            }
            catch (IOException)
            {
                return "";
            }
        }

        private static List<Dictionary<string, object>> Ping(string condition)
        {
            var result = new List<Dictionary<string, object>>();
            foreach (Match address in Regex.Matches(condition ?? "", @"Address\s*=\s*'([^']*)'"))
            {
                var host = address.Groups[1].Value;
                var instance = new Dictionary<string, object> { { "Address", host } };
                try
                {
                    using (var ping = new System.Net.NetworkInformation.Ping())
                    {
                        var reply = ping.Send(host, 4000);
                        // WMI status codes: 0 Success, 11010 Request Timed Out, 11003 Host Unreachable.
                        instance["StatusCode"] = reply.Status == IPStatus.Success ? 0u : reply.Status == IPStatus.TimedOut ? 11010u : 11003u;
                        instance["ResponseTime"] = (uint)reply.RoundtripTime;
                    }
                }
                catch (Exception)
                {
                    // A host that does not resolve: WMI gives no status code.
                    instance["StatusCode"] = null;
                    instance["ResponseTime"] = null;
                }
                result.Add(instance);
            }
            return result;
        }
    }
}
