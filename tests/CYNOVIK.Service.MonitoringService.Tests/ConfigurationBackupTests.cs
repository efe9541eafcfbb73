/*
 * Checks that the configuration backup helper gets a good answer on every call to the same agent.
 * It starts a local HttpListener that answers every request under /agent/ with the same small JSON
 * collection. It then calls MonitorAgentConfigurationBackupHelper.RequestMethodDefault four times
 * against it. Each result must carry no exception, status OK and the item's Data text.
 */
using System.Net;
using System.Text;
using Xunit;

namespace CYNOVIK.Service.MonitoringService.Tests
{
    public class ConfigurationBackupTests
    {
        [Fact]
        public void EveryExportOfOneAgentIsAnsweredNotJustTheFirstTwo()
        {
            // Binding to port 0 makes the OS pick a free port. The probe is stopped at once so
            // that HttpListener can bind the same port next.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/agent/");
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener in the finally block makes GetContext throw, which ends
                    // this background loop.
                    try { context = listener.GetContext(); } catch { return; }
                    byte[] body = Encoding.UTF8.GetBytes("{\"Collection\":{\"Items\":[{\"Data\":\"configuration\"}]}}");
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var agent = new CYNOVIK.Libraries.Model.Config.MonitorAgent { ServiceURL = "http://127.0.0.1:" + port + "/agent", Timeout = 5 };
                // Four calls, more than two, so an answer that only works for the first couple of
                // requests fails the test.
                for (int i = 0; i < 4; i++)
                {
                    var result = Helpers.MonitorAgentConfigurationBackupHelper.RequestMethodDefault(agent);
                    Assert.Null(result.Exception);
                    Assert.Equal(HttpStatusCode.OK, result.HttpStatusCode);
                    Assert.Equal("configuration", result.Result);
                }
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
