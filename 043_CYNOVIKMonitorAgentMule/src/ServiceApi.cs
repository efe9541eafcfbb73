/*
 * Exposes a monitor-agent service API for Mule servers: it lists per-category actions, runs start,
 * stop, connect, disconnect and restart operations through MuleManagementHelper, and reads,
 * validates, saves, exports and imports the agent's configuration. Each public operation first
 * checks IsAuthenticated and returns an unauthorized response when that fails. Operation arguments
 * are URL-decoded and the target Mule is looked up by server name in the shared _settings. The
 * caller gets an ApiCollection whose single item holds a Title/Message object rendered with the
 * embedded "Execute" template. Saving configuration updates _settings, writes the settings file,
 * reloads the SourceManager and clears this instance's cached configuration, so the next read
 * rebuilds it from the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.Mustache;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using CYNOVIK.MonitorAgent.Mule.Contracts;
using CYNOVIK.MonitorAgent.Mule.Helpers;
using CYNOVIK.MonitorAgent.Mule.Models;
using CYNOVIK.MonitorAgent.Mule.Models.Settings;
using PCLWebUtility;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;

namespace CYNOVIK.MonitorAgent.Mule
{
    public class ServiceApi : ServiceApiBase, IMuleContract, IMonitorAgentService
    {
        #region Fields

        /// <summary>
        /// Cache key for the remote configuration, unique to this instance, so each ServiceApi
        /// caches and invalidates only its own entry.
        /// </summary>
        private readonly string _cacheKeyConfiguration;
        /// <summary>
        /// Supplies the monitored source and the settings used for server restarts, and is reloaded
        /// after every successful configuration save.
        /// </summary>
        private SourceManager _sourceManager;
        /// <summary>
        /// Holds the configured Mule servers used to resolve a target by name; SaveConfiguration
        /// replaces its Mules list through UpdateServiceSettingsFromModel.
        /// </summary>
        private ExtendedServiceSettings _settings;

        #endregion

        /// <summary>
        /// The settings object is passed by reference to the base class and also kept here. Core is
        /// the type handed to the base constructor.
        /// </summary>
        public ServiceApi(ref SourceManager sourceManager, string version, ref ApiConnection apiConnection, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            // A direct cast: any settings object that is not an ExtendedServiceSettings makes the
            // constructor throw InvalidCastException.
            _settings = (ExtendedServiceSettings)settings;
            _sourceManager = sourceManager;
            // A fresh GUID string means two instances never share a cached configuration entry.
            _cacheKeyConfiguration = Guid.NewGuid().ToString();
        }

        #region Actions

        /// <summary>
        /// Builds the action descriptors offered for one resource category. Only "Application",
        /// "End Point", "Connector" and "Server" produce actions; an empty filter or any other
        /// value returns an empty list.
        /// </summary>
        public static List<Action> GetActions(string filter = "")
        {
            var actions = new List<Action>();
            // These Field instances are shared. The same object is placed in the Fields list of
            // several actions, so changing one after creation would affect every action that holds
            // it.
            var resourceNameField = new Field
            {
                Name = "resourceName",
                FieldType = FieldType.Text,
                Description = "Name of the resource"
            };
            var categoryNameField = new Field
            {
                Name = "categoryName",
                FieldType = FieldType.Text,
                Description = "Name of the category"
            };
            var applicationNameField = new Field
            {
                Name = "applicationName",
                FieldType = FieldType.Text,
                Description = "Name of the application"
            };
            var endPointNameField = new Field
            {
                Name = "endPointName",
                FieldType = FieldType.Text,
                Description = "Name of the end point"
            };
            var generalFields = new List<Field>
            {
                resourceNameField,
                categoryNameField,
                applicationNameField
            };

            // The match is exact and case-sensitive, so for example "application" falls through
            // and yields no actions.
            switch (filter)
            {
                // Get actions for application.
                case "Application":
                    // Each action is added with an empty Fields list first; the following
                    // FirstOrDefault looks it up by Name and appends its input fields.
                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("82DDBF0B-7309-445B-A1A5-0604248E7B7F"),
                        DisplayName = "Start",
                        Name = "StartMuleApplication",
                        Description = "Start the Mule application",
                        Method = "POST",
                        Fields = new List<Field>()
                    });
                    // FirstOrDefault finds the action just added, so it is never null here; a
                    // mistyped Name string would make this line throw NullReferenceException.
                    actions.FirstOrDefault(o => o.Name == "StartMuleApplication").Fields.AddRange(new Field[]
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    });
                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("C1F9FFB9-7309-403F-AC53-47A79A0FD5A0"),
                        DisplayName = "Stop",
                        Name = "StopMuleApplication",
                        Description = "Stop the Mule application",
                        Method = "POST",
                        Fields = new List<Field>()
                    });
                    actions.FirstOrDefault(o => o.Name == "StopMuleApplication").Fields.AddRange(new Field[]
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    });
                    break;

                // Get actions for end points.
                case "End Point":
                    // End point actions take an extra endPointName field in addition to the three
                    // general fields.
                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("82DDBF0B-7309-1234-A1A5-0604248E7B7F"),
                        DisplayName = "Connect",
                        Name = "ConnectMuleEndPoint",
                        Description = "Connect to the Mule end point",
                        Method = "POST",
                        Fields = new List<Field>()
                    });
                    // Connect and disconnect are each given four input fields: resource, category,
                    // application and end point name.
                    actions.FirstOrDefault(o => o.Name == "ConnectMuleEndPoint").Fields.AddRange(new Field[]
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField,
                        endPointNameField
                    });
                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("82DDBF0B-7309-5678-A1A5-0604248E7B7F"),
                        DisplayName = "Disconnect",
                        Name = "DisconnectMuleEndPoint",
                        Description = "Disconnect from the Mule end point",
                        Method = "POST",
                        Fields = new List<Field>()
                    });
                    actions.FirstOrDefault(o => o.Name == "DisconnectMuleEndPoint").Fields.AddRange(new Field[]
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField,
                        endPointNameField
                    });
                    break;

                // Get actions for connectors.
                case "Connector":
                    // Connector actions set their Fields list directly in the initializer rather
                    // than filling it afterwards.
                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("82DDBF0B-7309-9999-A1A5-0604248E7B7F"),
                        DisplayName = "Start",
                        Name = "StartMuleConnector",
                        Description = "Start the Mule connector",
                        Method = "POST",
                        Fields = new List<Field>
                        {
                            resourceNameField,
                            categoryNameField,
                            applicationNameField
                        }
                    });

                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("82DDBF0B-7309-9990-A1A5-0604248E7B7F"),
                        DisplayName = "Stop",
                        Name = "StopMuleConnector",
                        Description = "Stop the Mule connector",
                        Method = "POST",
                        Fields = new List<Field>
                        {
                            resourceNameField,
                            categoryNameField,
                            applicationNameField
                        }
                    });
                    break;

                // Get actions for servers.
                case "Server":
                    // The restart action uses the same three general fields. RestartMuleServer
                    // reads the server name from resourceName.
                    actions.Add(new Action
                    {
                        ActionId = Guid.Parse("82DDBF0B-7309-AABB-A1A5-0604248E7B7F"),
                        DisplayName = "Restart",
                        Name = "RestartMuleServer",
                        Description = "Restart of the Mule Server",
                        Method = "POST",
                        Fields = new List<Field>
                        {
                            resourceNameField,
                            categoryNameField,
                            applicationNameField
                        }
                    });
                    break;
            }

            // The list is new on each call, so callers may change it freely.
            return actions;
        }

        /// <summary>
        ///     Start the application.
        /// </summary>
        /// <param name="resourceName">The name of the resource.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection StartMuleApplication(string resourceName, string categoryName, string applicationName)
        {
            // Authentication is checked before any argument handling or server call, so an
            // unauthenticated request never reaches the Mule server.
            if (!IsAuthenticated())
                return Response_Unauthorized();
            // Decodes all three arguments in place; a null argument becomes an empty string
            // instead of failing here.
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var collection = new Collection
            {
                Items = new List<Item>()
            };

            // The Mule application name and the server name are both taken from the single
            // applicationName argument by the helper.
            var muleApplicationName = MuleManagementHelper.GetApplicatioName(applicationName);
            var serverName = MuleManagementHelper.GetServerName(applicationName);
            // Settings entries are matched to the server name case-insensitively. SingleOrDefault
            // throws InvalidOperationException if more than one entry matches, and yields null if
            // none does.
            var mule = _settings.Mules.SingleOrDefault(m => Strings.Compare(m.Name, serverName, true));
            // A new helper is built for each request around the selected Mule entry, using
            // Guid.Empty as its first argument.
            var mgtHelper = new MuleManagementHelper(Guid.Empty, mule);
            mgtHelper.StartApplication(muleApplicationName);

            // The success message is carried in an Error object because the Execute template
            // renders Title and Message. If the helper call above throws, this point is never
            // reached and the exception leaves the method.
            var error = new Error();
            error.Title = "Success";
            error.Message = string.Format("The Mule application '{0}' is now started", muleApplicationName);

            collection.Items.Add(new Item
            {
                Data = error
            });

            // The result is marked for display with the embedded Execute.html template.
            collection.Template = GetTemplate("Execute");

            return Response_Ok(collection);
        }

        /// <summary>
        ///     Stop the application.
        /// </summary>
        /// <param name="resourceName">The name of the resource.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection StopMuleApplication(string resourceName, string categoryName, string applicationName)
        {
            // Follows the same sequence as StartMuleApplication: check authentication, decode
            // arguments, resolve the server, call the helper, then return a success item.
            if (!IsAuthenticated())
                return Response_Unauthorized();
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var collection = new Collection
            {
                Items = new List<Item>()
            };

            var muleApplicationName = MuleManagementHelper.GetApplicatioName(applicationName);
            var serverName = MuleManagementHelper.GetServerName(applicationName);
            // Same case-insensitive lookup as in the start path. A duplicate match throws; no
            // match gives null.
            var mule = _settings.Mules.SingleOrDefault(m => Strings.Compare(m.Name, serverName, true));
            var mgtHelper = new MuleManagementHelper(Guid.Empty, mule);
            // Stops the application named by the decoded applicationName on the resolved server.
            mgtHelper.StopApplication(muleApplicationName);


            var error = new Error();
            error.Title = "Success";
            error.Message = string.Format("The Mule application '{0}' is now stopped", muleApplicationName);

            collection.Items.Add(new Item
            {
                Data = error
            });

            collection.Template = GetTemplate("Execute");

            return Response_Ok(collection);
        }

        public ApiCollection Details(string resourceName, string categoryName, string application)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Connect a given end point.
        /// </summary>
        /// <param name="resourceName">The name of the resource.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection ConnectMuleEndPoint(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var collection = new Collection
            {
                Items = new List<Item>()
            };

            // The server and application are both derived from applicationName. The decoded
            // resourceName is then passed on as the second argument to the helper.
            var muleApplicationName = MuleManagementHelper.GetApplicatioName(applicationName);
            var serverName = MuleManagementHelper.GetServerName(applicationName);
            var mule = _settings.Mules.SingleOrDefault(m => Strings.Compare(m.Name, serverName, true));
            var mgtHelper = new MuleManagementHelper(Guid.Empty, mule);
            // The helper receives the Mule application name and the decoded resourceName, which
            // identifies what to connect.
            mgtHelper.ConnectEndPoint(muleApplicationName, resourceName);

            var error = new Error();
            error.Title = "Success";
            // The message names the Mule application, not the resource that was connected.
            error.Message = string.Format("The Mule application '{0}' is now connected", muleApplicationName);

            collection.Items.Add(new Item
            {
                Data = error
            });

            collection.Template = GetTemplate("Execute");

            return Response_Ok(collection);
        }

        /// <summary>
        ///     Disconnect a given end point.
        /// </summary>
        /// <param name="resourceName">The name of the resource.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection DisconnectMuleEndPoint(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            // Decoding happens before the names are split, so encoded characters such as %20 are
            // already spaces when the helper parses them.
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var collection = new Collection
            {
                Items = new List<Item>()
            };

            var muleApplicationName = MuleManagementHelper.GetApplicatioName(applicationName);
            var serverName = MuleManagementHelper.GetServerName(applicationName);

            var mule = _settings.Mules.SingleOrDefault(m => Strings.Compare(m.Name, serverName, true));
            var mgtHelper = new MuleManagementHelper(Guid.Empty, mule);
            // The disconnect mirrors the connect call, with the same two arguments.
            mgtHelper.DisconnectEndPoint(muleApplicationName, resourceName);

            var error = new Error();
            error.Title = "Success";
            error.Message = string.Format("The Mule application '{0}' is now disconnected", muleApplicationName);

            collection.Items.Add(new Item
            {
                Data = error
            });

            collection.Template = GetTemplate("Execute");

            return Response_Ok(collection);
        }

        /// <summary>
        ///     Start the connector.
        /// </summary>
        /// <param name="resourceName">The name of the resource.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection StartMuleConnector(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var collection = new Collection
            {
                Items = new List<Item>()
            };

            // For connectors, the application and server come from applicationName and the
            // connector comes from resourceName.
            var muleApplicationName = MuleManagementHelper.GetApplicatioName(applicationName);
            var serverName = MuleManagementHelper.GetServerName(applicationName);
            var mule = _settings.Mules.SingleOrDefault(m => Strings.Compare(m.Name, serverName, true));
            var mgtHelper = new MuleManagementHelper(Guid.Empty, mule);
            mgtHelper.StartConnector(muleApplicationName, resourceName);

            var error = new Error();
            error.Title = "Success";
            // Unlike the application actions, the success message names the connector, that is the
            // decoded resourceName.
            error.Message = string.Format("The Mule connector '{0}' is now started", resourceName);

            collection.Items.Add(new Item
            {
                Data = error
            });

            collection.Template = GetTemplate("Execute");

            return Response_Ok(collection);
        }

        /// <summary>
        ///     Stop the connector.
        /// </summary>
        /// <param name="resourceName">The name of the resource.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="applicationName">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection StopMuleConnector(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var collection = new Collection
            {
                Items = new List<Item>()
            };

            var muleApplicationName = MuleManagementHelper.GetApplicatioName(applicationName);
            var serverName = MuleManagementHelper.GetServerName(applicationName);
            var mule = _settings.Mules.SingleOrDefault(m => Strings.Compare(m.Name, serverName, true));
            var mgtHelper = new MuleManagementHelper(Guid.Empty, mule);
            // Stops the connector named by resourceName inside the derived Mule application.
            mgtHelper.StopConnector(muleApplicationName, resourceName);

            var error = new Error();
            error.Title = "Success";
            // The message names the stopped connector, matching StartMuleConnector.
            error.Message = string.Format("The Mule connector '{0}' is now stopped", resourceName);

            collection.Items.Add(new Item
            {
                Data = error
            });

            collection.Template = GetTemplate("Execute");

            return Response_Ok(collection);
        }

        /// <summary>
        ///     Restart the Mule Server.
        /// </summary>
        /// <param name="resourceName">The name of the server.</param>
        /// <param name="categoryName">The name of the category.</param>
        /// <param name="application">The name of the application.</param>
        /// <returns></returns>
        public ApiCollection RestartMuleServer(string resourceName, string categoryName, string application)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            var collection = new Collection
            {
                Items = new List<Item>()
            };

            // resourceName is passed as the server name together with the SourceManager's
            // settings. This method does not URL-decode its arguments and does not look anything
            // up in _settings.
            MuleManagementHelper.RestartServer(resourceName, _sourceManager._settings);

            // The message says the restart is in progress, because the method returns once
            // RestartServer returns.
            var error = new Error
            {
                Title = "Success",
                Message = string.Format("The Mule Server '{0}' is now being restarted", resourceName)
            };
            collection.Items.Add(new Item {Data = error});
            collection.Template = GetTemplate("Execute");
            return Response_Ok(collection);
        }

        /// <summary>
        ///     Get an embedded resource as a hypertext-template.
        /// </summary>
        /// <param name="name">The name of the resource.</param>
        /// <returns></returns>
        private static Template GetTemplate(string name)
        {
            // The resource name is built from the template name. For example, "Execute" gives
            // "IM.MonitorAgent.Mule.Templates.Execute.html", looked up in the assembly that
            // contains ServiceApi.
            return EmbeddedResources.GetTemplate(string.Format("IM.MonitorAgent.Mule.Templates.{0}.html", name),
                Assembly.GetAssembly(typeof (ServiceApi)));
        }

        private ApiCollection ValidateArgsAndConnection(string resourceName, string categoryName,
            string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            applicationName = WebUtility.UrlDecode(applicationName ?? "");
            resourceName = WebUtility.UrlDecode(resourceName ?? "");

            if (string.IsNullOrWhiteSpace(resourceName))
                return Response_BadRequest("-1", "Argument for 'resourceName' is missing.",
                    "The name of the resource must be provided.", null);
            if (string.IsNullOrWhiteSpace(applicationName))
                return Response_BadRequest("-1", "Argument for 'applicationName' is missing.",
                    "The name of the application must be provided.", null);
            return null;
        }

        /// <summary>
        /// Decodes the three arguments in place through UrlEncodedToString, so the caller's local
        /// variables hold the decoded values afterwards.
        /// </summary>
        private void StandardUrlEncoded(ref string resourceName, ref string categoryName, ref string applicationName)
        {
            resourceName = UrlEncodedToString(resourceName);
            categoryName = UrlEncodedToString(categoryName);
            applicationName = UrlEncodedToString(applicationName);
        }

        /// <summary>
        /// Turns a URL-encoded argument into plain text, for example "my%20app" becomes "my app".
        /// </summary>
        internal static string UrlEncodedToString(string encodedString)
        {
            // A null argument becomes an empty string, so later code never receives null from this
            // path.
            if (encodedString == null)
                return string.Empty;

            return WebUtility.UrlDecode(encodedString);
        }

        #endregion

        #region Interface implementations

        /// <summary>
        /// Returns the source description built by the SourceManager, with an ETag, or an
        /// unauthorized source result.
        /// </summary>
        public Libraries.Contracts.DataContracts.Source Source()
        {
            if (!IsAuthenticated())
                return Source_Unauthorized();
            return Source_Ok_WithEtag(_sourceManager.GetSource());
        }

        /// <summary>
        /// Wraps each action for the requested category as one item of a collection stamped with
        /// the service version; an unmatched filter gives an empty Items list.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();
            var collection = new Collection
            {
                Version = _version,
                Items = new List<Item>()
            };

            // GetActions builds new objects on every call, so each response carries its own action
            // instances.
            foreach (var action in GetActions(filter))
            {
                var item = new Item {Data = action};
                collection.Items.Add(item);
            }

            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Merges the posted settings model into the live settings. Debug output and environment
        /// are copied directly, and the Mule list is brought in line with the model. For example,
        /// stored {A@x, B@y} and model {B@y, C@z} end as {B@y, C@z}: A is removed, B is updated and
        /// C is added.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref ExtendedServiceSettings settings,
            SettingsModel settingsModel)
        {
            settings.EnableDebugOutput = settingsModel.Debug;
            settings.Environment = settingsModel.Environment;

            var muleComparer = new MuleConfigComparer();

            // A null Mules list in the model clears all configured Mules, as handled in the else
            // branch; an empty list removes them all through the filter.
            if (settingsModel.Mules != null)
            {
                // Delete machines not present in model
                settings.Mules = settings.Mules.Where(
                    s => settingsModel.Mules.Any(m => muleComparer.Equals(new MuleConfig
                    {
                        Name = s.Name,
                        Address = s.Address
                    }, m))).ToList();

                // After the filter, every remaining entry has a match in the model, so this loop
                // only updates those entries or appends the missing ones.
                foreach (var mule in settingsModel.Mules)
                {
                    // SingleOrDefault throws if two stored entries are equal under
                    // MuleConfigComparer. IsValideConfiguration rejects such duplicates in the
                    // model before this method runs during a save.
                    var machineSetting = settings.Mules.SingleOrDefault(
                        s => muleComparer.Equals(new MuleConfig
                        {
                            Name = s.Name,
                            Address = s.Address
                        }, mule));

                    // On a match, the stored Name and Address are replaced with the model's
                    // values, so the model's form of them is kept.
                    if (machineSetting != null)
                    {

                        machineSetting.Name = mule.Name;
                        machineSetting.Address = mule.Address;
                        // PollingInterval is not taken from the model. Both existing and new
                        // entries are set to 15 on every save.
                        machineSetting.PollingInterval = 15;

                    }
                    else
                    {
                        machineSetting = new MuleObject();
                        machineSetting.Name = mule.Name;
                        machineSetting.Address = mule.Address;
                        machineSetting.PollingInterval = 15;

                        settings.Mules.Add(machineSetting);
                    }
                }
            }
            else
            {
                // No Mules in the model means no servers stay configured.
                settings.Mules = new List<MuleObject>();
            }
        }

        /// <summary>
        /// Returns the cached or freshly built configuration with an ETag. Any exception, such as a
        /// missing or unreadable settings file, becomes a 500 response carrying the exception
        /// message.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();
                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception exception)
            {
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }
        /// <summary>
        /// Saving runs in this order: parse, validate, update the in-memory settings, write the
        /// file, reload the SourceManager, drop the cache entry, then return the configuration
        /// reread from the file.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();
                // Malformed JSON makes the deserializer throw; the catch below turns that into a
                // 500 response.
                var settingsModel = LoadSettings(settings);

                List<Error> errors;
                // Validation runs before anything changes, so rejected input leaves the settings,
                // the file and the cache untouched.
                if (!IsValideConfiguration(settingsModel, out errors))
                {
                    return Response_BadRequest("", "Configuration error", "The configuration contains errors and was not saved, update the configuration and retry save operation.", errors);
                }
                // _settings is passed by reference, so its Mules list may be replaced with a new
                // list here.
                UpdateServiceSettingsFromModel(ref _settings, settingsModel);

                // The posted model is written to the settings file as received, not the merged
                // _settings, so PollingInterval does not come from this write.
                WriteToSettingsFileJson(settingsModel);
                // The SourceManager is reloaded after the file is written so it sees the new
                // settings.
                _sourceManager.Reload();

                // Removing this instance's key forces GetCollectionConfiguration below to reread
                // the file just written.
                var cache = new Cache();
                cache.Remove(_cacheKeyConfiguration);

                // The response is built from the file that was just saved, not from the request
                // body.
                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception exception)
            {
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }

        /// <summary>
        /// Reports one error per group of Mules that MuleConfigComparer treats as equal. For
        /// example, entries [A@x, A@x, B@y] yield one error for A@x and a result of false.
        /// </summary>
        private bool IsValideConfiguration(SettingsModel settingsModel, out List<Error> errors)
        {
            errors = new List<Error>();

            // A model with no Mules list is valid, and errors stays empty.
            if (settingsModel.Mules == null)
                return true;

            var machineComparer = new MuleConfigComparer();
            // Grouping uses the same comparer as the merge, so duplicates are defined the same way
            // in validation and in update.
            var duplicateGroups = settingsModel.Mules.GroupBy(ws => ws, machineComparer).Where(wsg => wsg.Count() > 1);
            // All duplicate groups are reported at once, so the caller can correct every conflict
            // in a single retry.
            if (duplicateGroups.Count() > 0)
            {
                foreach (var group in duplicateGroups)
                {
                    var machine = @group.Key;
                    errors.Add(new Error
                    {
                        Title = "Name and Address must be unique",
                        Message =
                            string.Format(
                                "Mules are unique by Name and Address there are one or more Mules with Name: '{0}' and Address: '{1}'.",
                                machine.Name, machine.Address),
                    });
                }

                return false;
            }
            return true;
        }

        /// <summary>
        /// Deserializes the posted JSON into a SettingsModel with default Newtonsoft settings;
        /// malformed input throws JsonException.
        /// </summary>
        public static SettingsModel LoadSettings(string jsonSettings)
        {
            var settings = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
            return settings;
        }

        /// <summary>
        /// Uses a read-through cache. On a miss it reads the settings file, serializes it as
        /// compact JSON, adds the schema, and stores the result under this instance's key for
        /// DefaultCacheTime.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();
            // The cast gives null on a cache miss, which triggers the rebuild below.
            var config = (RemoteConfiguration)cache.Get(_cacheKeyConfiguration);

            if (config == null)
            {
                config = new RemoteConfiguration();
                var settings = ReadFromSettingsFileJson<SettingsModel>();
                var jsonSettings = JObject.FromObject(settings);
                config.Settings = jsonSettings.ToString(Newtonsoft.Json.Formatting.None);

                config.Schema = RemoteConfigSchemaJsonHelper.GetSchema();
                // The cached object holds both the settings JSON and the schema, so later reads do
                // no file access until the entry expires or a save removes it.
                cache.Add(_cacheKeyConfiguration, config, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(config);
        }

        /// <summary>
        /// Reads the settings file directly and bypasses the cache, returning indented JSON for
        /// export; failures are logged and returned as 500.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();
                // ReadFromSettingsFileJson is called on each export, so the result reflects the
                // file as it is now.
                var settings = ReadFromSettingsFileJson<SettingsModel>();
                var jsonSettings = JObject.FromObject(settings);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(jsonSettings.ToString(Newtonsoft.Json.Formatting.Indented)));
            }
            catch (Exception exception)
            {
                LogError("Failed to get export configuration", exception);
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }

        /// <summary>
        /// Import goes through SaveConfiguration, so the same validation, file write, reload and
        /// cache invalidation apply. On success it returns the saved file as indented JSON.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();
                // SaveConfiguration repeats the authentication check and turns its own exceptions
                // into error responses, so failures arrive here as a returned response rather than
                // as an exception.
                var saved = SaveConfiguration(settings);
                // A bad request, internal error or unauthorized result from the save is passed
                // back to the caller unchanged.
                if (saved.Collection.Error != null)
                    return saved;
                // The file is reread after saving, so the returned JSON shows what was actually
                // stored.
                var localSettings = ReadFromSettingsFileJson<SettingsModel>();
                var jsonSettings = JObject.FromObject(localSettings);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(jsonSettings.ToString(Newtonsoft.Json.Formatting.Indented)));
            }
            catch (Exception exception)
            {
                LogError("Failed to get import configuration", exception);
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }

        public ApiCollection Metrics(string filter = "")
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
