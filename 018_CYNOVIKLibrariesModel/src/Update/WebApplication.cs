/*
 * Describes a web application by its version, server, virtual path, application pool and
 * installation path.
 */
using System;

namespace CYNOVIK.Libraries.Model.Update
{
	public class WebApplication
	{
		public Version Version { get; set; }
		public string Server { get; set; }
		public string VirtualPath { get; set; }
		public string ApplicationPool { get; set; }
		public string InstallationPath { get; set; }
	}
}
