/*
 * Computes an ETag for a WCF web response and sets 304 Not Modified when the request's
 * If-None-Match agrees with both the fresh tag and the tag recorded for the url, then records the
 * fresh tag and sends it as the ETag header.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web;
using Ionic.Zip;
using System.ServiceModel.Web;
using System.Net;
using System.Linq;
namespace CYNOVIK.Libraries.Utils
{
    public static class ConditionalRetrieveChecker
    {
        public static void SetModifedStatusCode<T>(T artefacts, string url)
        {

            var outGoingResponse = WebOperationContext.Current.OutgoingResponse;

            var etag = ETagCreator.CreateETag<T>(artefacts);

            // The client's tags are matched against the current tag for this url.
            if (WebOperationContext.Current.IncomingRequest.IfNoneMatch != null)
            {
                var oldETag = ETagStore.GetValue(url);

                if (oldETag != null && !string.IsNullOrEmpty(oldETag))
                {

                    // A client tag matches if it is "*" or equals the fresh tag once whitespace
                    // and quotes are stripped, so "\"abc\"" matches abc.
                    if (oldETag == etag && WebOperationContext.Current.IncomingRequest.IfNoneMatch
                            .Any(t => t != null && (t.Trim() == "*" || t.Trim().Trim('"') == etag.Trim('"'))))
                    {
                        outGoingResponse.StatusDescription = null;
                        outGoingResponse.StatusCode = HttpStatusCode.NotModified;
                    }
                }
            }

            // This runs even after a 304 or when no If-None-Match was sent.
            ETagStore.AddOrUpdate(url, etag);


            outGoingResponse.SetETag(etag);
        }
    }
}
