using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Service.MonitoringService.Helpers;
using Xunit;

namespace CYNOVIK.Service.MonitoringService.Tests
{
    public class ConfigurationBackupTests
    {
        [Fact]
        public void EveryExportOfOneAgentIsAnsweredNotJustTheFirstTwo()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/agent/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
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
                var agent = new MonitorAgent { ServiceURL = "http://127.0.0.1:" + port + "/agent", Timeout = 5 };
                for (int i = 0; i < 4; i++)
                {
                    var result = MonitorAgentConfigurationBackupHelper.RequestMethodDefault(agent);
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
