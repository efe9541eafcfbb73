/*
 * Sets up and runs the BizTalk monitor agent service. The constructor checks the environment and
 * the settings file and reads the BizTalkMgmtDb connection string. It builds one SourceManager and
 * fills the extended settings from app settings and from the XML settings file. It then starts the
 * web API host and two work items, and all three are handed that same SourceManager and settings
 * object. Stop closes the web host and stops the work items.
 */
using System.Configuration;
using System.Linq;
using System.Xml.Linq;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Model;
using CYNOVIK.MonitorAgent.BizTalk.WorkerItems;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        #region Public

        /// <summary>
        /// The steps run in a fixed order because later objects are given _settings or
        /// _sourceManager, so the connection string and parsed values must be set first. Each cast
        /// to ExtendedServiceSettings throws InvalidCastException if the injected settings are of
        /// another type.
        /// </summary>
        public Core(ref IServiceSettings settings)
            : base(typeof(Core), ref settings)
        {
            ///////////////////////////////
            //Verify
            Log("Init");
            VerifyEnvironment();
            VerifyIfSettingsFileExsists("SettingsFile");

            //Verify ConnectionString
            _settings.ConnectionString = GetAndVerifyConnectionString("BizTalkMgmtDb");

            //Initialize SourceManager
            _sourceManager = new SourceManager(ref _settings);

            //Initialize specific Settings
            int maxSusI;
            // A missing key gives null, which TryParse rejects, so absent and malformed values
            // both fall back to the default; for example, value="abc" leaves 30 in effect.
            if (int.TryParse(ConfigurationManager.AppSettings["MaxSuspendedInstancesToReturn"], out maxSusI))
            {
                ((ExtendedServiceSettings)_settings).MaxSuspendedInstancesToReturn = maxSusI;
            }
            else
            {
                LogWarning("Cloud not parse int value, for app settings MaxSuspendedInstancesToReturn running as 30 now should look like <add key=\"MaxSuspendedInstancesToReturn\" value=\"30\" />");
                ((ExtendedServiceSettings)_settings).MaxSuspendedInstancesToReturn = 30;
            }
            // Unlike the other flags, Debug is stored on the base settings' EnableDebugOutput
            // rather than on the extended settings.
            bool debug;
            if (bool.TryParse(ConfigurationManager.AppSettings["Debug"], out debug))
            {
                _settings.EnableDebugOutput = debug;
            }
            else
            {
                LogWarning("Cloud not parse boolean value, for app settings Debug running as False now should look like <add key=\"Debug\" value=\"False\" />");
                _settings.EnableDebugOutput = false;
            }
            bool useDetailedDescription;
            if (bool.TryParse(ConfigurationManager.AppSettings["UseDetailedDescription"], out useDetailedDescription))
            {
                ((ExtendedServiceSettings)_settings).UseDetailedDescription = useDetailedDescription;
            }
            else
            {
                LogWarning("Cloud not parse boolean value, for app settings UseDetailedDescription running as True now should look like <add key=\"UseDetailedDescription\" value=\"True\" />");
                ((ExtendedServiceSettings)_settings).UseDetailedDescription = true;
            }
            bool hostLookUpIPv4;
            if (bool.TryParse(ConfigurationManager.AppSettings["HostLookupIPv4"], out hostLookUpIPv4))
            {
                ((ExtendedServiceSettings)_settings).HostLookupIPv4 = hostLookUpIPv4;
            }
            else
            {
                LogWarning("Cloud not parse boolean value, for app settings HostLookupIPv4 running as False now should look like <add key=\"HostLookupIPv4\" value=\"False\" />");
                ((ExtendedServiceSettings)_settings).HostLookupIPv4 = false;
            }
            //Initialize list of filters
            var xmlSettings = XDocument.Load(ConfigurationManager.AppSettings["SettingsFile"]);
            // Each Filter element at any depth under an ApplicationFilters element becomes one
            // filter holding its text; for example, two Filter children, App1 and App2, yield two
            // filters. With no such element the list is empty. The query runs only at ToList, so
            // reassigning xmlFilters below does not affect the application list.
            var xmlFilters = xmlSettings.Descendants("ApplicationFilters").Descendants("Filter")
                .Select(item => new BizTalkFilter { Filter = item.Value });
            ((ExtendedServiceSettings)_settings).ApplicationFilters = xmlFilters.ToList<BizTalkFilter>();
            xmlFilters = xmlSettings.Descendants("ResourceFilters").Descendants("Filter")
                .Select(item => new BizTalkFilter { Filter = item.Value });
            ((ExtendedServiceSettings)_settings).ResourceFilters = xmlFilters.ToList<BizTalkFilter>();

            //////////////////////////////
            //Start Service Host
            ServiceApi serviceApi = new ServiceApi(ref _sourceManager, _version, ref _apiConnection, _currentUser,
                                                   ref _settings);
            // The API object is built on the same SourceManager and settings objects that the work
            // items receive below.
            StartWebServiceHost(typeof(ServiceApi), serviceApi);
            ///////////////////////////////
            //Add BaseWorkItem
            var serviceWorkitem = new BizTalkBaseWorkItem(ref _sourceManager, BaseFunctions.SecondsToMilliseconds(15),
                                                    _currentUser, ref _settings);
            workItemController.AddWorkItem(serviceWorkitem, true);

            /////////////////////////////
            //Add HostWorkItem
            var hostWorkItem = new BizTalkHostWorkItem(ref _sourceManager, BaseFunctions.SecondsToMilliseconds(15), 
                _currentUser, ref _settings);
            workItemController.AddWorkItem(hostWorkItem, true);

            /////////////////////////////
            //Start all Packages
            workItemController.StartAll();
        }

        /// <summary>
        /// Closes the web host before stopping the work items. The null check and reset mean a
        /// second Stop call does not close the host again.
        /// </summary>
        public void Stop()
        {
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            workItemController.StopAll();
        }
        #endregion
    }
}
