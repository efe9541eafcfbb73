using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Gallerel.LogApiHost.ApiControllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gallerel.LogApiHost.Tests
{
    public class LogEventControllerTests
    {
        private static LogEventController Controller(string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/api/LogEvent/Validate")
            {
                Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
            };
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
            Assert.Equal(1, (int)receipt["Status"]);
            Assert.Contains("must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z", (string)receipt["ErrorMessage"]);
        }
    }
}
