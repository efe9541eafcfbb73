/*
 * Tests blob listing with paging against a LocalServer that sends one page of an XML blob listing.
 * The test passes a prefix and a name pattern, then checks which blobs are kept, the total count
 * and the prefix sent.
 */
using CYNOVIK.Libraries.Azure.Utils.Managers;
using System.Linq;
using Xunit;

namespace CYNOVIK.Libraries.Azure.Utils.Tests
{
    public class StorageManagerTests
    {
        /// <summary>
        /// Builds one Blob element of the listing with its name and Content-Length. The date and
        /// blob type are fixed.
        /// </summary>
        private static string Blob(string name, int length)
        {
            return "<Blob><Name>" + name + "</Name><Properties><Last-Modified>Wed, 09 Sep 2020 10:00:00 GMT</Last-Modified><Content-Length>" + length +
                "</Content-Length><BlobType>BlockBlob</BlobType></Properties></Blob>";
        }

        [Fact]
        public void GetBlobsWithPagination_FiltersByNameAndCountsAll()
        {
            using (var server = new LocalServer())
            {
                // BlobEndpoint is the server URL plus "acct", so the container listing is "GET
                // /acct/logs", with its query left out of the route. An empty NextMarker ends the
                // paging.
                server.Set("GET /acct/logs", "<?xml version=\"1.0\" encoding=\"utf-8\"?><EnumerationResults ServiceEndpoint=\"{base}acct/\" ContainerName=\"logs\"><Blobs>" +
                    Blob("in/a.txt", 12) + Blob("in/deep/b.txt", 30) + Blob("in/c.csv", 5) + "</Blobs><NextMarker /></EnumerationResults>");
                string connectionString = "DefaultEndpointsProtocol=http;AccountName=acct;AccountKey=a2V5;BlobEndpoint=" + server.Url + "acct";

                int total;
                // Prefix "/in" and pattern "\.txt$": total counts all three blobs listed, while
                // the pattern keeps a.txt and b.txt. Name is the last path segment and FullPath is
                // the whole blob name.
                var blobs = new AzureStorageManager().GetBlobsWithPagination(connectionString, "logs", "/in", @"\.txt$", null, out total);

                Assert.Equal(3, total);
                Assert.Equal(new[] { "a.txt", "b.txt" }, blobs.Select(b => b.Name));
                Assert.Equal(new long[] { 12, 30 }, blobs.Select(b => b.Length));
                Assert.Equal("in/deep/b.txt", blobs[1].FullPath);
                // The leading "/" of the prefix must be stripped before it is sent. Either an
                // escaped or a plain slash is accepted.
                Assert.Contains(server.Requests, r => r.Contains("prefix=in%2F") || r.Contains("prefix=in/"));
            }
        }
    }
}
