/*
 * Supplies the two operations that every log service inherits: Information reports version and
 * hosting details of the running application, and IsAlive answers a liveness check. Information
 * reads the file version of this assembly and packs it, along with machine, IIS site, application
 * pool and virtual path data, into an ApiCollection holding a single item.
 */
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.Artifacts;
using Information = VALRITO.Models.Generic.Artifacts.Information;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;

namespace Gallerel.LogApi
{
    public partial class LogApiServiceBase : IBaseContract
    {
        public ApiCollection Information()
        {
            // Get Version or Application
            Information infoObj = new Information();
            // FileVersion and ProductVersion are both read from the file that holds this assembly,
            // so they describe the deployed binary.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(LogApiServiceBase)).Location);
            string version = myFileVersionInfo.FileVersion;
            string dir = Directory.GetParent(Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path))).ToString();
            var request = OperationContext.Current.RequestContext.RequestMessage;

            infoObj.Type = ArtifactType.Controller;
            infoObj.Version = version;
            // These values come from ASP.NET hosting and the APP_POOL_ID process variable, so
            // outside IIS some of them may be null.
            infoObj.Properties = new Dictionary<string, string>
            {
                {"MachineName",Environment.MachineName},
                {"InstallationPath",Path.GetDirectoryName(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath) },
                {"Site",System.Web.Hosting.HostingEnvironment.SiteName },
                {"ApplicationPool",Environment.GetEnvironmentVariable("APP_POOL_ID",EnvironmentVariableTarget.Process) },
                {"VirtualPath",System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath },
                {"BuildInformation",myFileVersionInfo.ProductVersion }
            };

            Collection collection = new Collection();
            collection.Version = version;
            collection.Items = new List<Item>();
            Item item1 = new Item();
            item1.Data = infoObj;
            collection.Items.Add(item1);

            return new ApiCollection() { Collection = collection };
        }

        /// <summary>
        /// Checks if the client is still up and running.
        /// </summary>
        /// <returns>True if the system is up and running.</returns>
        public bool IsAlive()
        {
            // Always true: any reply shows that the service could be activated and could dispatch
            // the call.
            return true;
        }
    }
}
