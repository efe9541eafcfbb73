/*
 * Adds a culture name to ServiceSettings that only this assembly can set.
 */
using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class ExtendedServiceSettings : ServiceSettings
	{
		public string CultureInfo { get; internal set; }
	}
}
