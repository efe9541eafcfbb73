/*
 * Credentials that NonEventsHelper uses only when Enabled is true and both user and password are
 * set.
 */
using VALRITO.Models.Generic.Base.Windows;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class Impersonation
	{
		public bool Enabled { get; set; }
		/// <example>DOMAIN\User</example>
		public DomainUser DomainUser { get; set; }
		public string Password { get; set; }
	}
}
