using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Gallerel.LogApiHost.ApiControllers;
using Newtonsoft.Json.Linq;
using SqlServer;
using Xunit;

namespace Gallerel.LogApiHost.Tests
{
    public class LogEventControllerTests : IDisposable
    {
        // The port of App.config's GallerelConfigDatabase.
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "logapihost-" + Guid.NewGuid() + ".data");

        public LogEventControllerTests()
        {
            _sql.Start(9792, _dataFile);
        }

        public void Dispose()
        {
            _sql.Stop();
            File.Delete(_dataFile);
        }

        private static LogEventController Controller(string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/api/LogEvent/Validate")
            {
                Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
            };
            // Request.CreateResponse in Web API needs an HttpConfiguration on the request. Without
            // it, building the action's answer fails.
            request.SetConfiguration(new HttpConfiguration());
            return new LogEventController { Request = request };
        }

        [Fact]
        public async Task ValidateRefusesALogDateTimeBefore1990()
        {
            var e = new CYNOVIK.Libraries.Contracts.RestApi.Log.LogEvent
            {
                LogAgentValueId = 42, EndPointName = "INT101", EndPointUri = "/tmp/in", OriginalMessageTypeName = "Hello/1.0",
                LogDateTime = new System.DateTimeOffset(1989, 12, 31, 23, 59, 59, System.TimeSpan.Zero)
            };
            var response = await Controller("{}").Validate(e);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var receipt = JObject.Parse(await response.Content.ReadAsStringAsync());
            // The refused receipt's Status is expected to be 1, alongside the error text.
            Assert.Equal(1, (int)receipt["Status"]);
            Assert.Contains("must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z", (string)receipt["ErrorMessage"]);
        }

        [Fact]
        public async Task LogEventStoresAGzipBodiedEventAndAnswersItsId()
        {
            var body = new MemoryStream();
            // leaveOpen keeps body usable after the gzip stream is disposed. Disposing it flushes
            // the compressed data before ToArray.
            using (var gzip = new GZipStream(body, CompressionMode.Compress, true))
            {
                var text = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"123\"}");
                gzip.Write(text, 0, text.Length);
            }
            var e = new CYNOVIK.Libraries.Contracts.RestApi.Log.LogEvent
            {
                LogAgentValueId = 42, EndPointName = "INT101", EndPointUri = "/tmp/in", OriginalMessageTypeName = "Hello/1.0",
                LogDateTime = DateTimeOffset.UtcNow, LogText = "File OK", Body = body.ToArray()
            };

            var response = await Controller("{}").Method(e);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var eventId = Guid.Parse((string)JObject.Parse(await response.Content.ReadAsStringAsync())["EventId"]);
            var stored = _sql.Read(c => c.Get("Gallerel").Table("Log.Events").Rows.Single(r => Equals(r.Get("EventId"), eventId)));
            Assert.Equal("File OK", stored.Get("LogText"));
            // The event row's MessageGuid links it to its body. Exactly one Log.MessageData row
            // must have it.
            Assert.Single(_sql.Read(c => c.Get("Gallerel").Table("Log.MessageData").Rows.Where(r => Equals(r.Get("MessageGuid"), stored.Get("MessageGuid"))).ToList()));
        }
    }
}
