/*
 * Hosts a small ServiceApiBase subclass in a WCF WebServiceHost on a fixed loopback port and calls
 * it with raw HTTP through Send. One test walks a sequence of calls: the alive check, information
 * with and without the API key, an ETag check, then a configuration save with a good body and a
 * broken one. Each step checks the status code and parts of the JSON envelope. The host is closed
 * in finally so the port is freed even when an assert fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.Formatters;
using CYNOVIK.Libraries.Contracts.Helpers;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CYNOVIK.Libraries.Contracts.Tests
{
    /// <summary>
    /// Serves a service API the way the service hosts do: a web host for the API type, the one API
    /// instance handed in through ServiceApiBehavior and the JSON behaviour on the endpoint.
    /// </summary>
    public class ServiceApiBaseTests
    {
        /// <summary>
        /// Gives the least the base needs: Actions and Configuration answer "not implemented", and
        /// SaveConfiguration echoes the body back when the caller is authenticated.
        /// </summary>
        private class Api : ServiceApiBase
        {
            /// <summary>
            /// These are passed by ref in the base constructor call, where instance fields cannot
            /// be used, so they are static.
            /// </summary>
            private static string connectionString = "", environment = "Test";

            public Api(ApiConnection connection) : base("2.0", ref connection, "tester", ref connectionString, ref environment)
            {
            }

            public override ApiCollection Actions(string filter = "")
            {
                return Response_NotImplemented();
            }

            public override ApiCollection Configuration()
            {
                return Response_NotImplemented();
            }

            public override ApiCollection SaveConfiguration(string configuration)
            {
                // The test's key header matches the key of the ApiConnection the instance was
                // built with, so this takes the Ok branch.
                return IsAuthenticated()
                    ? Response_Ok(new Collection { Items = new List<Item> { new Item { Data = configuration } } })
                    : Response_Unauthorized();
            }
        }

        /// <summary>
        /// Headers come as name and value pairs, so their count must be even.
        /// </summary>
        private static HttpWebResponse Send(string url, string method = "GET", string body = null, params string[] headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            for (int i = 0; i < headers.Length; i += 2)
            {
                request.Headers[headers[i]] = headers[i + 1];
            }

            // The body is sent as JSON, which the Newtonsoft content type mapper on the endpoint
            // expects.
            if (body != null)
            {
                request.ContentType = "application/json";
                using (var writer = new System.IO.StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        private static string Read(HttpWebResponse response)
        {
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void The_base_api_answers_alive_information_and_saves_behind_its_api_key_and_refuses_an_unreadable_body()
        {
            // The fixed port must be free when the test runs.
            const string address = "http://127.0.0.1:18731/Api/";
            var api = new Api(new ApiConnection(address, "secret-key"));
            // There are no base addresses; the endpoint below gets the full address.
            var host = new WebServiceHost(typeof(Api), new Uri[] { });
            var endpoint = host.AddServiceEndpoint(typeof(IBaseContract), new WebHttpBinding { ContentTypeMapper = new NewtonsoftJsonContentTypeMapper() }, address);
            endpoint.Behaviors.Add(new NewtonsoftJsonBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            // The behaviour gets a factory that always returns this one api, so every request is
            // served by the instance holding the key "secret-key".
            host.Description.Behaviors.Add(new ServiceApiBehavior(() => api));
            host.Open();
            try
            {
                // IsAlive needs no key and answers the JSON literal true.
                Assert.Equal("true", Read(Send(address + "IsAlive")));

                using (var response = Send(address + "Information"))
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                    // The refusal still comes in the JSON envelope, with the code under
                    // Collection.Error.Code.
                    Assert.Equal("401", (string)JObject.Parse(Read(response))["Collection"]["Error"]["Code"]);
                }

                string etag;
                using (var response = Send(address + "Information", "GET", null, "X-ApiKey", "secret-key"))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    // The ETag is kept so the next request can send it back as If-None-Match.
                    etag = response.Headers["ETag"];
                    var collection = JObject.Parse(Read(response))["Collection"];
                    Assert.Equal("2.0", (string)collection["Version"]);
                    Assert.Equal(Environment.MachineName, (string)collection["Items"][0]["Data"]["Properties"]["MachineName"]);
                }

                using (var response = Send(address + "Information", "GET", null, "X-ApiKey", "secret-key", "If-None-Match", etag))
                {
                    // The same ETag must give 304 Not Modified.
                    Assert.Equal(HttpStatusCode.NotModified, response.StatusCode);
                }

                using (var response = Send(address + "SaveConfiguration", "POST", "{\"Environment\":\"Test\",\"Settings\":\"<a/>\"}", "X-ApiKey", "secret-key"))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    // The body reaches SaveConfiguration as raw text and comes back unchanged as
                    // the item's Data.
                    Assert.Equal("{\"Environment\":\"Test\",\"Settings\":\"<a/>\"}", (string)JObject.Parse(Read(response))["Collection"]["Items"][0]["Data"]);
                }

                using (var response = Send(address + "SaveConfiguration", "POST", "{\"settings\": \"abc", "X-ApiKey", "secret-key"))
                {
                    // A body cut off mid-string must give 400 Bad Request, with a JSON string
                    // body, not the collection envelope.
                    Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                    Assert.Equal(JTokenType.String, JToken.Parse(Read(response)).Type);
                }
            }
            finally
            {
                host.Close();
            }
        }
    }
}
