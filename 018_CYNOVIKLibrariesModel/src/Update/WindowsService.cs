/*
 * Describes a Windows service by its version, server, machine name, service name, installation
 * path, and the account and password it runs under.
 */
using System;

namespace CYNOVIK.Libraries.Model.Update
{
	public class WindowsService
	{
		public Version Version { get; set; }
		public string Server { get; set; }
		public string MachineName { get; set; }
		public string ServiceName { get; set; }
		public string InstallationPath { get; set; }
		public string ServiceAccountName { get; set; }
		public string ServiceAccountPassword { get; set; }
	}
}
