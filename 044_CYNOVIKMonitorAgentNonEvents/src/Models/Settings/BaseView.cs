/*
 * Common view settings; LogViewId is excluded from JSON and is filled by FlowSearchHelper.FixUri
 * from the logviewid query key of the URI.
 */
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public abstract class BaseView : IBaseView
	{
		public string Name { get; set; }
		public string URI { get; set; }
		public string Description { get; set; }
		public Impersonation Impersonation { get; set; }
		[JsonIgnore]
		public string LogViewId { get; set; }
	}
}
