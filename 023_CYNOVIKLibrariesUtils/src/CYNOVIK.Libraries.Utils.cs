using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web;
using Ionic.Zip;
using System.ServiceModel.Web;
using System.Net;
namespace CYNOVIK.Libraries.Utils
{
    public static class ConditionalRetrieveChecker
    {
        public static void SetModifedStatusCode<T>(T artefacts, string url)
        {

            var outGoingResponse = WebOperationContext.Current.OutgoingResponse;

            var etag = ETagCreator.CreateETag<T>(artefacts);

            // Only the header's presence matters; the match is against the tag stored for this
            // url, not the client's value.
            if (WebOperationContext.Current.IncomingRequest.IfNoneMatch != null)
            {
                var oldETag = ETagStore.GetValue(url);

                if (oldETag != null && !string.IsNullOrEmpty(oldETag))
                {

                    if (oldETag == etag)
                    {
                        outGoingResponse.StatusDescription = null;
                        outGoingResponse.StatusCode = HttpStatusCode.NotModified;
                    }
                }
            }

            // Stored after comparing, since storing first would make every request match its own
            // new tag.
            ETagStore.AddOrUpdate(url, etag);


            outGoingResponse.SetETag(etag);
        }
    }
}
