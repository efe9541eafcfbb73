/*
 * Fetches a monitor agent's exported configuration over HTTP, either directly or through a Service
 * Bus relay, and packs the outcome into a ServerData. Both request methods build the same export
 * URL, send a conditional If-None-Match header from the ETag cached in ETagStore for that URL, and
 * cache any ETag the agent returns. A 304 reply therefore means the configuration has not changed
 * since the last fetch. Failures do not propagate as WebException; they are reported through
 * ServerData's HttpStatusCode and Exception fields.
 */
using VALRITO.Libraries.Api.Extentions;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils.Extensions;
using CYNOVIK.Libraries.Utils.Helpers;
using log4net;
using log4net.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;

namespace CYNOVIK.Service.MonitoringService.Helpers {
   public class MonitorAgentConfigurationBackupHelper {
      /// <summary>
      /// Read only by the relay method, where any nonzero value suppresses the cached ETag and
      /// forces a full, unconditional download.
      /// </summary>
      public static int requestTries = 0;

      private static ILog log = LogManager.GetLogger("MonitorAgentConfigurationBackupHelper");

      /// <summary>
      /// Returns data only on success. On a WebException it returns the status code where one
      /// exists, and always returns the exception. Exceptions other than WebException are not
      /// caught.
      /// </summary>
      public static ServerData RequestMethodDefault(MonitorAgent source) {
         var sourceUrl = source.ServiceURL;
         if (sourceUrl.Last() != '/') {
            sourceUrl += "/";
         }

            sourceUrl += "exportconfiguration";
         log.Debug($"Requesting data from (URL: {sourceUrl})");
         
         ServerData result = new ServerData();
       
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sourceUrl);

            // The ETag is keyed by the full export URL, so agents at different URLs keep separate
            // cache entries.
            var eTagValue = ETagStore.GetValue(sourceUrl);
            if (!string.IsNullOrEmpty(eTagValue))
            {
                request.Headers.Set("If-None-Match", eTagValue);
            } else
            {
                request.Headers.Set("If-None-Match", null);
         }
         // A missing, zero or negative Timeout falls back to 120 seconds, which is 120000 ms.
         if (source.Timeout != null && source.Timeout > 0)
         {
            log.Debug(string.Format("Request Timeout: {0} Seconds", ((int)source.Timeout).ToString()));
            request.Timeout = (int)SecondsToMilliseconds((int)source.Timeout);
         } else
            {
                request.Timeout = (int)SecondsToMilliseconds(120);
            }
         

         // The whole AuthenticationKey is sent as the API key here. The relay method sends only
         // the AuthenticationKey part extracted from it.
         if (source.AuthenticationEnabled) 
            {
               request.Headers.Set("X-ApiKey", source.AuthenticationKey);
            }
   
                    try
                    {
                        // HttpWebRequest throws WebException for non-success replies, including
                        // 304 Not Modified, so the unchanged-configuration case arrives in the
                        // catch block below.
                        using (WebResponse response = request.GetResponse())
                        {
                        string output = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        // The body is an ApiCollection JSON envelope; the configuration string is
                        // unwrapped from it.
                        ApiCollection requestContent = JsonConvert.DeserializeObject<ApiCollection>(output);
                        string data = requestContent.ToObject<string>();

                        var e_tag = response.Headers.Get("ETag");

                        if (!string.IsNullOrEmpty(e_tag))
                        {
                            log.Debug($"ETag found: {e_tag}");

                            ETagStore.AddOrUpdate(sourceUrl, e_tag);
                        }
                        else
                        {
                            log.Debug($"Empty ETag found. Reason: This might be the initial call to server.");
                        }

                        result.HttpStatusCode = HttpStatusCode.OK;
                        result.Result = data;
                        }
                    }
                    catch (WebException e)
                    {
                        // Without a response, for example on timeout or a name-resolution failure,
                        // only e.Status is logged and HttpStatusCode is not set here.
                        if (e.Response != null)
                        {
                            var statusCode = ((HttpWebResponse)e.Response).StatusCode;
                            if(statusCode == HttpStatusCode.BadRequest)
                            {
                                log.Debug(string.Format("StatusCode '{0}' indicates that the export is not supported by the agent", statusCode));
                            } else
                            {
                                // 304 is the expected reply when the cached ETag still matches, so
                                // it is not logged as an error.
                                if (statusCode != HttpStatusCode.NotModified)
                                {
                                    log.Error(string.Format("Exception while requesting data. StatusCode: {0}. Exception: {1}", statusCode, e.ToString()));
                                }

                                if (statusCode == HttpStatusCode.Unauthorized)
                                {
                                    log.Error(string.Format("Monitoring Agent is secured"));
                                }
                            }
                            

                            result.HttpStatusCode = statusCode;
                        }
                        else
                        {
                            log.Error(string.Format("WebException thrown. Status {0}.", e.Status.ToString()));
                        }
                        // Set on every WebException path, including 304 and 400, so callers must
                        // check HttpStatusCode before treating Exception as a real failure.
                        result.Exception = e;
                    }
         return result;
      }

      /// <summary>
      /// Same flow as RequestMethodDefault, with relay authorization added.
      /// </summary>
      public static ServerData RequestMethodServiceBusRelay(MonitorAgent source) {
         // AuthenticationKey is parsed for three named values: the relay's shared access key name,
         // the shared access key, and the agent's own API key.
         var serviceBusRelaySharedAccessKeyName = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKeyName");
         var serviceBusRelaySharedAccessKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKey");
         var apiAccessKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("AuthenticationKey");

         // The token is created for the bare ServiceURL, before "exportconfiguration" is appended.
         var serviceBusRelayToken = ServiceBusRelayHelper.CreateToken(source.ServiceURL, serviceBusRelaySharedAccessKeyName, serviceBusRelaySharedAccessKey);

         var sourceUrl = source.ServiceURL;
         if (sourceUrl.Last() != '/') {
            sourceUrl += "/";
         }

            sourceUrl += "exportconfiguration";
         log.Debug($"Requesting data from (URL: {sourceUrl})");

         ServerData result = new ServerData();

         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sourceUrl);
         request.Headers.Set("Authorization", serviceBusRelayToken);

         var eTagValue = ETagStore.GetValue(sourceUrl);
         // The cached ETag is sent only while requestTries is zero.
         if (!string.IsNullOrEmpty(eTagValue) && requestTries == 0)
         {
            request.Headers.Set("If-None-Match", eTagValue);
         }
         else
         {
            request.Headers.Set("If-None-Match", null);
         }

         if (source.Timeout != null && source.Timeout > 0)
         {
            log.Debug(string.Format("Request Timeout: {0} Seconds", ((int)source.Timeout).ToString()));
            request.Timeout = (int)SecondsToMilliseconds((int)source.Timeout);
         }
         else
         {
            request.Timeout = (int)SecondsToMilliseconds(120);
         }

         if (source.AuthenticationEnabled) {
            request.Headers.Set("X-ApiKey", apiAccessKey);
         }
                    try
                    {
                        using (WebResponse response = request.GetResponse())
                        {

                        string output = new StreamReader(response.GetResponseStream()).ReadToEnd();

                        var e_tag = response.Headers.Get("ETag");

                        if (!string.IsNullOrEmpty(e_tag))
                        {
                            log.Debug($"ETag found: {e_tag}");

                            ETagStore.AddOrUpdate(sourceUrl, e_tag);
                        }
                        else
                        {
                            log.Debug($"Empty ETag found. Reason: This might be the initial call to server.");
                        }

                        // The body is stored as received, without unwrapping an ApiCollection.
                        // HttpStatusCode is not assigned on this success path.
                        result.Result = output;
                        }
                    }
                    catch (WebException e)
                    {
                        if (e.Response != null)
                        {
                            var statusCode = ((HttpWebResponse)e.Response).StatusCode;
                            if (statusCode == HttpStatusCode.BadRequest)
                            {
                                log.Debug(string.Format("StatusCode {0} indicates that export is not supported by the agent", statusCode));
                            } else { 
                                if (statusCode != HttpStatusCode.NotModified) {
                                    log.Error(string.Format("Exception while requesting data. StatusCode: {0}. Exception: {1}", statusCode, e.ToString()));
                                }

                                if (statusCode == HttpStatusCode.Unauthorized)
                                {
                                    log.Error(string.Format("Monitoring Agent is secured"));
                                }
                            }
                            // As in the default method, 304 and 400 are returned through
                            // HttpStatusCode together with the exception.
                            result.HttpStatusCode = statusCode;
                        }
                        else
                        {
                            log.Error(string.Format("WebException thrown. Status {0}.", e.Status.ToString()));
                        }
                        result.Exception = e;
                    }
          return result;
      }

      /// <summary>
      /// The multiplication is done in int before the result widens to double. Values above
      /// 2,147,483 seconds overflow; with default unchecked arithmetic they wrap instead of
      /// throwing.
      /// </summary>
      private static double SecondsToMilliseconds(int seconds) {
         return (seconds) * 1000;
      }
   }
}
