// Stand-in for Microsoft.Win32.RegistryKey's remote registry (Mono throws NotImplementedException
// on OpenRemoteBaseKey), in the namespace WindowsHost.Win32 because mscorlib holds the Windows
// one. It answers the one key the agents read, HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion,
// from this machine: ProductName from /etc/os-release, CurrentVersion the kernel's version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace WindowsHost.Win32
{
    public enum RegistryHive
    {
        ClassesRoot = int.MinValue,
        CurrentUser = -2147483647,
        LocalMachine = -2147483646,
        Users = -2147483645,
        CurrentConfig = -2147483643
    }

    public class RegistryKey : IDisposable
    {
        private readonly string _name;
        private readonly Dictionary<string, object> _values;

        private RegistryKey(string name, Dictionary<string, object> values)
        {
            _name = name;
            _values = values;
        }

        public static RegistryKey OpenRemoteBaseKey(RegistryHive hKey, string machineName)
        {
            System.Net.Dns.GetHostAddresses(machineName);
            return new RegistryKey(hKey.ToString(), new Dictionary<string, object>());
        }

        /// <summary>The key, or null when this machine has no such key.</summary>
        public RegistryKey OpenSubKey(string name)
        {
            if (_name != RegistryHive.LocalMachine.ToString() || !string.Equals(name, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var osRelease = File.Exists("/etc/os-release") ? File.ReadAllText("/etc/os-release") : "";
            return new RegistryKey(name, new Dictionary<string, object>
            {
                { "ProductName", Regex.Match(osRelease, "PRETTY_NAME=\"?([^\"\\n]*)").Groups[1].Value },
                { "CurrentVersion", File.ReadAllText("/proc/sys/kernel/osrelease").Trim() }
            });
        }

        public object GetValue(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        public void Dispose()
        {
        }
    }
}
