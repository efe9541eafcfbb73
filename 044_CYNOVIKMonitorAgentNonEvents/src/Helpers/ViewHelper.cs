/*
 * Fetches search results from a configured view URL and either deserializes them into SearchResult
 * lists or reads only the total item count. GetAckNakViewResult builds optional NTLM credentials
 * from the view's impersonation settings. It rewrites the view URI for the requested date range
 * and page size with FixUri, then hands both to GetSearchResultsList. GetSearchResults repeats
 * that download path but keeps only the pagination total. Both downloaders turn a 401 response
 * into UnauthorizedAccessException and a DNS lookup failure into ArgumentException, and rethrow
 * any other error unchanged.
 */
using VALRITO.Libraries.Api;
using VALRITO.Models.Generic.Api.Collection_Json;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using System.Net;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
  public static class ViewHelper
  {
    public static List<SearchResult> GetAckNakViewResult(DateTime fromDate, DateTime toDate, AckNackView ackNackView)
    {
      NetworkCredential credential = null;
      // Credentials are built only when impersonation is enabled and both user and password are
      // non-empty; otherwise credential stays null and the request runs with the process's default
      // credentials.
      if (ackNackView.Impersonation != null
          && ackNackView.Impersonation.Enabled
          && !String.IsNullOrEmpty(ackNackView.Impersonation.DomainUser)
          && !String.IsNullOrEmpty(ackNackView.Impersonation.Password))
      {
        credential = new NetworkCredential(ackNackView.Impersonation.DomainUser.GetUser(), ackNackView.Impersonation.Password, ackNackView.Impersonation.DomainUser.GetDomain());
      }

      var results = GetSearchResultsList(ViewHelper.FixUri(ackNackView.URI, fromDate, toDate, ackNackView.MaxNumberOfEventsToQuery), credential);

      return results;
    }



    public static List<SearchResult> GetSearchResultsList(Uri baseuri, NetworkCredential credential)
    {
      using (WebClient client = new WebClient())
      {
        if (credential != null)
        {
          CredentialCache cache = null;
          cache = new CredentialCache();
          // The credential is registered for the NTLM scheme only and keyed on this URI, so the
          // server must challenge with NTLM for it to be sent.
          cache.Add(baseuri, "NTLM", credential);
          client.Credentials = cache;
        }
        else
        {
          client.UseDefaultCredentials = true;
        }
        ApiResponse oresponse = new ApiResponse();
        try
        {
          oresponse.Body = client.DownloadString(baseuri);
        }
        catch (WebException werr)
        {
          // Only a 401 status or a name-resolution failure is translated; timeouts, other HTTP
          // errors and parse errors propagate as-is.
          if (werr.Response != null && ((HttpWebResponse)werr.Response).StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Configuration error, Provided impersonation credentials are invalid.");
          else if (werr.Status == WebExceptionStatus.NameResolutionFailure)
            throw new ArgumentException("Configuration error, Provided URI could not be found and/or is invalid.");
          else throw;
        }
        catch
        {
          throw;
        }

        // The body is read as a collection-JSON document and then mapped to the item type, so a
        // non-JSON response fails here rather than in the download.
        ApiCollection collection = JsonConvert.DeserializeObject<ApiCollection>(oresponse.Body);
        return collection.ToObject<List<SearchResult>>();
      }
    }

    public static long GetSearchResults(Uri baseuri, NetworkCredential credential)
    {
      using (WebClient client = new WebClient())
      {
        if (credential != null)
        {
          CredentialCache cache = null;
          cache = new CredentialCache();
          cache.Add(baseuri, "NTLM", credential);
          client.Credentials = cache;
        }
        else
        {
          client.UseDefaultCredentials = true;
        }
        ApiResponse oresponse = new ApiResponse();
        try
        {
          oresponse.Body = client.DownloadString(baseuri);
        }
        catch (WebException werr)
        {
          if (werr.Response != null && ((HttpWebResponse)werr.Response).StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Configuration error, Provided impersonation credentials are invalid.");
          else if (werr.Status == WebExceptionStatus.NameResolutionFailure)
            throw new ArgumentException("Configuration error, Provided URI could not be found and/or is invalid.");
          else throw;
        }
        catch
        {
          throw;
        }

        ApiCollection collection = JsonConvert.DeserializeObject<ApiCollection>(oresponse.Body);
        Pagination oPaginate;
        // The mapped list is discarded; the call is made only for the pagination info it returns
        // through the out parameter.
        collection.ToObject<List<SearchResult>>(out oPaginate);
        return oPaginate.TotalNumberOfItemsAvailable;
      }
    }


    /// <summary>
    /// Rebuilds the query string in its original key order, matching keys case-insensitively and
    /// overriding three of them; keys absent from viewUri are not added. Example:
    /// "?Page=3&amp;NumberOfItems=10&amp;x=y" with maxNumberOfItems 50 becomes
    /// "?Page=1&amp;NumberOfItems=50&amp;x=y".
    /// </summary>
    public static Uri FixUri(string viewUri, DateTime fromDate, DateTime toDate, int maxNumberOfItems)
    {
      Uri uri = new Uri(viewUri);
      NameValueCollection queryColl = System.Web.HttpUtility.ParseQueryString(uri.Query);
      StringBuilder sb = new StringBuilder("?");
      string logDateValue;
      foreach (var key in queryColl.AllKeys)
      {
        switch ((key ?? String.Empty).ToLower())
        {
          case "page":
            // A length of 1 means only the leading "?" is present, so no separator is needed
            // before the first pair.
            if (sb.Length != 1) sb.Append("&");
            sb.Append(key).Append("=").Append("1"); continue;
          case "numberofitems":
            if (sb.Length != 1) sb.Append("&");
            sb.Append(key).Append("=").Append(maxNumberOfItems.ToString()); continue;
          case "logdatefromto":
              if (sb.Length != 1) sb.Append("&");
            // The dates are formatted with the current culture's default DateTime format, so the
            // exact text sent depends on the machine's culture settings.
            logDateValue = String.Format("{0} - {1}", fromDate, toDate);
            sb.Append(key).Append("=").Append(WebUtility.UrlEncode(logDateValue)); continue;
          default:
            if (sb.Length != 1) sb.Append("&");
            // A query segment without "=" is parsed under a null key, and it is written back as a
            // bare value.
            if (key != null) sb.Append(key).Append("=");
            sb.Append(queryColl[key]); continue;
        }
      }

      // Only scheme, authority and path are kept from the original URI, so any fragment is
      // dropped; with no query keys the result ends in a lone "?".
      return new Uri(String.Format("{0}://{1}{2}{3}", uri.Scheme, uri.Authority, uri.AbsolutePath, sb.ToString()));
    }
  }
}
