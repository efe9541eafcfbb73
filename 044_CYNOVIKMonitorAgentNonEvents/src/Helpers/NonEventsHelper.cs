/*
 * Builds credentials and WebClient instances for calls to a view's API, using NTLM impersonation
 * credentials when they are configured and the process's default credentials otherwise.
 */
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
using System;
using System.Net;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
	internal static class NonEventsHelper
	{
		/// <summary>
		/// Returns null unless impersonation is enabled and both user and password are non-blank;
		/// user and domain are both taken from DomainUser.
		/// </summary>
		internal static NetworkCredential GetNetworkCredential(Impersonation impersonation)
		{
			NetworkCredential nc = null;
			if (impersonation != null && impersonation.Enabled && !string.IsNullOrWhiteSpace(impersonation.DomainUser) && !string.IsNullOrWhiteSpace(impersonation.Password)) {
				nc = new NetworkCredential(impersonation.DomainUser.GetUser(), impersonation.Password, impersonation.DomainUser.GetDomain());
			}

			return nc;
		}

		/// <summary>
		/// The caller owns the returned client and must dispose it, as FlowSearchHelper and
		/// LogViewHelper do with using blocks.
		/// </summary>
		internal static WebClient CreateWebClient(IBaseView view)
		{
			//impersonation optional credentials
			WebClient client = new WebClient();
			NetworkCredential nc = null;
			if (view.Impersonation != null && view.Impersonation.Enabled && !string.IsNullOrEmpty(view.Impersonation.DomainUser) && !string.IsNullOrEmpty(view.Impersonation.Password)) {
				nc = new NetworkCredential(view.Impersonation.DomainUser.GetUser(), view.Impersonation.Password, view.Impersonation.DomainUser.GetDomain());

				CredentialCache credentCache = null;
				credentCache = new CredentialCache();
				string host = view.URI.Split(new[] { "/api/" }, StringSplitOptions.RemoveEmptyEntries)[0];
				// The credentials are registered for the part of the view URI before "/api/".
				credentCache.Add(new Uri(host), "NTLM", nc);

				client.Credentials = credentCache;
			} else {
				client.UseDefaultCredentials = true;
			}

			return client;
		}
	}
}
