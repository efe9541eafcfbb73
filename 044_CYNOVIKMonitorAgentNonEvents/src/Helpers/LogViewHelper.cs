/*
 * Fetches a log view and its display fields from the API host that the view URI points at, caching
 * each result under its request URL. Both methods take the host as the text before the first
 * "/api/" and read baseView.LogViewId, which FlowSearchHelper.FixUri fills from the logviewid
 * query key. Unless LogViewId is set another way, FixUri must run first.
 */
using VALRITO.Libraries.Api.Extentions;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
	public class LogViewHelper
	{
		public static LogView GetLogView(IBaseView baseView)
		{
			//get host so we can get logview
			string host = baseView.URI.Split(new[] { "/api/" }, StringSplitOptions.RemoveEmptyEntries)[0];

			//logview url
			string logViewUriCache = string.Format("{0}/api/LogViews/{1}", host, baseView.LogViewId);

			// On a cache miss the result is downloaded with the view's credentials, converted and
			// stored; download and parse errors go to the caller unchanged.
			Cache cache = new Cache();

			LogView logView = (LogView)cache.Get(logViewUriCache);
			if (logView == null) {
				using (WebClient webClient = NonEventsHelper.CreateWebClient(baseView)) {
					ApiResponse apiResponse = new ApiResponse();
					apiResponse.Body = webClient.DownloadString(logViewUriCache);
					ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(apiResponse.Body);

					logView = apiCollection.ToObject<LogView>();
					cache.Add(logViewUriCache, logView, VALRITO.Libraries.Api.Extentions.CachePriority.Default, 60);
				}
			}

			return logView;
		}

		public static List<DisplayField> GetLogViewFields(IBaseView baseView)
		{
			//get host so we can get logview
			string host = baseView.URI.Split(new[] { "/api/" }, StringSplitOptions.RemoveEmptyEntries)[0];

			//logview url
			string logViewUriCache = string.Format("{0}/api/LogViews/{1}/Fields", host, baseView.LogViewId);

			Cache cache = new Cache();

			List<DisplayField> displayFields = (List<DisplayField>)cache.Get(logViewUriCache);
			if (displayFields == null) {
				using (WebClient webClient = NonEventsHelper.CreateWebClient(baseView)) {
					ApiResponse apiResponse = new ApiResponse();
					apiResponse.Body = webClient.DownloadString(logViewUriCache);
					ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(apiResponse.Body);

					displayFields = apiCollection.ToObject<List<DisplayField>>();
					cache.Add(logViewUriCache, displayFields, VALRITO.Libraries.Api.Extentions.CachePriority.Default, 60);
				}
			}

			return displayFields;
		}
	}
}
