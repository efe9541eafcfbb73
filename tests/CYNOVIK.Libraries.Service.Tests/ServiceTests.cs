/*
 * Exercises the service base classes through a licence-gated work item and a small hosted API.
 * GatedWorkItem sets its flag only when IsSerialKeyValid is true. The first test therefore seeds
 * the cache for its connection string with the two system parameters the licence check reads, and
 * expects no work to be done. Api and Core wire a ServiceApiBase subclass into
 * IMWorkItemControllerServiceCore, which serves it over HTTP. The second test posts JSON to
 * SaveConfiguration with the API key and reads the JSON reply, closing the host in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Service.Contracts;
using LazyCache;
using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using Xunit;

namespace CYNOVIK.Libraries.Service.Tests
{
    /// <summary>
    /// A work item gated on the licence, as the services' work items are.
    /// </summary>
    public class GatedWorkItem : IMWorkItem
    {
        /// <summary>
        /// Set by Run only when the licence check passes; the test reads it after CompletedRun is
        /// signalled.
        /// </summary>
        public bool Worked;

        public GatedWorkItem(ref IServiceSettings settings) : base(1000, "tester", ref settings)
        {
        }

        protected override void Run()
        {
            if (IsSerialKeyValid)
                Worked = true;
        }
    }

    public class Api : Contracts.ServiceApiBase
    {
        public Api(ApiConnection connection, IServiceSettings settings) : base("2.0", ref connection, "tester", ref settings, typeof(Api))
        {
        }

        public override ApiCollection Actions(string filter = "") => Response_NotImplemented();

        public override ApiCollection Configuration() => Response_NotImplemented();

        /// <summary>
        /// Echoes the posted configuration back as a single OK item when the request is
        /// authenticated, and answers Unauthorized otherwise.
        /// </summary>
        public override ApiCollection SaveConfiguration(string configuration) =>
            IsAuthenticated() ? Response_Ok(CreateCollection_SingleOk(configuration)) : Response_Unauthorized();
    }

    public class Core : IMWorkItemControllerServiceCore
    {
        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
        }

        public void Start(IBaseContract api) => StartWebServiceHost(typeof(Api), api);

        /// <summary>
        /// Closes the base class's web service host, which releases the address so another test can
        /// listen on it.
        /// </summary>
        public void Stop() => _webServiceHost.Close();
    }

    public class ServiceTests
    {
        [Fact]
        public void WorkItemDoesNoWorkWithoutAValidLicence()
        {
            IServiceSettings settings = new ServiceSettings { ConnectionString = "Server=127.0.0.1;Database=LicenceTest" };
            // The two parameters the licence check reads, as the database would give them.
            var cache = new CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));
            // The keys follow the lookup names the licence check uses, so it reads these values
            // instead of the database; the asserts below expect this pair to fail validation.
            cache.Add("SystemParameterKeys_GetByKey_CustomerName", new SystemParameter { Key = "CustomerName", Value = "Test Customer" });
            cache.Add("SystemParameterKeys_GetByKey_ProductKey", new SystemParameter { Key = "ProductKey", Value = "TEST-KEY-0000" });
            var workItem = new GatedWorkItem(ref settings);

            // Runs the work item, then waits up to ten seconds for one completed run before
            // stopping it.
            workItem.Start(true);
            Assert.True(workItem.CompletedRun.WaitOne(10000));
            workItem.Stop();

            Assert.False(workItem.IsSerialKeyValid);
            Assert.False(workItem.Worked);
        }

        [Fact]
        public void WebServiceHostServesTheApiWithJson()
        {
            IServiceSettings settings = new ServiceSettings { ServiceName = "Test Service" };
            var core = new Core(ref settings);
            // The Api gets the same base address and key that the request below uses.
            core.Start(new Api(new ApiConnection("http://127.0.0.1:18722/service/", "key"), settings));
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:18722/service/SaveConfiguration");
                request.Method = "POST";
                request.ContentType = "application/json";
                // Without this header IsAuthenticated fails and SaveConfiguration answers
                // Unauthorized.
                request.Headers["X-ApiKey"] = "key";
                using (var writer = new StreamWriter(request.GetRequestStream()))
                    writer.Write("{\"Setting\":1}");

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal("application/json", response.ContentType);
                    // The configuration comes back as a JSON string inside the reply, so its
                    // quotes are escaped with backslashes.
                    Assert.Contains("{\\\"Setting\\\":1}", reader.ReadToEnd());
                }
            }
            finally
            {
                core.Stop();
            }
        }
    }
}
