/*
 * Checks ServiceApiBase's settings-file handling and its hosted web API. Settings with protected
 * values are expected to serialise with decrypted values only when asked to. When written to the
 * settings file they must keep their placeholders, leave the secrets out, and read back without
 * their dictionary. JsonToSettings fills in placeholders only when given the
 * replacement-dictionary option. The web test hosts Api on a free loopback port, with
 * ServiceApiBehavior supplying the instance and Newtonsoft handling JSON, then checks the key, the
 * Information reply and ETag-based NotModified answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.Formatters;
using CYNOVIK.Libraries.Contracts.Helpers;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.ServiceApi.Models;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using VALRITO.Models.Generic.Converters;
using Xunit;

namespace CYNOVIK.Libraries.ServiceApi.Tests
{
    public class TestSettings : IProtectedSettingsModel
    {
        public string Name { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// An agent API as the agents write one, served the way the agents' hosts serve it.
    /// </summary>
    public class Api : ServiceApiBase
    {
        public Api(ApiConnection connection, IServiceSettings settings) : base("2.0", ref connection, "tester", ref settings)
        {
        }

        public override ApiCollection Actions(string filter = "") => Response_NotImplemented();

        public override ApiCollection Configuration() => Response_NotImplemented();

        public override ApiCollection SaveConfiguration(string configuration) => Response_NotImplemented();
    }

    public class ServiceApiBaseTests
    {
        private const string Key = "Test-Key";

        /// <summary>
        /// Password holds the placeholder and ProtectedValues maps it to the secret, so each test
        /// can tell which of the two was written.
        /// </summary>
        private static TestSettings Protected() => new TestSettings
        {
            Name = "agent",
            Password = "{password}",
            ProtectedValues = new Dictionary<string, string> { { "{password}", "s3cret" } }
        };

        [Fact]
        public void SettingsFileKeepsProtectedValuesOut()
        {
            var settings = Protected();
            // With Decrypt the placeholder is replaced by its mapped value, which shows the
            // mapping works before the file is checked.
            Assert.Contains("\"Password\": \"s3cret\"", MonitoringAgentServiceApiBase.SettingsToJson(settings, null, ProtectedStringConverterSettings.Decrypt));

            ServiceApiBase.WriteToSettingsFileJson(settings);

            Assert.DoesNotContain("s3cret", File.ReadAllText("serviceapi.tests.settings.json"));
            // Reading back must give the placeholder and no ProtectedValues, so the secret never
            // round-trips through the file.
            var read = ServiceApiBase.ReadFromSettingsFileJson<TestSettings>();
            Assert.Equal("agent", read.Name);
            Assert.Equal("{password}", read.Password);
            Assert.Null(read.ProtectedValues);
        }

        [Fact]
        public void SettingsFileKeepsTextThatLooksLikeADate()
        {
            // A string in ISO date form checks that reading does not parse it as a date and write
            // it back in another format.
            ServiceApiBase.WriteToSettingsFileJson(new TestSettings { Name = "2020-01-02T03:04:05" });

            Assert.Equal("2020-01-02T03:04:05", ServiceApiBase.ReadFromSettingsFileJson<TestSettings>().Name);
        }

        [Fact]
        public void JsonToSettingsFillsInOnlyTheProtectedValuesSentWithIt()
        {
            var json = "{\"Name\":\"agent\",\"Password\":\"{password}\",\"ProtectedValues\":{\"{password}\":\"s3cret\"}}";

            // Only the UseReplacementDictionary option swaps the placeholder for the value sent in
            // ProtectedValues; without it the placeholder stays.
            var filled = MonitoringAgentServiceApiBase.JsonToSettings<TestSettings>(json, ProtectedStringConverterSettings.UseReplacementDictionary);
            var plain = MonitoringAgentServiceApiBase.JsonToSettings<TestSettings>(json);

            Assert.Equal("s3cret", filled.Password);
            Assert.Equal("{password}", plain.Password);
        }

        [Fact]
        public void WebApiChecksTheKeyAndServesInformation()
        {
            var url = "http://127.0.0.1:" + FreePort() + "/agent/";
            var api = new Api(new ApiConnection(url, Key), new ServiceSettings { ServiceName = "Test Agent" });
            var host = new WebServiceHost(typeof(Api), new Uri(url));
            // ServiceApiBehavior hands WCF the api built above rather than letting WCF create its
            // own Api, so the key set on the connection is the one checked.
            host.Description.Behaviors.Add(new ServiceApiBehavior(() => api));
            // The content-type mapper and the endpoint behaviour together make the endpoint read
            // and write JSON through Newtonsoft.
            host.AddServiceEndpoint(typeof(IBaseContract), new WebHttpBinding { ContentTypeMapper = new NewtonsoftJsonContentTypeMapper() }, "")
                .Behaviors.Add(new NewtonsoftJsonBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            host.Open();
            try
            {
                // A request with no key header at all is refused with 401.
                Assert.Equal(HttpStatusCode.Unauthorized, Send(url + "Information", null).StatusCode);

                // The key is compared ignoring case.
                var information = Send(url + "Information", Key.ToLower());
                Assert.Equal(HttpStatusCode.OK, information.StatusCode);
                // The reply is an ApiCollection whose first item carries the information as
                // properties.
                var properties = Body(information)["Collection"]["Items"][0]["Data"]["Properties"];
                Assert.Equal(Environment.MachineName, (string)properties["MachineName"]);
                Assert.NotNull(properties["InstallationPath"]);

                // Sending back the first reply's ETag in If-None-Match gets 304, because nothing
                // changed between the two calls.
                var unchanged = Send(url + "Information", Key, "If-None-Match", information.Headers["ETag"]);
                Assert.Equal(HttpStatusCode.NotModified, unchanged.StatusCode);
            }
            finally
            {
                host.Close();
            }
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port; the listener is stopped so that
        /// WebServiceHost can bind the same port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// HttpWebRequest throws WebException for error statuses and for 304, so the response is
        /// taken from the exception and callers can assert on any status alike.
        /// </summary>
        private static HttpWebResponse Send(string url, string key, string header = null, string value = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (key != null)
                request.Headers["X-ApiKey"] = key;
            if (header != null)
                request.Headers[header] = value;

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// Disposing the reader also closes the response stream once the body has been parsed.
        /// </summary>
        private static JObject Body(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return JObject.Parse(reader.ReadToEnd());
        }
    }
}
