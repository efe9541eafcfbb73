/*
 * Serves a monitor agent's HTTP API that reads Windows performance counters on machines listed in
 * an XML settings document and reports each counter as a status-coded resource. Source takes the
 * request URL, finds the matching Source nodes in the settings XML and walks their Machine,
 * Category and Counter nodes into applications, categories and resources. It samples each counter
 * and grades it against that counter's Stable, Error and optional Warning rules. Configuration,
 * export, save and import share one cached RemoteConfiguration built from the environment setting
 * and the settings file. Saving rewrites the file and the app setting, then drops the cache entry
 * so the next read rebuilds it.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.Helpers;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.MonitorAgent.PerformanceCounter.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml;
using VALRITO.Libraries.Api.Extentions;

namespace CYNOVIK.MonitorAgent.PerformanceCounter
{
    public class ServiceApi : CYNOVIK.Libraries.Service.Contracts.ServiceApiBase, IMonitorAgentService
    {
        #region "Constructors"

        /// <summary>
        /// Form schema for the configuration page: a required text field for Environment and a
        /// required 20-row codemirror field for Settings; values is null here because the values
        /// are carried separately in RemoteConfiguration.Settings.
        /// </summary>
        private const string _schemaJson = "{\"values\":null,\"schema\":[{\"property\":\"Environment\",\"type\":\"text\",\"placeholder\":\"\",\"attr\":{\"required\":true,\"ngFocus\":\"\"},\"description\":\"The type of target environment (For example Test/Prod/QA)\",\"msgs\":{\"required\":\"Environment is required\"}},{\"property\":\"Settings\",\"type\":\"codemirror\",\"rows\":20,\"placeholder\":\"\",\"description\":\"Settings for the Performance Counter Monitor Agent\",\"attr\":{\"required\":true,\"ngFocus\":\"\"},\"msgs\":{\"required\":\"Settings is required\"}}]}";

        /// <summary>
        /// A fresh GUID per ServiceApi instance, so the cached configuration is never shared
        /// between instances; SaveConfiguration removes this key so the cached configuration is
        /// rebuilt on the next read.
        /// </summary>
        private string _configurationCacheKey;
        private string _sourceCacheKey;
        /// <summary>
        /// The same settings object the base class receives; SaveToAppConfig changes its
        /// Environment in place, so later Source and configuration calls see the new value.
        /// </summary>
        VALRITO.Libraries.Service.Contracts.IServiceSettings _settings;

        public ServiceApi(string version, ref CYNOVIK.Libraries.Model.Api.v2.ApiConnection apiConnection, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = settings;
            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
        }

        #endregion

        #region "Interface implementations"

        #region GET Source

        public Source Source()
        {
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }

            // The last path segment is the operation name and is dropped; the remaining segments,
            // joined and trimmed of slashes, become the URL looked up in the settings XML. For
            // example, /Api/Source gives segments "/", "Api/", "Source", then "/Api/", then "Api".
            Uri uri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
            String url = String.Empty;
            for (int i = 0; i < uri.Segments.Length - 1; i++) { url += uri.Segments[i]; }

            string trimmedUrl = url.Trim("/".ToCharArray());

            LogDebug(string.Format("IM Monitor Agent - Performance Counter: Getting Source Information (URL:{0})", trimmedUrl));

            LogDebug(string.Format("IM Monitor Agent - Performance Counter: Initializing settings."));

            Source source = new Source();
            source.Environment = _settings.Environment;
            source.Version = _version;
            source.Server = System.Environment.MachineName;

            List<Category> categories = new List<Category>();
            List<Application> applications = new List<Application>();
            List<Resource> resources = new List<Resource>();

            // Any failure while loading or walking the XML is logged and swallowed, and the source
            // is still returned with whatever was set before the failure; the three lists are only
            // attached to it after the whole walk succeeds.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(GenerateStreamFromString(ReadFromSettingsFile()));

                // Only Source elements whose URL attribute equals the trimmed request path are
                // used; if none match, the loops do nothing and the source carries three empty
                // lists.
                string xPathSourceQuery = string.Format("//PerformanceCounters/Source[@URL=\"{0}\"]", trimmedUrl);
                LogDebug(string.Format("IM Monitor Agent - Performance Counter: Getting source with xpath '{0}'.", xPathSourceQuery));

                XmlNodeList sourceNodes = xmlDocument.SelectNodes(xPathSourceQuery);

                LogDebug(string.Format("IM Monitor Agent - Performance Counter: {0} sources found in settings.", sourceNodes.Count));

                foreach (var sourceNode in sourceNodes)
                {
                    XmlNodeList machineNodes = ((XmlNode)sourceNode).SelectNodes("Machine");
                    // Application ids restart at 1 for each matching Source node, so they are
                    // unique only within one Source node.
                    int applicationId = 1;

                    LogDebug(string.Format("IM Monitor Agent - Performance Counter: {0} machines found in settings.", machineNodes.Count));

                    foreach (XmlNode machineNode in machineNodes)
                    {
                        LogDebug(string.Format("MachineName: {0}", machineNode.Attributes["Name"].Value));

                        // The Name attribute is required here: a Machine without one throws and is
                        // handled by the outer catch, which ends the whole walk.
                        Application application = new Application()
                        {
                            ApplicationId = applicationId,
                            Name = machineNode.Attributes["Name"].Value,
                            Description = machineNode.Attributes["Description"] == null || string.IsNullOrEmpty(machineNode.Attributes["Description"].Value) ? "" : machineNode.Attributes["Description"].Value
                        };
                        applications.Add(application);

                        XmlNodeList categoryNodes = machineNode.SelectNodes("Category");
                        // Category ids restart at 1 for each machine, so a category is identified
                        // only together with its application id, which is why each resource
                        // carries both.
                        int categoryId = 1;

                        LogDebug(string.Format("IM Monitor Agent - Performance Counter: {0} categories found in settings.", categoryNodes.Count));

                        foreach (XmlNode categoryNode in categoryNodes)
                        {
                            LogDebug(string.Format("Category: {0}", categoryNode.Attributes["Name"].Value));

                            Category category = new Category()
                            {
                                CategoryId = categoryId,
                                Name = categoryNode.Attributes["Name"].Value,
                                Description = categoryNode.Attributes["Description"] == null || string.IsNullOrEmpty(categoryNode.Attributes["Description"].Value) ? "" : categoryNode.Attributes["Description"].Value
                            };
                            categories.Add(category);

                            foreach (XmlNode counterNode in categoryNode.SelectNodes("Counter"))
                            {
                                LogDebug(string.Format("Counter: {0}", counterNode.Attributes["Name"].Value));

                                string instanceName = "";
                                // A missing Instance attribute makes the attribute lookup return
                                // null, and the resulting exception is caught to mean "no
                                // instance".
                                try
                                {
                                    instanceName = counterNode.Attributes["Instance"].Value;
                                }
                                catch (Exception)
                                { instanceName = ""; }

                                Resource resource = new Resource();
                                // With an instance, the resource name joins counter and instance,
                                // for example "% Processor Time _Total"; without one it is just
                                // the counter name.
                                if (!string.IsNullOrWhiteSpace(instanceName))
                                {
                                    resource.Name = string.Format("{0} {1}", counterNode.Attributes["Name"].Value, counterNode.Attributes["Instance"].Value);
                                }
                                else
                                {
                                    resource.Name = counterNode.Attributes["Name"].Value;
                                }
                                resource.ApplicationId = applicationId;
                                resource.CategoryId = categoryId;
                                resource.Description = counterNode.Attributes["Description"] == null || string.IsNullOrEmpty(counterNode.Attributes["Description"].Value) ? "" : counterNode.Attributes["Description"].Value;
                                // Reading the counter and parsing its rules share one try, so an
                                // unreachable machine, an unknown counter or a missing Stable or
                                // Error attribute marks only this resource Critical, and the walk
                                // carries on.
                                try
                                {
                                    float performanceCounterValue = GetPerformanceCounter(application.Name, category.Name, counterNode.Attributes["Name"].Value, instanceName);
                                    string stable = counterNode.Attributes["Stable"].Value;
                                    string warning = "";
                                    try
                                    {
                                        // Warning is optional: if the attribute is missing, the
                                        // empty string stays and the warning rule is skipped
                                        // below.
                                        warning = counterNode.Attributes["Warning"].Value;
                                    }
                                    catch (Exception) { }
                                    string error = counterNode.Attributes["Error"].Value;

                                    // The rules are checked in a fixed order: Stable first, then
                                    // Error, then Warning, and Ok if none match. For example, with
                                    // Stable "lt 80", Error "gt 95" and Warning "gt 80", a value
                                    // of 90 fails Stable and Error, matches Warning, and is graded
                                    // Warning.
                                    if (GetComparisonResult(stable, performanceCounterValue))
                                        resource.StatusCode = ResourceStatusCode.Ok;
                                    else if (GetComparisonResult(error, performanceCounterValue))
                                        resource.StatusCode = ResourceStatusCode.Error;
                                    else if (!string.IsNullOrEmpty(warning) && GetComparisonResult(warning, performanceCounterValue))
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                    else
                                        resource.StatusCode = ResourceStatusCode.Ok;

                                    // The raw sampled value is kept as the log text, so the
                                    // reading is visible next to the status.
                                    resource.LogText = performanceCounterValue.ToString();

                                }
                                catch (Exception ex)
                                {
                                    string errorMessage = string.Format("Error: {0} - Info: Machine '{1}', Category '{2}', CounterName '{3}', InstanceName '{4}'", ex.Message, application.Name, category.Name, counterNode.Attributes["Name"].Value, instanceName);
                                    LogError(errorMessage, ex);
                                    resource.StatusCode = ResourceStatusCode.Critical;
                                    resource.LogText = errorMessage;
                                }

                                resources.Add(resource);
                            }

                            categoryId++;
                        }
                        applicationId++;
                    }
                }

                source.Categories = categories;
                source.Applications = applications;
                source.Resources = resources;
            }
            catch (Exception ex)
            {
                LogError("Exception", ex);
            }

            // Returned with an ETag even when the walk failed, so a broken settings file yields a
            // source without lists rather than an error response.
            return Source_Ok_WithEtag(source);
        }

        #endregion

        #region GET/POST Configuration

        /// <summary>
        /// Gets the schema and configuration for the configuration Web page(dynamically builds the 
        /// Web page based on the schema)
        /// </summary>
        public override ApiCollection Configuration()
        {
            // The authentication check sits inside the try, so any exception, including one from
            // that check or from reading the settings file, becomes a 500.
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch
            {
                return Response_InternalServerError("500", "Internal Server Error", "");
            }
        }

        /// <summary>
        /// Saves the fetched settings to the settings file
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <returns>
        /// returns the saved settings
        /// </returns>
        public override ApiCollection SaveConfiguration(string settings)
        {
            //{"Environment":"/Api","Settings":"..."}
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // The steps run in order: parse, write the settings file, update the app config,
                // then drop the cached configuration so the response below is rebuilt from the new
                // file rather than served from the cache. Invalid JSON throws in LoadSettings and
                // ends in a 500 before anything is written.
                SettingsModel settingsModel = LoadSettings(settings);
                //save settings
                WriteToSettingsFile(settingsModel.Settings);
                //save values to appconfig
                SaveToAppConfig(settingsModel);
                //remove cache
                Cache cache = new Cache();
                cache.Remove(_configurationCacheKey);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch
            {
                return Response_InternalServerError("500", "Internal Server Error", "");
            }
        }

        /// <summary>
        /// Saves to application config.
        /// </summary>
        /// <param name="settingsModel">The settings model.</param>
        private void SaveToAppConfig(SettingsModel settingsModel)
        {
            // The comparison is case-sensitive, so "prod" replacing "Prod" is still written; an
            // unchanged value skips the app-config write.
            if (string.Compare(_settings.Environment, settingsModel.Environment, false) != 0)
            {
                SetAppSetting("Environment", settingsModel.Environment);
                _settings.Environment = settingsModel.Environment;
            }
        }

        /// <summary>
        /// Loads the settings.
        /// </summary>
        /// <param name="jsonSettings">The json settings.</param>
        private SettingsModel LoadSettings(string jsonSettings)
        {
            SettingsModel settings = new SettingsModel();

            // SelectToken yields null for a property that is absent, so a missing Environment or
            // Settings becomes null rather than an error.
            JToken jsonRequest = JToken.Parse(jsonSettings);
            settings.Environment = (string)jsonRequest.SelectToken("Environment");
            settings.Settings = (string)jsonRequest.SelectToken("Settings");

            return settings;
        }

        /// <summary>
        /// The agent has no actions: an empty list for every filter.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            return Response_Ok_WithEtag(new Collection() { Version = _version, Items = new List<Item>() });
        }

        /// <summary>
        /// Exports the configuration ({Environment, Settings}) as one JSON string.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // The cached configuration always holds exactly one item, and its Settings is the
            // compact {Environment, Settings} JSON, which ImportConfiguration can pass back to
            // SaveConfiguration unchanged.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(((RemoteConfiguration)GetCollectionConfiguration().Items[0].Data).Settings));
        }

        /// <summary>
        /// Imports an exported configuration by saving it.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            return SaveConfiguration(settings);
        }

        #endregion

        #endregion

        #region "Helper functions"
        
        /// <summary>
        /// The rule is an operator word, one space, then a number, for example "gt 80": gt,
        /// gteq/eqgt, lt, lteq/eqlt and noeq are recognized, and any other first word means
        /// equality. A rule with no space throws on split[1], and a non-numeric threshold throws in
        /// float.Parse; in Source either case grades the counter Critical.
        /// </summary>
        private bool GetComparisonResult(string input, float value)
        {
            string[] split = input.Split(' ');
            if (split[0] == "gt")
            {
                return value > float.Parse(split[1]) ? true : false;
            }
            else if (split[0] == "gteq" || split[0] == "eqgt")
            {
                return value >= float.Parse(split[1]) ? true : false;
            }
            else if (split[0] == "lt")
            {
                return value < float.Parse(split[1]) ? true : false;
            }
            else if (split[0] == "lteq" || split[0] == "eqlt")
            {
                return value <= float.Parse(split[1]) ? true : false;
            }
            else if (split[0] == "noeq")
            {
                return value == float.Parse(split[1]) ? false : true;
            }
            else
            {
                return value == float.Parse(split[1]) ? true : false;
            }
        }

        /// <summary>
        /// Each reading blocks for about one second, so a Source call that samples ten counters
        /// takes at least ten seconds.
        /// </summary>
        private float GetPerformanceCounter(string machineName, string  category, string counterName, string instanceName)
        {
            float performanceCounterValue = 0;
            // A new counter is built and disposed for every reading. A rate or percentage counter's
            // first NextValue sample is always 0, so the value is the second sample, a second later.
            using (System.Diagnostics.PerformanceCounter performanceCounter = new System.Diagnostics.PerformanceCounter())
            {
                performanceCounter.MachineName = machineName;
                performanceCounter.CategoryName = category;
                performanceCounter.CounterName = counterName;
                performanceCounter.InstanceName = instanceName;
                performanceCounter.NextValue();
                System.Threading.Thread.Sleep(1000);
                performanceCounterValue = performanceCounter.NextValue();
            }

            return performanceCounterValue;
        }

        Collection GetCollectionConfiguration()
        {
            Cache cache = new Cache();
            // On a miss, whether first use, expiry after DefaultCacheTime or removal by
            // SaveConfiguration, the configuration is rebuilt from the current environment and a
            // fresh read of the settings file.
            RemoteConfiguration remoteConfiguration = (RemoteConfiguration)cache.Get(_configurationCacheKey);
            if (remoteConfiguration == null)
            {
                remoteConfiguration = new RemoteConfiguration();
                JObject settingsObject = JObject.FromObject(new SettingsModel()
                {
                    Environment = _settings.Environment,
                    Settings = ReadFromSettingsFile()
                });
                // Serialized without indentation so the whole {Environment, Settings} pair travels
                // as one JSON string.
                remoteConfiguration.Settings = settingsObject.ToString(Newtonsoft.Json.Formatting.None);
                remoteConfiguration.Schema = _schemaJson;
                cache.Add(_configurationCacheKey, remoteConfiguration, CachePriority.Default, _settings.DefaultCacheTime);
            }

            // A new collection is built on every call, but its single item wraps the cached
            // RemoteConfiguration object itself.
            Collection collection = new Collection()
            {
                Version = _version,
                Items = new List<Item>()
            };
            Item item = new Item();
            item.Data = remoteConfiguration;
            collection.Items.Add(item);

            return collection;
        }

        #endregion
    }
}
