/*
 * Runs flow searches against a web API and reshapes search URIs. FixUri rewrites the searchjson
 * query value of a view URI with a time window, page 1 and an item limit, and records the
 * logviewid. DoFlowSearch and DoFlowSearchCount download such a URI through a WebClient from
 * NonEventsHelper and parse the JSON collection. IsGroupBy reads the same searchjson value to
 * decide whether the response holds single events or grouped results, and GetGroupBy returns the
 * grouping fields.
 */
using VALRITO.Libraries.Api.Extentions;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Model.Api.v4.FlowSearch;
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using NetworkCredential = System.Net.NetworkCredential;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
	public static class FlowSearchHelper
	{
		/// <summary>
		/// Downloads and parses one result page; only one of Events, Groups or LazyGroups is
		/// filled, chosen by IsGroupBy on the URI and by groupByLazyLoading.
		/// </summary>
		public static InternalSearchResult DoFlowSearch(IBaseView view, string flowSearchUri, bool groupByLazyLoading = false)
		{
			using (WebClient webClient = NonEventsHelper.CreateWebClient(view)) {
				ApiResponse apiResponse = new ApiResponse();
				try {
					apiResponse.Body = webClient.DownloadString(flowSearchUri);
				} catch (WebException wex) {
					// A 401 response becomes UnauthorizedAccessException and a failed DNS lookup
					// becomes ArgumentException; any other WebException is rethrown unchanged.
					if (wex.Response != null && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized) {
						throw new UnauthorizedAccessException("Configuration error, Provided impersonation credentials are invalid.");
					} else if (wex.Status == WebExceptionStatus.NameResolutionFailure) {
						throw new ArgumentException("Configuration error, Provided URI could not be found and/or is invalid.");
					} else {
						throw;
					}
				} catch {
					throw;
				}
				ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(apiResponse.Body);

				InternalSearchResult result = new InternalSearchResult();
				// The result shape is taken from the request URI, not the response: a searchjson
				// with a non-empty GroupBy means grouped results.
				result.IsGroupBy = IsGroupBy(flowSearchUri);
				if (!result.IsGroupBy)
					result.Events = apiCollection.ToObject<List<FlowSearchResultEvent>>();
				else if (groupByLazyLoading) {
					result.LazyGroups = apiCollection.ToObject<List<FlowSearchResultLazyGroupBy>>();
					result.SearchResultLazyGroupBySearchJson = new List<string>();
					// Collects the link with rel "events" and name "next" from each item, so the
					// list holds one absolute URI per matching link; an item with no such link
					// adds nothing.
					foreach (var item in apiCollection.Collection.Items) {
						foreach (var link in item.Links) {
							if (link.Rel == "events" && link.Name == "next") {
								result.SearchResultLazyGroupBySearchJson.Add(link.Href.AbsoluteUri);
							}
						}
					}
				} else
					result.Groups = apiCollection.ToObject<List<FlowSearchResultGroupBy>>();

				return result;
			}
		}

		/// <summary>
		/// Returns the total item count from the pagination instead of the items; pair it with
		/// FixUri(view, from, to), which asks for zero items.
		/// </summary>
		public static long DoFlowSearchCount(IBaseView view, string flowSearchUri)
		{
			using (WebClient webClient = NonEventsHelper.CreateWebClient(view)) {
				ApiResponse apiResponse = new ApiResponse();
				try {
					apiResponse.Body = webClient.DownloadString(flowSearchUri);
				} catch (WebException wex) {
					if (wex.Response != null && ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized) {
						throw new UnauthorizedAccessException("Configuration error, Provided impersonation credentials are invalid.");
					} else if (wex.Status == WebExceptionStatus.NameResolutionFailure) {
						throw new ArgumentException("Configuration error, Provided URI could not be found and/or is invalid.");
					} else {
						throw;
					}
				} catch {
					throw;
				}
				ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(apiResponse.Body);

				Pagination pagination;
				// Any exception from the first parse leads to a second parse as a group list, so
				// the pagination can still be read when the events parse fails on a grouped
				// response.
				try {
					if (!IsGroupBy(flowSearchUri)) {
						apiCollection.ToObject<List<FlowSearchResultEvent>>(out pagination);
					} else {
						apiCollection.ToObject<List<FlowSearchResultGroupBy>>(out pagination);
					}
				} catch {
					apiCollection.ToObject<List<FlowSearchResultGroupBy>>(out pagination);
				}

				return pagination.TotalNumberOfItemsAvailable;
			}
		}

		/// <summary>
		/// For counting: no items are asked for, only the pagination's total.
		/// </summary>
		public static string FixUri(IBaseView baseView, DateTimeOffset from, DateTimeOffset to)
		{
			return FixUri(baseView, from, to, 0);
		}

		public static string FixUri(IBaseView baseView, DateTimeOffset from, DateTimeOffset to, int maxNumberOfItems)
		{
			string searchJsonOut;
			return FixUri(baseView, from, to, maxNumberOfItems, out searchJsonOut);
		}

		public static string FixUri(IBaseView baseView, DateTimeOffset from, DateTimeOffset to, int maxNumberOfItems, out string searchJsonOut)
		{
			// Stays the string "null" when the URI has no searchjson key.
			searchJsonOut = "null";
			Uri uri = new Uri(baseView.URI);
			NameValueCollection parsedQueryString = HttpUtility.ParseQueryString(uri.Query);
			StringBuilder sb = new StringBuilder("?");
			foreach (string key in parsedQueryString.AllKeys) {
				if (sb.Length != 1)
					sb.Append("&");
				// ParseQueryString files values given without a name under a null key; they are
				// written back bare and joined by "&".
				if (key == null) {
					sb.Append(string.Join("&", parsedQueryString.GetValues(key)));
					continue;
				}
				switch (key.ToLower()) {
					case "searchjson":
						FlowSearchJson fsjson = JsonConvert.DeserializeObject<FlowSearchJson>(parsedQueryString[key]);
						fsjson.NumberOfItems = maxNumberOfItems;
						fsjson.Page = 1;
						fsjson.From = from;
						fsjson.To = to;

						// Editing the JSON as a JObject keeps every property of the original
						// searchjson in the output; From and To are replaced when present and
						// added when missing.
						JObject jo = JObject.Parse(parsedQueryString[key]);
						if (jo["To"] != null) {
							jo["To"] = to;
						} else
							jo.Add("To", JToken.FromObject(to));

						if (jo["From"] != null) {
							jo["From"] = from;
						} else {
							jo.Add("From", JToken.FromObject(from));
						}

						jo["NumberOfItems"] = maxNumberOfItems;
						jo["Page"] = 1;

						string json = jo.ToString(Formatting.None);
						StringBuilder tsb = new StringBuilder();
						using (StringWriter sw = new StringWriter(tsb)) {
							using (JsonTextWriter writer = new JsonTextWriter(sw)) {
								// A single-quoted copy with double quotes written as &#x22; is
								// returned through searchJsonOut.
								writer.QuoteChar = '\'';
								JsonSerializer ser = new JsonSerializer();
								ser.Serialize(writer, jo);
							}
						}
						// Example: {"Page":1} is output as {'Page':1}; a double quote inside a
						// string value comes out as &#x22;.
						searchJsonOut = tsb.ToString().Replace("\"", "&#x22;");

						// Only searchjson is URL-encoded here; the other values are appended as
						// ParseQueryString decoded them.
						sb.Append(key).Append("=").Append(WebUtility.UrlEncode(json));
						break;
					case "logviewid":
						// The view's LogViewId is set here, and LogViewHelper later uses it to
						// build the log view URLs.
						baseView.LogViewId = parsedQueryString[key];
						sb.Append(key).Append("=").Append(parsedQueryString[key]);
						break;
					default:
						sb.Append(key).Append("=").Append(parsedQueryString[key]);
						break;
				}
			}

			if (uri.Scheme == "http" && uri.Port != 80) {
				return string.Format("{0}://{1}:{2}{3}{4}", uri.Scheme, uri.Host, uri.Port, uri.AbsolutePath, sb.ToString());
			} else if (uri.Scheme == "https" && uri.Port != 443) {
				return string.Format("{0}://{1}:{2}{3}{4}", uri.Scheme, uri.Host, uri.Port, uri.AbsolutePath, sb.ToString());
			} else {
				return string.Format("{0}://{1}{2}{3}", uri.Scheme, uri.Host, uri.AbsolutePath, sb.ToString());
			}
		}

		/// <summary>
		/// Returns true as soon as a searchjson value has a non-empty GroupBy list; a missing
		/// searchjson, or a null or empty GroupBy, gives false.
		/// </summary>
		public static bool IsGroupBy(string logViewUri)
		{
			Uri uri = new Uri(logViewUri);
			NameValueCollection parsedQueryString = HttpUtility.ParseQueryString(uri.Query);
			StringBuilder sb = new StringBuilder("?");
			foreach (string key in parsedQueryString.AllKeys) {
				if (sb.Length != 1)
					sb.Append("&");
				switch (key.ToLower()) {
					case "searchjson":
						FlowSearchJson fsjson = JsonConvert.DeserializeObject<FlowSearchJson>(parsedQueryString[key]);
						if (fsjson.GroupBy != null && fsjson.GroupBy.Count > 0) {
							return true;
						}
						break;
					default:
						sb.Append(key).Append("=").Append(parsedQueryString[key]);
						break;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the GroupBy list of the first searchjson value, which may itself be null, or
		/// null when the URI has no searchjson key.
		/// </summary>
		public static List<FlowSearchGroupBy> GetGroupBy(string logViewUri)
		{
			Uri uri = new Uri(logViewUri);
			NameValueCollection parsedQueryString = HttpUtility.ParseQueryString(uri.Query);
			StringBuilder sb = new StringBuilder("?");
			foreach (string key in parsedQueryString.AllKeys) {
				if (sb.Length != 1)
					sb.Append("&");
				switch (key.ToLower()) {
					case "searchjson":
						FlowSearchJson fsjson = JsonConvert.DeserializeObject<FlowSearchJson>(parsedQueryString[key]);
						return fsjson.GroupBy;
					default:
						sb.Append(key).Append("=").Append(parsedQueryString[key]);
						break;
				}
			}

			return null;
		}
	}
}
