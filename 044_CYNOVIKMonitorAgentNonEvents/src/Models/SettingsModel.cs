/*
 * Top-level settings: environment, debug flag, culture name, version string, and the lists of
 * non-event and ACK/NAK views.
 */
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class SettingsModel
	{
		public string Environment { get; set; }
		public bool Debug { get; set; }
		public string CultureInfo { get; set; }
		public string Version { get; set; }
		public List<NonEventView> NonEventViews { get; set; }
		public List<AckNackView> AckNackViews { get; set; }
	}
}
