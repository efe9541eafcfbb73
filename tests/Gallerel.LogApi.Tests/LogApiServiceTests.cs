using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CYNOVIK.Libraries.Contracts.LogApi.Data;
using Gallerel.LogApi;
using SqlServer;
using Xunit;

namespace Gallerel.LogApi.Tests
{
    public class LogApiServiceTests : IDisposable
    {
        // The port of App.config's GallerelConfigDatabase.
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "logapi-" + Guid.NewGuid() + ".data");

        public LogApiServiceTests()
        {
            // A fixed port, since the service is not given a connection string by the test.
            _sql.Start(9791, _dataFile);
        }

        public void Dispose()
        {
            _sql.Stop();
            File.Delete(_dataFile);
        }

        [Fact]
        public void LogEventStoresTheEventAndAnswersItsId()
        {
            var body = new MemoryStream();
            // leaveOpen is true so that disposing the gzip stream writes its trailer but leaves
            // body readable for ToArray.
            using (var gzip = new GZipStream(body, CompressionMode.Compress, true))
            {
                var text = Encoding.UTF8.GetBytes("<order id='7'/>");
                gzip.Write(text, 0, text.Length);
            }

            LogReceipt receipt = new LogApiService().LogEvent(new Event
            {
                EndPointName = "Orders in", EndPointUri = "net.pipe://orders", EndPointDirection = EndPointDirection.Receive,
                EndPointType = EndPointType.WCF, LogDateTime = DateTime.UtcNow, LogText = "via WCF", OriginalMessageTypeName = "Order/1.0",
                Message = body.ToArray()
            }, 303);

            Assert.Equal(LogStatus.Success, receipt.LogStatus);
            // The receipt carries the id as text, so it is parsed to a Guid to compare with the
            // stored EventId value.
            var stored = _sql.Read(c => c.Get("Gallerel").Table("Log.Events").Rows.Single(r => Equals(r.Get("EventId"), Guid.Parse(receipt.EventId))));
            Assert.Equal("via WCF", stored.Get("LogText"));
            // 303 is the second argument of LogEvent, which ends up stored as AgentSourceId.
            Assert.Equal(303, stored.Get("AgentSourceId"));
        }
    }
}
