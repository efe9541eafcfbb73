/*
 * Builds short text summaries of a Windows server: product name and version from registry values,
 * and hostname plus last boot time from a WMI Win32_OperatingSystem query on the given scope.
 */
using System;
using System.Management;
using WindowsHost.Win32;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
	public static class WindowsServerHelper
	{
		public static string GetWindowsNameAndVersion(string dnsName)
		{
			using (RegistryKey key = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, dnsName))
			using (RegistryKey subkey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
			{
				return String.Format("Windows: {0}\r\nVersion: {1}", subkey.GetValue("ProductName"), subkey.GetValue("CurrentVersion"));
			}
		}

		internal static String GetComputerInformation(ManagementScope scope, out String hostname)
		{
			// Stays empty if the query returns no rows; with several rows, the last row's csname
			// wins.
			hostname = "";

			ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
			string returnStr = "";
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
			{
				int count = 0;
				foreach (ManagementObject m in searcher.Get())
				{
					// Separates each operating system entry from the previous one.
					if (count > 0)
					{
						returnStr += "------------\r\n";
					}

					// LastBootUpTime comes back as a WMI datetime string, so it is converted
					// before formatting.
					var lastRebootDateTime = ManagementDateTimeConverter.ToDateTime(m["LastBootUpTime"].ToString());

					hostname = m["csname"].ToString();

					returnStr += "Hostname: " + m["csname"].ToString() + "\r\n";
					returnStr += "Last boot: " + lastRebootDateTime.ToString() + "\r\n";
					count++;
				}
			}

			return returnStr;
		}
	}
}
