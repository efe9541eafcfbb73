using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

using System.ServiceModel.Activation;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using VALRITO.Models.Generic.Mustache.ViewModels;
using CYNOVIK.Libraries.ServiceApi;

using CYNOVIK.MonitorAgent.SQL.Helpers;
using CYNOVIK.MonitorAgent.SQL.Models;
using CYNOVIK.MonitorAgent.SQL.Models.Settings;
using CYNOVIK.MonitorAgent.SQL.Models.ViewModels;
using SettingsConnection = CYNOVIK.MonitorAgent.SQL.Models.Settings.Connection;
using VALRITO.Libraries.Common.Assemblies;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;

namespace CYNOVIK.MonitorAgent.SQL
{
    /// <summary>
    /// The API controller for the application. It handles the response for all requests from the remote server.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class ServiceApi : ServiceApiBase, CYNOVIK.MonitorAgent.SQL.Contracts.ISQLContract
    {

        /// <summary>
        /// Cache key for the RemoteConfiguration built by GetCollectionConfiguration.
        /// SaveSettingsAndClearCache removes the entry under this key. A new value is made for
        /// every ServiceApi instance, so an entry is found again only through the instance that
        /// stored it.
        /// </summary>
        private string _configurationCacheKey;
        private string _sourceCacheKey;
        /// <summary>
        /// Service settings shared with the helpers: SqlSourceHelper and AzureSqlDatabaseHelper
        /// receive this field by ref. UpdateServiceSettingsFromModel writes the debug flag,
        /// environment and culture into the same object.
        /// </summary>
        private VALRITO.Libraries.Service.Contracts.IServiceSettings _settings;

        #region ApiCollection

        /// <summary>
        /// Instantiate the Api Controller
        /// </summary>
        /// <param name="version">The version of the Collection API</param>
        /// <param name="apiConnection">The API connection class used to authenticate requests</param>
        /// <param name="currentUser">The current user</param>
        /// <param name="settings">The settings that apply for this service.</param>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            // Keeps the settings object from the host so that helpers created later in any request
            // work with the same settings.
            _settings = settings;
            // A fresh GUID string per instance; the key only has to match between the cache add in
            // GetCollectionConfiguration and the remove in SaveSettingsAndClearCache.
            _configurationCacheKey = Guid.NewGuid().ToString(); //It is ok to use a random key.
            _sourceCacheKey = Guid.NewGuid().ToString(); //It is ok to use a random key.
        }

        /// <summary>
        /// Creates a list of all resources monitored by the service.
        /// </summary>
        /// <returns>The Api resource to return to the client.</returns>
        public CYNOVIK.Libraries.Contracts.DataContracts.Source Source()
        {
            // Unauthenticated callers get the source-specific unauthorized reply before any
            // settings file or database is touched.
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }

            // The SQL Server helper adds its resources straight into this object's Resources list,
            // while the Azure helper returns lists that are collected separately in resources
            // below.
            CYNOVIK.Libraries.Contracts.DataContracts.Source iceSource = new CYNOVIK.Libraries.Contracts.DataContracts.Source();

            // Collects the Azure resources. Further down the SQL Server resources are appended
            // after them, so the reply lists Azure resources first.
            List<Resource> resources = new List<Resource>();
            try
            {
                // The file is read on every call and passed through LoadSettings, so an older file
                // is raised to version 1.2 and null lists become empty ones here. These
                // corrections are only in memory and are not written back by this method.
                var settingsModel = LoadSettings(ServiceApiBase.ReadFromSettingsFile());
                iceSource.Applications = settingsModel.Applications;
                // The category list is built by the helper regardless of which checks are enabled.
                iceSource.Categories = CategoriesHelper.CreateCategories();
                var sourceHelper = new SqlSourceHelper(ref _settings);

                // Statements and the instance check run for every configured connection. Jobs,
                // backups, size checks and SSIS run only where the connection has that section
                // enabled. A connection with everything disabled still yields its statement and
                // instance resources.
                foreach (var connection in settingsModel.Connections)
                {
                    // Statements come first, so if this query throws, the later checks for the
                    // same connection and all remaining connections are skipped and the catch
                    // below answers.
                    sourceHelper.SQLStatements(iceSource, connection);
                    if (connection.Job.Enabled)
                    {
                        sourceHelper.Jobs(iceSource, connection);
                    }
                    if (connection.Backup.Enabled)
                    {
                        sourceHelper.Backups(iceSource, connection);
                    }
                    if (connection.SizeCheck.Enabled)
                    {
                        sourceHelper.SizeChecks(iceSource, connection);
                    }
                    if (connection.SSIS.Enabled)
                    {
                        sourceHelper.SSIS(iceSource, connection);
                    }
                    // The instance resource is added after the optional checks for the connection.
                    sourceHelper.Instance(iceSource, connection);
                }

                // Azure databases are handled only after every SQL Server connection has been
                // processed; any exception above leaves them out.
                var azureSqlHelper = new AzureSqlDatabaseHelper(ref _settings);
                foreach (var database in settingsModel.AzureSqlDatabases)
                {
                    // Each Azure database contributes its statement results; its size checks are
                    // added only when that database's SizeCheck is enabled.
                    resources.AddRange(azureSqlHelper.SQLStatements(database));
                    if (database.SizeCheck.Enabled)
                    {
                        resources.AddRange(azureSqlHelper.SizeChecks(database));
                    }
                }

                // Ordering step: the SQL Server resources already held in iceSource are added
                // after the Azure ones, and the merged list replaces iceSource.Resources. For
                // example, two Azure resources and three SQL Server resources come out as A1, A2,
                // S1, S2, S3.
                resources.AddRange(iceSource.Resources);
                iceSource.Resources = resources;
                // The reply carries an ETag, so a client can tell whether the resource list
                // changed between polls.
                return Source_Ok_WithEtag(iceSource);
            }
            catch (Exception ex)
            {
                // A failure is reported as an extra resource with Error status inside a normal OK
                // reply, next to the SQL Server resources already gathered. Azure resources still
                // waiting in the local list are not part of this reply. LogText joins the
                // exception message with the source's text form, and Description holds the full
                // exception text.
                iceSource.Resources.Add(new Resource()
                {
                    Name = "Error occurred querying IM SQL Agent",
                    LogText = ex.Message + "\r\n" + iceSource.ToString(),
                    Description = ex.ToString(),
                    StatusCode = ResourceStatusCode.Error
                });
                return Source_Ok_WithEtag(iceSource);
            }
        }

        /// <summary>
        /// Create a collection of the possible actions.
        /// </summary>
        /// <param name="filter">The selected resource name and category type</param>
        /// <returns>The actions.</returns>
        public override ApiCollection Actions(string filter = "")
        {
            // An empty or missing filter is left as it is and matches no case in GetActions, which
            // gives an empty action list. Otherwise the category name arrives URL-encoded and must
            // be decoded to match the case labels, for example SQL%20Jobs becomes SQL Jobs.
            if (!string.IsNullOrEmpty(filter))
                filter = PCLWebUtility.WebUtility.UrlDecode(filter);

            // Authentication is checked after decoding the filter; decoding touches no settings or
            // database, so the order has no effect on what an unauthenticated caller sees.
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // Each action becomes the data of its own item, in the order GetActions added them,
            // and the collection carries the API version of this instance.
            var collection = new Collection();
            collection.Version = _version;
            collection.Items = new List<Item>();
            foreach (var action in GetActions(filter))
            {
                var item = new Item();
                item.Data = action;
                collection.Items.Add(item);
            }

            return Response_Ok_WithEtag(collection);
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Gets the form for configuring the component.
        /// </summary>
        /// <returns>json form</returns>
        public override ApiCollection Configuration()
        {
            // Everything, including the authentication check, is inside the try, so any exception
            // is turned into an error reply with code 500 instead of escaping to the host.
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // The configuration may come from the cache; it is rebuilt from the settings file
                // only when the cached entry is missing.
                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                return Response_Exception(ex, "Error during configuration", "500");
            }
        }

        /// <summary>
        /// Save the settings for the component.
        /// </summary>
        /// <param name="settings">The json data to save.</param>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // The posted JSON goes through the same upgrades and defaults as the file, so a
                // posted 1.0 or 1.1 document is validated and stored as version 1.2 with empty
                // lists where it had none.
                var settingsModel = LoadSettings(settings);

                // Validation happens before anything is written; a rejected model leaves both the
                // file and the cache untouched.
                var response = settingsModel.IsValid();
                if (!response.Successful)
                {
                    // The validation's information text is returned to the client as the detail of
                    // the bad request.
                    return this.Response_BadRequest("400", "Error in configuration", response.Information);
                }

                // Writing and cache removal happen together, so the next configuration read sees
                // the new file instead of a stale cached copy.
                SaveSettingsAndClearCache(settingsModel);
                // The cache was just cleared, so this rebuilds the configuration from the freshly
                // written file. This reply carries no ETag, unlike Configuration.
                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                // Any exception during parsing, validation or writing returns the full exception
                // text as the detail of a 500 reply.
                return Response_InternalServerError("500", "Error while saving settings", ex.ToString());
            }
        }

        /// <summary>
        /// Save the IM SQL Agent settings and clear the configuration cache.
        /// </summary>
        /// <param name="settingsModel">The settings to save.</param>
        private void SaveSettingsAndClearCache(SettingsModel settingsModel)
        {
            // The local refers to the same settings object as the field. The call below takes it
            // by ref, so property writes reach the shared object, but a replacement of the
            // reference itself would stay in this local.
            var settings = this._settings;
            UpdateServiceSettingsFromModel(ref settings, settingsModel);
            // The model is written as JSON to the service's settings file; the next
            // ReadFromSettingsFile or ReadFromSettingsFileJson call sees these values.
            ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(settingsModel);

            //Remove the cached configuration.
            var cache = new Cache();
            // Removal comes after the write, so a configuration request that misses the cache
            // reloads from the updated file.
            cache.Remove(this._configurationCacheKey);
        }

        /// <summary>
        /// Copies the settings that take effect at run time into the service settings object: debug
        /// output, environment and culture. The culture needs the ExtendedServiceSettings type;
        /// with any other settings type the cast throws InvalidCastException after the first two
        /// properties have already been set.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings, SettingsModel settingsModel)
        {
            (settings).EnableDebugOutput = settingsModel.Debug;
            (settings).Environment = settingsModel.Environment;
            ((ExtendedServiceSettings)settings).CultureInfo = settingsModel.CultureInfo;
        }

        /// <summary>
        /// Load the Settings. Corrects problems with settings that have been changed from the 1.0 version.
        /// </summary>
        /// <param name="jsonSettings">Json settings.</param>
        /// <returns>The loaded settings in the current version.</returns>
        private SettingsModel LoadSettings(string jsonSettings)
        {
            // Fields absent from the JSON keep whatever defaults SettingsModel gives them; the
            // list fields may come back null and are filled further down.
            var settingsModel = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);

            //Corrections step for settings.
            //Translate from 1.0 to 1.1
            if (string.Compare(settingsModel.Version, "1.0") == 0)
            {
                // Going from 1.0 to 1.1 needs no data change, only the version string. Because the
                // next check reads the updated value, a 1.0 file continues straight into the 1.1
                // to 1.2 step: version 1.0 ends as 1.2 with default SSIS settings on each
                // connection.
                settingsModel.Version = "1.1";
            }

            //Translate from 1.1 to 1.2
            if (string.Compare(settingsModel.Version, "1.1") == 0)
            {
                // This step replaces the SSIS section of every connection with SSIS.Default,
                // discarding any SSIS values that were present in a 1.1 file.
                settingsModel.Version = "1.2";
                foreach (var connection in settingsModel.Connections)
                {
                    connection.SSIS = SSIS.Default;
                }
            }

            //Settings list that are not yet instantiated.
            if (settingsModel.Applications == null)
            {
                // Null lists are replaced with empty ones so that Source, GetActions users and the
                // edit handlers can loop over them without null checks.
                settingsModel.Applications = new List<CYNOVIK.Libraries.Contracts.DataContracts.Application>();
            }
            if (settingsModel.AzureSqlDatabases == null)
            {
                settingsModel.AzureSqlDatabases = new List<AzureSqlDatabase>();
            }
            if (settingsModel.Connections == null)
            {
                settingsModel.Connections = new List<SettingsConnection>();
            }

            //Correct settings that are possible missing.
            //SSIS
            foreach (var connection in settingsModel.Connections)
            {
                // A connection without an SSIS section gets the defaults; one whose section exists
                // but lacks the specific list gets an empty list, so code adding specific SSIS
                // entries has a list to add to.
                if (connection.SSIS == null)
                {
                    connection.SSIS = SSIS.Default;
                }
                //The specific list must be instantiate.
                else if (connection.SSIS.SpecificSSIS == null)
                {
                    connection.SSIS.SpecificSSIS = new List<SpecificSSIS>();
                }
            }

            // The corrected model is returned to the caller; nothing is saved here, so the
            // upgrades reach the file only when a caller such as SaveConfiguration writes it.
            return settingsModel;
        }


        /// <summary>
        /// Get a Collection Json Response that contains the configuration of the component.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            //Get Cache
            var cache = new Cache();
            // A cast of a missing entry gives null, which sends control into the rebuild branch
            // below.
            var remoteConfiguration = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            //Load from settings when not cached
            if (remoteConfiguration == null)
            {
                // The cached object holds the settings as compact JSON text together with the form
                // schema; the client receives both in a single item.
                remoteConfiguration = new RemoteConfiguration();
                // LoadSettings is used here, so the form always shows the settings in their
                // upgraded 1.2 shape even if the file is still older.
                var settingsModel = LoadSettings(ServiceApiBase.ReadFromSettingsFile());

                // Formatting.None produces the settings as one line of JSON text, which is stored
                // in the Settings property rather than as a nested object.
                var jsonSettings = JObject.FromObject(settingsModel);
                remoteConfiguration.Settings = jsonSettings.ToString(Formatting.None);
                remoteConfiguration.Schema = RemoteConfigJsonHelper.GetSchema();

                //save in cache
                cache.Add(this._configurationCacheKey, remoteConfiguration, CachePriority.Default, this._settings.DefaultCacheTime);
            }

            //Prepare response
            var collection = new Collection();
            // The response is built anew on every call, but the RemoteConfiguration inside it is
            // the cached object when one was found.
            collection.Version = _version;
            collection.Items = new List<Item>();
            var item = new Item();
            item.Data = remoteConfiguration;
            collection.Items.Add(item);
            return collection;
        }

        /// <summary>
        /// Exports the configuration as a string.
        /// </summary>
        /// <returns>The configuration.</returns>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // Unlike the configuration form, export reads the file without LoadSettings, so it
                // returns the file's own version and values without upgrades or list defaults.
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                JObject jsonSettings = JObject.FromObject(settingsModel);
                // Indented JSON is returned as the single item of the collection, ready to be
                // saved and later posted to ImportConfiguration.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(jsonSettings.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                // The failure is logged with the full exception, while the reply carries only the
                // exception message.
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        /// <summary>
        /// Imports the configuration as a string.
        /// </summary>
        /// <param name="settings">The settings imported from a string.</param>
        /// <returns>The configuration.</returns>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // A refused or failed save is answered with its error. The file is read back
                // afterwards, so the reply shows the settings that were stored.
                var saved = this.SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                {
                    return saved;
                }

                // Reading without LoadSettings means the reply shows exactly what
                // SaveConfiguration wrote, which is already upgraded because the save went through
                // LoadSettings.
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                JObject jsonSettings = JObject.FromObject(settingsModel);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(jsonSettings.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                // As in export, the log gets the full exception while the client only gets its
                // message.
                LogError("Failed to get import configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Get the possible actions for a resource based on its category.
        /// </summary>
        /// <param name="filter">Based on category.</param>
        /// <returns>List of possible actions.</returns>
        /// <remarks>All actions are hardcoded in this method. Method, id, name and fields</remarks>
        public static List<VALRITO.Models.Generic.Mustache.Actions.Action> GetActions(string filter)
        {
            // The three hidden fields are created once per call and the same instances are shared
            // by every action's field list; they tell the client which resource, category and
            // application the action applies to.
            var resourceNameField = new Field()
            {
                Name = "resourceName",
                FieldType = FieldType.Hidden,
                Description = "Name of the resource"
            };

            var categoryNameField = new Field()
            {
                Name = "categoryName",
                FieldType = FieldType.Hidden,
                Description = "Name of the category"
            };

            var applicationNameField = new Field()
            {
                Name = "applicationName",
                FieldType = FieldType.Hidden,
                Description = "Name of the application"
            };

            // Starts empty; a filter that matches none of the cases below, including an empty one,
            // returns this empty list.
            var actions = new List<VALRITO.Models.Generic.Mustache.Actions.Action>();

            // Matching is exact and case sensitive against the decoded category name. Paired
            // labels share one set of actions, for example SQL Jobs and SQL Jobs - Specific give
            // the same six job actions.
            switch (filter)
            {
                // Both on-premises and Azure statements use the same edit action; EditStatement
                // tells them apart by the category name it receives.
                case "SQL Statements":
                case "Azure - SQL Statements":
                    {
                        // The action id is a fixed constant that identifies the action to the
                        // client, and Name matches the EditStatement method in this class.
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("245CE684-5D36-47DE-BD40-D28570FCAE7F"),
                            DisplayName = "Edit SQL Statement",
                            Name = "EditStatement",
                            Description = "Edit the SQL statement",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }
                case "SQL Jobs":
                case "SQL Jobs - Specific":
                    {
                        // History is read-only and uses GET, handled by ViewSqlJobHistory.
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("C178F64E-D006-4F63-91F9-AC66645E3578"),
                            DisplayName = "View SQL Job History",
                            Name = "ViewSqlJobHistory",
                            Description = "View SQL job history",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        // Starting a job changes state on the server, so it is declared with POST
                        // and handled by StartSqlJob without a form step.
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("CD2BC254-787D-4D14-8580-BF2E06D4E8D2"),
                            DisplayName = "Start Job",
                            Name = "StartSqlJob",
                            Description = "Starts the SQL Job",
                            Method = "POST",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        // This GET returns the step-selection form from StartSqlJobSelectStep; the
                        // actual start happens in StartSqlJobAtStep.
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("D077CA61-BCAA-44C3-823D-C07EB8FEE695"),
                            DisplayName = "Start Job At Step",
                            Name = "StartSqlJobSelectStep",
                            Description = "Starts the SQL Job at selected step",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        // Enable and disable are POST actions that call UpdateSqlJob on the server
                        // through EnableSqlJob and DisableSqlJob.
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("8544EF98-BBCF-4D73-9FB5-1CA79DB88584"),
                            DisplayName = "Enable",
                            Name = "EnableSqlJob",
                            Description = "Enables the SQL Job",
                            Method = "POST",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("F3393477-2201-400F-97EA-06935BC7F961"),
                            DisplayName = "Disable",
                            Name = "DisableSqlJob",
                            Description = "Disables the SQL Job",
                            Method = "POST",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        // Edits the monitoring settings stored for the job, not the job definition
                        // on the server; handled by EditSqlJob.
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("17F0F341-9847-4472-826B-F915B8824106"),
                            DisplayName = "Edit SQL Job Configuration",
                            Name = "EditSqlJob",
                            Description = "Edit the SQL job configuration",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }

                // Packages and projects share the action name ViewSSISExecutions but have
                // different ids; the method reads the category to decide whether the application
                // name holds three parts or two.
                case "SSIS":
                    {
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("B7BE1A35-84A7-47CD-B1E1-83CA4909EBC2"),
                            DisplayName = "View Executions",
                            Name = "ViewSSISExecutions",
                            Description = "List all executions for this SSIS package",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }
                case "SSIS Project":
                    {
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("B7BE1A35-84A7-47CD-B1E1-83CA4909EBC4"),
                            DisplayName = "View Executions",
                            Name = "ViewSSISExecutions",
                            Description = "List all executions for this SSIS project",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }
                // Size checks on SQL Server connections map to EditSizeCheck; the Azure category
                // below has its own action name because Azure databases are stored in a separate
                // list.
                case "SQL Size Checks":
                case "SQL Size Checks - Specific":
                    {
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("11B0768F-2369-41A3-9E6E-2D23E784DDCB"),
                            DisplayName = "Edit Size Check Configuration",
                            Name = "EditSizeCheck",
                            Description = "Edit the SQL size check",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }
                case "Azure - SQL Size Checks":
                    {
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("2EB83359-0C0F-40E4-925E-22C25110A214"),
                            DisplayName = "Edit Size Check Configuration",
                            Name = "EditSizeCheckAzure",
                            Description = "Edit the SQL size check",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }
                // Backups of a connection and specific backups share EditSqlBackup, which searches
                // the specific entries first and falls back to the connection's backup defaults.
                case "SQL Backups":
                case "SQL Backups - Specific":
                    {
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("BB210908-3056-4398-8433-7463F08DF7E0"),
                            DisplayName = "Edit Backup Configuration",
                            Name = "EditSqlBackup",
                            Description = "Edit the SQL size check",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }
                // The instance resource gets the server log viewer, which looks the connection up
                // by resourceName.
                case "SQL Instance":
                    {
                        actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                        {
                            ActionId = new Guid("751BDF96-3A79-4531-8C3E-06FF228C3C66"),
                            DisplayName = "View SQL Server Log",
                            Name = "ViewSqlServerLog",
                            Description = "View SQL Server Log",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    }

            }

            // The list is rebuilt on every call; none of the actions or fields are cached between
            // calls.
            return actions;
        }

        /// <summary>
        /// Save a new display name or  description for a statement.
        /// </summary>
        /// <param name="resourceName">The display name of the statement.</param>
        /// <param name="categoryName">The categories name of the statement.</param>
        /// <param name="applicationName">The name of the application for the statement.</param>
        /// <param name="newDisplayName">The new display name for the statement.</param>
        /// <param name="newApplicationId">The new application id.</param>
        /// <param name="commandType">The statements new command type.</param>
        /// <param name="description">The new description .</param>
        /// <param name="executeCommand">The new execute command</param>
        /// <returns>Collection Json Response</returns>
        public ApiCollection SaveStatement(string resourceName, string categoryName, string applicationName, string newDisplayName, int newApplicationId, int commandType, string description, string executeCommand)
        {
            // A non-null result is an error reply, for a missing argument or an unauthenticated
            // caller, and is returned as is.
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if(preAction != null)
            {
                return preAction;
            }
            // These three are decoded here because ValidateArgsAndConnection decodes only its own
            // copies. resourceName, categoryName and applicationName are used below exactly as
            // they were received.
            newDisplayName = ServiceApi.UrlEncodedToString(newDisplayName);
            description = ServiceApi.UrlEncodedToString(description);
            executeCommand = ServiceApi.UrlEncodedToString(executeCommand);

            // The success reply is prepared first; every error path below returns a different
            // reply built from the message text instead.
            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            response.Items.Add(new Item() { Data = result });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                //Find the statement.
                SqlStatement statement = null;
                // An unknown or empty application name yields -1, and the statement lookups then
                // search for statements that have application id 0.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
                DatabaseConnection databaseConnection = null;
                // Only the two statement categories are searched; any other category leaves the
                // statement null and leads to the not-found reply.
                if (categoryName == "SQL Statements")
                {
                     statement = GetStatmentFromConnection(resourceName, settingsModel, applicationId, out databaseConnection);
                }
                else if (categoryName == "Azure - SQL Statements")
                {
                    statement = GetStatmentFromAzure(resourceName, settingsModel, applicationId, out databaseConnection);
                }

                if (statement == null)
                {
                    result.Message = string.Format("Action failed for resource '{0}'", resourceName);
                    result.StatusOk = false;
                    // A statement that is not found is answered as an internal server error whose
                    // code field carries 404.
                    return Response_InternalServerError("404", "Could not find statment", result.Message);
                }
                
                //Update statement.
                statement.ExecuteCommand = executeCommand;
                statement.DisplayName = newDisplayName;
                statement.ApplicationId = newApplicationId;
                statement.CommandType = (CommandType)commandType;
                statement.Description = description;
                // Writes the whole settings file and clears the cached configuration so the form
                // shows the edited statement.
                this.SaveSettingsAndClearCache(settingsModel);
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }
            return Response_Ok(response);
        }

        /// <summary>
        /// Return the form to edit the selected statement.
        /// </summary>
        /// <param name="resourceName">The display name of the statement.</param>
        /// <param name="categoryName">The categories name of the statement.</param>
        /// <param name="applicationName">The name of the application for the statement.</param>
        /// <returns>The form.</returns>
        public ApiCollection EditStatement(string resourceName, string categoryName, string applicationName)
        {
            // Same argument and authentication checks as the save; on failure the form is not
            // built.
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }
            
            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            // The view model is placed in the reply before it is filled, so the assignments inside
            // the try appear in the returned item.
            var sqlStatementViewModel = new SqlStatementsEditViewModel();
            response.Items.Add(new Item() { Data = sqlStatementViewModel });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                //Find the statement.
                SqlStatement statement = null;
                // The statement is looked up the same way SaveStatement does, so the form shows
                // the entry that a later save will change.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
                DatabaseConnection databaseConnection = null;
                if (categoryName == "SQL Statements")
                {
                    statement = GetStatmentFromConnection(resourceName, settingsModel, applicationId, out databaseConnection);
                }
                else if (categoryName == "Azure - SQL Statements")
                {
                    statement = GetStatmentFromAzure(resourceName, settingsModel, applicationId, out databaseConnection);
                }

                if (statement == null)
                {
                    result.Message = string.Format("Action failed for resource '{0}'", resourceName);
                    result.StatusOk = false;
                    return Response_InternalServerError("404", "Could not find statment", result.Message);
                }

                //Setup form.
                sqlStatementViewModel.DatabaseConnection = databaseConnection;
                // The true flag adds a No Application option with value 0, because a statement may
                // belong to no application.
                sqlStatementViewModel.Applications = this.CreateViewModelApplicationsList(settingsModel, applicationId, true);
                // Both command types are offered and the one matching the statement is marked
                // selected. Each option's value is the numeric enum value as text, so the posted
                // commandType can be cast back directly.
                sqlStatementViewModel.CommandType.Add(new FormSelectValue()
                {
                    DisplayValue = "Text",
                    Value = ((int)CommandType.Text).ToString(),
                    Title = "Text",
                    Attributes = statement.CommandType == System.Data.CommandType.Text ? "selected" : ""
                });
                sqlStatementViewModel.CommandType.Add(new FormSelectValue()
                {
                    DisplayValue = "Stored Procedure",
                    Value = ((int)CommandType.StoredProcedure).ToString(),
                    Title = "Stored Procedure",
                    Attributes = statement.CommandType == System.Data.CommandType.StoredProcedure ? "selected" : ""
                });
                sqlStatementViewModel.Statement = statement;
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }

            // The template is attached only on success; error replies go back without a form.
            response.Template = GetTemplate("SqlStatementEdit");
            return Response_Ok(response);
        }

        /// <summary>
        /// Return the form for a new statement.
        /// </summary>
        /// <param name="resourceName">The display name of the statement.</param>
        /// <param name="categoryName">The categories name of the statement.</param>
        /// <param name="applicationName">The name of the application for the new statement.</param>
        /// <returns>The form.</returns>
        public ApiCollection NewStatement(string resourceName, string categoryName, string applicationName)
        {
            // Same checks as the edit form; the new-statement form is built from an existing
            // statement.
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            var sqlStatementViewModel = new SqlStatementsEditViewModel();
            response.Items.Add(new Item() { Data = sqlStatementViewModel });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                //Find the statement.
                SqlStatement statement = null;
                // The prefill comes from the statement named by resourceName under the resolved
                // application, so that statement has to exist for the form to be returned.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
                DatabaseConnection databaseConnection = null;
                if (categoryName == "SQL Statements")
                {
                    statement = GetStatmentFromConnection(resourceName, settingsModel, applicationId, out databaseConnection);
                }
                else if (categoryName == "Azure - SQL Statements")
                {
                    statement = GetStatmentFromAzure(resourceName, settingsModel, applicationId, out databaseConnection);
                }

                if (statement == null)
                {
                    result.Message = string.Format("Action failed for resource '{0}'", resourceName);
                    result.StatusOk = false;
                    // Without an existing statement to prefill from, the request ends with a
                    // 404-coded error.
                    return Response_InternalServerError("404", "Could not find statment", result.Message);
                }

                //Setup form.
                sqlStatementViewModel.DatabaseConnection = databaseConnection;
                // The application list again includes the No Application option, as in the edit
                // form.
                sqlStatementViewModel.Applications = this.CreateViewModelApplicationsList(settingsModel, applicationId, true);
                sqlStatementViewModel.CommandType.Add(new FormSelectValue()
                {
                    DisplayValue = "Text",
                    Value = ((int)CommandType.Text).ToString(),
                    Title = "Text",
                    Attributes = statement.CommandType == System.Data.CommandType.Text ? "selected" : ""
                });
                sqlStatementViewModel.CommandType.Add(new FormSelectValue()
                {
                    DisplayValue = "Stored Procedure",
                    Value = ((int)CommandType.StoredProcedure).ToString(),
                    Title = "Stored Procedure",
                    Attributes = statement.CommandType == System.Data.CommandType.StoredProcedure ? "selected" : ""
                });
                sqlStatementViewModel.Statement = statement;
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }

            // Only the template differs from EditStatement; the view model is filled the same way.
            response.Template = GetTemplate("SqlStatementNew");
            return Response_Ok(response);
        }

        /// <summary>
        /// Save the size check settings for the selected sql database.
        /// </summary>
        /// <param name="resourceName">The display name of the statement.</param>
        /// <param name="categoryName">The categories name of the statement.</param>
        /// <param name="applicationName">The name of the application for the statement.</param>
        /// <param name="errorSizeMB">The new error size in MB.</param>
        /// <param name="warningSizeMB">The new warning size.</param>
        /// <param name="transactionLogWarningSizeMB">The new transaction log warning size.</param>
        /// <param name="transactionLogErrorSizeMB">The new transaction log error size. </param>
        /// <param name="description">The new error description</param>
        /// <param name="applicationId">The application the size check belongs to.</param>
        /// <returns>Response if successful.</returns>
        public ApiCollection SaveSizeCheck(string resourceName, string categoryName, string applicationName, int errorSizeMB, int warningSizeMB, int transactionLogWarningSizeMB, int transactionLogErrorSizeMB, string description, int applicationId)
        {
            // Argument and authentication checks come before decoding the description, so a
            // rejected call does no other work.
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }
            // Only the description is decoded here; the size values arrive as integers and
            // resourceName, categoryName and applicationName are used as received.
            description = ServiceApi.UrlEncodedToString(description);

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            response.Items.Add(new Item() { Data = result });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                SpecificSizeCheck specificSizeCheck = null;
                // The source names a database's log row "<database> - log": its check is the database's.
                resourceName = resourceName.EndsWith(" - log") ? resourceName.Substring(0, resourceName.Length - " - log".Length) : resourceName;
                // The application named by the caller identifies the existing entry; the posted
                // applicationId is the value to store, which can move the entry to another
                // application.
                int tempApplicationId = GetApplicationIdFromName(applicationName, settingsModel);

                //Find the size check.
                foreach (var conn in settingsModel.Connections)
                {
                    // The -1 check sits inside the loop, so it runs only when at least one
                    // connection exists; with no connections the method skips it and later answers
                    // OK without saving.
                    if (tempApplicationId == -1)
                    {
                        return Response_InternalServerError("500", "Application Id not defined.", "The SQL Size Check must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
                    }
                    // Returns on the first connection whose specific size checks contain this
                    // database under the resolved application.
                    if (conn.SizeCheck.SpecificSizeChecks != null && conn.SizeCheck.SpecificSizeChecks.Count > 0)
                    {
                        specificSizeCheck = conn.SizeCheck.SpecificSizeChecks.FirstOrDefault(ss => ss.DatabaseName == resourceName && ss.ApplicationId == tempApplicationId);
                        if (specificSizeCheck != null)
                        {
                            break;
                        }
                    }
                }

                // The posted values, with the new application id, used only when a new specific
                // entry has to be created.
                var tempCheck = new SpecificSizeCheck()
                {
                    ApplicationId = applicationId,
                    DatabaseName = resourceName,
                    Description = description,
                    ErrorSizeMB = errorSizeMB,
                    TransactionLogErrorSizeMB = transactionLogErrorSizeMB,
                    TransactionLogWarningSizeMB = transactionLogWarningSizeMB,
                    WarningSizeMB = warningSizeMB,
                };

                //Create new size check if it does not exist.
                if( specificSizeCheck == null)
                {
                    // A new entry is created only for the general SQL Size Checks category, on the
                    // first connection whose size check belongs to the resolved application. If no
                    // such connection exists nothing is saved, yet the reply below is still OK.
                    if (categoryName == "SQL Size Checks")
                    {
                        var connection = settingsModel.Connections.Where(c => c.SizeCheck.ApplicationId == tempApplicationId).FirstOrDefault();
                        if (connection != null)
                        {
                            connection.SizeCheck.SpecificSizeChecks.Add(tempCheck);
                            this.SaveSettingsAndClearCache(settingsModel);
                        }
                    }
                }
                else
                {
                    // Every connection holding a matching entry is updated, and the file is
                    // written after each one. For example, if two connections both list database
                    // Sales under application 3, both entries change and the file is written
                    // twice.
                    foreach (var c in settingsModel.Connections)
                    {
                        if (c.SizeCheck.SpecificSizeChecks != null && c.SizeCheck.SpecificSizeChecks.Count > 0)
                        {
                            var ssc = c.SizeCheck.SpecificSizeChecks.FirstOrDefault(sizeCheck => sizeCheck.DatabaseName == resourceName && sizeCheck.ApplicationId == tempApplicationId);
                            if (ssc != null)
                            {
                                // After this, the entry belongs to the posted application, so
                                // later lookups must use that application's name.
                                ssc.ApplicationId = applicationId;
                                ssc.Description = description;
                                ssc.WarningSizeMB = warningSizeMB;
                                ssc.ErrorSizeMB = errorSizeMB;
                                ssc.TransactionLogErrorSizeMB = transactionLogErrorSizeMB;
                                ssc.TransactionLogWarningSizeMB = transactionLogWarningSizeMB;
                                this.SaveSettingsAndClearCache(settingsModel);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The message includes the database name after the log suffix was stripped.
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }

            // The reply carries the success message prepared before the try.
            return Response_Ok(response);
        }

        /// <summary>
        /// Get the form for editing the SQL Size Check
        /// </summary>
        /// <param name="resourceName">The display name of the statement.</param>
        /// <param name="categoryName">The categories name of the statement.</param>
        /// <param name="applicationName">The name of the application for the statement.</param>
        /// <returns>A collection json form with the data for the edit form.</returns>
        public ApiCollection EditSizeCheck(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            var viewModel = new SqlSizeCheckEditViewModel();
            response.Items.Add(new Item() { Data = viewModel });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                // Used below to read the current data and log file sizes live from the server.
                var sourceHelper = new SqlSourceHelper(ref _settings);
                SpecificSizeCheck specificSizeCheck = null;
                // The source names a database's log row "<database> - log": its check is the database's.
                resourceName = resourceName.EndsWith(" - log") ? resourceName.Substring(0, resourceName.Length - " - log".Length) : resourceName;

                //Find the size check.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
                // Application id 0 leads to the exception template with guidance instead of the
                // form. This reply is still sent as OK and holds the message as its only item.
                if (applicationId == 0)
                {
                    result.Message = "The SQL Size Check must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.";
                    result.StatusOk = false;
                    response.Items.Clear();
                    response.Items.Add(new Item() { Data = result });
                    response.Template = GetTemplate("Exception");
                    return Response_Ok(response);
                }
                // Default connection: the first one whose general size check belongs to this
                // application. It is replaced below if a specific entry is found on another
                // connection.
                var connection = settingsModel.Connections.FirstOrDefault(c => c.SizeCheck.ApplicationId == applicationId);

                // A specific entry for the database under this application takes priority, and its
                // connection becomes the one queried and shown.
                foreach (var conn in settingsModel.Connections)
                {
                    if (conn.SizeCheck.SpecificSizeChecks != null && conn.SizeCheck.SpecificSizeChecks.Count > 0)
                    {
                        specificSizeCheck = conn.SizeCheck.SpecificSizeChecks.FirstOrDefault(ss => ss.DatabaseName == resourceName && ss.ApplicationId == applicationId);
                        if (specificSizeCheck != null)
                        {
                            connection = conn;
                            break;
                        }
                    }
                }

                // Returns one row per file type; the data file is the ROWS entry and the log file
                // the LOG entry. The view gets null for either when the server returns no such
                // row.
                var databaseSizes = sourceHelper.GetDatabaseSize(resourceName, connection);
                viewModel.DatabaseSize = databaseSizes.FirstOrDefault(ds => ds.FileType == "ROWS");
                viewModel.LogSize = databaseSizes.FirstOrDefault(ds => ds.FileType == "LOG");
                // The false flag leaves out the No Application option, so a size check edited here
                // stays tied to an application.
                viewModel.Applications = this.CreateViewModelApplicationsList(settingsModel, applicationId, false);

                // An existing specific entry is shown as it is. Otherwise a new one is prefilled
                // from the connection's general thresholds with an empty description, which
                // SaveSizeCheck will add as a specific entry.
                if (specificSizeCheck != null)
                {
                    viewModel.SizeCheck = specificSizeCheck;
                }
                else
                {
                    var sc = connection.SizeCheck;
                    viewModel.SizeCheck = new SpecificSizeCheck()
                    {
                        ApplicationId = sc.ApplicationId,
                        DatabaseName = resourceName,
                        Description = "",
                        ErrorSizeMB = sc.ErrorSizeMB,
                        TransactionLogErrorSizeMB = sc.TransactionLogErrorSizeMB,
                        TransactionLogWarningSizeMB = sc.TransactionLogWarningSizeMB,
                        WarningSizeMB = sc.WarningSizeMB
                    };
                }

                // Parses the connection string only to show the server (Data Source) and database
                // (Initial Catalog) in the form.
                var databaseConnection = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.ConnectionString);
                viewModel.DatabaseConnection = new DatabaseConnection() {Server = databaseConnection.DataSource, Database = databaseConnection.InitialCatalog };
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }
            response.Template = GetTemplate("SqlSizeCheckEdit");
            return Response_Ok(response);
        }

        /// <summary>
        /// Save the size check settings for the selected azure sql database.
        /// </summary>
        /// <param name="resourceName">The database name.</param>
        /// <param name="categoryName">Must be Azure - SQL Size Checks</param>
        /// <param name="applicationName">The Name of the application for the action.</param>
        /// <param name="errorSize">The new error size.</param>
        /// <param name="warningSize">The new warning size</param>
        /// <param name="sizeEvaluationType">The new size evaluation type, percent or mb</param>
        /// <param name="description">The new description.</param>
        /// <param name="applicationId">The new or same application id.</param>
        /// <returns>A collection json response, OK or Error.</returns>
        public ApiCollection SaveSizeCheckAzure(string resourceName, string categoryName, string applicationName, int errorSize, int warningSize, SizeEvaluationType sizeEvaluationType, string description, int applicationId)
        {
            // The description is decoded before validation here; the other arguments are validated
            // as received.
            description = ServiceApi.UrlEncodedToString(description);
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            response.Items.Add(new Item() { Data = result });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                // Azure databases are kept in their own list, and a database is identified by the
                // Initial Catalog of its connection string matching resourceName.
                AzureSqlDatabase connection = null;

                //Find the size check.
                int tempApplicationId = GetApplicationIdFromName(applicationName, settingsModel);
                // For an unresolved application name the database must have application id 0.
                // Single throws when there is none or more than one such match; the inner catch
                // turns that into the guidance message, sent as OK with the exception template.
                if (tempApplicationId == -1)
                {
                    try
                    {
                        connection = settingsModel.AzureSqlDatabases.Single(c => new System.Data.SqlClient.SqlConnectionStringBuilder(c.ConnectionString).InitialCatalog == resourceName && c.ApplicationId == 0);
                    }
                    catch
                    {

                        result.Message = "The Azure SQL Database must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.";
                        result.StatusOk = false;
                        response.Items.Clear();
                        response.Items.Add(new Item() { Data = result });
                        response.Template = GetTemplate("Exception");
                        return Response_Ok(response);
                    }
                }
                else
                {
                    // With a resolved application, Single throws when there is no match or more
                    // than one match; that exception goes to the outer catch and becomes a 500
                    // reply.
                    connection = settingsModel.AzureSqlDatabases.Single(c => new System.Data.SqlClient.SqlConnectionStringBuilder(c.ConnectionString).InitialCatalog == resourceName && c.ApplicationId == tempApplicationId);
                }


                // The application id is stored on the database itself while the thresholds go into
                // its size check. The evaluation type decides whether warningSize and errorSize
                // are read as percent or as megabytes.
                connection.ApplicationId = applicationId;
                connection.SizeCheck.Description = description;
                connection.SizeCheck.WarningSize = warningSize;
                connection.SizeCheck.ErrorSize = errorSize;
                connection.SizeCheck.SizeEvaluationType = sizeEvaluationType;
                // The edited database is part of the loaded model, so saving the model persists
                // the change and clears the cached configuration.
                this.SaveSettingsAndClearCache(settingsModel);
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }
            return Response_Ok(response);
        }

        /// <summary>
        /// Get the edit form for the selected azure sql size check.
        /// </summary>
        public ApiCollection EditSizeCheckAzure(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            var viewModel = new AzureSqlSizeCheckEditViewModel();
            response.Items.Add(new Item() { Data = viewModel });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                // Used below to read the database's current size from Azure.
                var azureHelper = new AzureSqlDatabaseHelper(ref _settings);

                //Find the size check.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
                AzureSqlDatabase connection = null;
                // Same lookup rules as SaveSizeCheckAzure, so the form and the save find the same
                // database.
                if (applicationId == -1)
                {
                    try
                    {
                        connection = settingsModel.AzureSqlDatabases.Single(c => new System.Data.SqlClient.SqlConnectionStringBuilder(c.ConnectionString).InitialCatalog == resourceName && c.ApplicationId == 0);
                    }
                    catch
                    {
                        result.Message = "The Azure SQL Database must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.";
                        result.StatusOk = false;
                        response.Items.Clear();
                        response.Items.Add(new Item() { Data = result });
                        response.Template = GetTemplate("Exception");
                        return Response_Ok(response);
                    }
                }
                else
                {
                    connection = settingsModel.AzureSqlDatabases.Single(c => new System.Data.SqlClient.SqlConnectionStringBuilder(c.ConnectionString).InitialCatalog == resourceName && c.ApplicationId == applicationId);
                }
                // Server and database names come from the connection string for display in the
                // form.
                var databaseConnection = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.ConnectionString);
                viewModel.DatabaseConnection = new DatabaseConnection() { Database = databaseConnection.InitialCatalog, Server = databaseConnection.DataSource };
                viewModel.Description = connection.Description;
                // The size is read live from the database on each request, so opening the form
                // runs a query against Azure.
                viewModel.DatabaseSize = azureHelper.GetDatabaseSize(resourceName, connection);
                // Includes the No Application option with value 0, the value the lookups above use
                // for databases without an application.
                viewModel.Applications = this.CreateViewModelApplicationsList(settingsModel, applicationId, true);
                viewModel.SizeCheck = connection.SizeCheck;
                // Two options: Percent with value 0 and Megabyte with value 1. The option matching
                // the stored evaluation type is marked selected, and the posted value binds back
                // to SizeEvaluationType.
                viewModel.SizeEvaluationTypes.Add(new FormSelectValue()
                {
                    DisplayValue = "Percent",
                    Value = 0.ToString(),
                    Title = "Percent",
                    Attributes = (int)connection.SizeCheck.SizeEvaluationType == 0 ? "selected" : ""
                });
                viewModel.SizeEvaluationTypes.Add(new FormSelectValue()
                {
                    DisplayValue = "Megabyte",
                    Value = 1.ToString(),
                    Title = "Megabyte",
                    Attributes = connection.SizeCheck.SizeEvaluationType == SizeEvaluationType.Megabyte ? "selected" : ""
                });
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }
            // The Azure form has its own template, separate from the SQL Server size check form.
            response.Template = GetTemplate("AzureSqlSizeCheckEdit");
            return Response_Ok(response);
        }

        /// <summary>
        /// Get latest entries from SQL Server Log.
        /// </summary>
        /// <param name="resourceName">Name of the connection.</param>
        /// <param name="categoryName">Must be SQL Instance</param>
        /// <param name="applicationName">NA</param>
        /// <param name="page">The current page to view</param>
        /// <returns>An collection item object with the server log entries.</returns>
        public ApiCollection ViewSqlServerLog(string resourceName, string categoryName, string applicationName, int page)
        {
            // This method writes nothing, yet it runs the same checks, so an unauthenticated
            // caller cannot read the log.
            var preAction = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            // Twenty-five log entries per page; the same size is used for the entry query and for
            // the pagination model.
            const int pageSize = 25;
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var sourceHelper = new SqlSourceHelper(ref _settings);
                // The instance resource name is the connection's Name, compared exactly as
                // received; the application name plays no part in this lookup.
                SettingsConnection connection = settingsModel.Connections.FirstOrDefault(c => c.Name == resourceName);

                // Page 0 becomes 1, so pages count from 1; other values, including negative ones,
                // are passed through unchanged.
                if (page == 0)
                    page++;

                if (connection != null)
                {
                    var responseItems = new List<object>();
                    // The empty string is passed as the last argument of ServerLog and
                    // ServerLogCount alike, so the list and the total cover the same entries.
                    var getServerLog = sourceHelper.ServerLog(connection, page, pageSize, "");
                    foreach(ServerLogEntry item in getServerLog)
                    {

                        // Each entry carries a fixed sortable timestamp with its offset, plus a
                        // copy formatted with the configured culture for display.
                        responseItems.Add(new
                        {
                            LogDateTime = item.LogDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffzzz"),
                            LogDateTimeFormatted = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(item.LogDateTime, settingsModel.CultureInfo),
                            ProcessInfo = item.ProcessInfo,
                            Text = item.Text
                        });
                    }

                    // The total is queried separately from the page of entries and drives the page
                    // links.
                    var total = sourceHelper.ServerLogCount(connection, "");
                    var paginationViewModel = new PaginationViewModel(total, page, pageSize);
                    paginationViewModel.GeneratePages();
                                         
                    // The anonymous object's property names become the names the template reads
                    // for the current page, the entries and the pagination.
                    var responseModel = new
                                                            {
                                                                page = page,
                                                                resourceName =resourceName,
                                                                responseItems = responseItems,
                                                                paginationViewModel = paginationViewModel
                                                            };

                    var serverLogViewResponse = CreateCollection_SingleOk(responseModel);
                    serverLogViewResponse.Template = GetTemplate("SqlInstanceViewServerLog");

                    return Response_Ok(serverLogViewResponse);
                }
                else
                {

                    // No connection with this name was found; the text says job, but the message
                    // is returned as the detail of a 500 reply.
                    var result = new ExecutedActionMessage()
                    {
                        Message = $"Job not found '{resourceName}'.",
                        StatusOk = false
                    };
                    return Response_InternalServerError("500", "Exception", result.Message);
                }

            }
            catch (Exception ex)
            {
                var result = new ExecutedActionMessage()
                {
                    Message = $"Action failed for resource '{resourceName}'.\r\n{ex.Message}",
                    StatusOk = false
                };
                return Response_InternalServerError("500", "Exception", result.Message);
            }
        }

        /// <summary>
        /// View executions for SSIS packages and projects
        /// </summary>
        /// <param name="resourceName">Name of the package or project.</param>
        /// <param name="categoryName">SSIS or SSIS Project</param>
        /// <param name="applicationName">The server, folder and (for packages) project, separated by '/'.</param>
        /// <param name="page">The page</param>
        public ApiCollection ViewSSISExecutions(string resourceName, string categoryName, string applicationName, int page)
        {
            // The application name is read after this check, but its presence is not checked here;
            // an empty value fails the part count below.
            var preAction = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            // Ten executions per page for SSIS history.
            const int pageSize = 10;

            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var sourceHelper = new SqlSourceHelper(ref _settings);

                // The application name carries the location. A package needs
                // server/folder/project, for example SQL01/Finance/Loads with resourceName
                // Import.dtsx gives server SQL01, folder Finance, project Loads and package
                // Import.dtsx. A project needs server/folder and takes the project from
                // resourceName.
                var names = applicationName.Split('/');
                if ((categoryName == "SSIS" && names.Count() != 3) ||
                    (categoryName == "SSIS Project" && names.Count() != 2))
                {
                    // A wrong part count throws and the catch below reports it with the resource
                    // name. For other categories no count is enforced, and fewer than two parts
                    // fail at the index below in the same catch.
                    throw new Exception("Application name not valid");
                }

                var serverName = names[0];
                var folder = names[1];

                string project = null;
                string pack = null;
                // For a project, pack stays null; the helper queries then cover all packages of
                // the project.
                if (categoryName == "SSIS")
                {
                    project = names[2];
                    pack = resourceName;
                }
                else if (categoryName == "SSIS Project")
                {
                    project = resourceName;
                }


                // The first connection whose Name equals the server part is used.
                SettingsConnection connection = null;
                foreach (var conn in settingsModel.Connections)
                {
                    if (conn.Name == serverName)
                    {
                        connection = conn;
                        break;
                    }
                }

                if (connection == null)
                {
                    throw new Exception(string.Format("Could not find th server name: {0}", serverName));
                }

                if (page == 0)
                {
                    page++;
                }

                var responseItems = new List<object>();

                // The count is taken first, and the page is fetched only when there is something
                // to show; with zero executions the reply still carries an empty list and a
                // pagination model.
                var totalItems = sourceHelper.SSISPackageExecutionsCount(folder, project, pack, connection);
                if (totalItems > 0)
                {
                    var history = sourceHelper.SSISPackageExecutions(folder, project, pack, connection, page, pageSize);
                    // Numbers the executions on this page from 0; the counter restarts for each
                    // request.
                    var index = 0;
                    foreach (var item in history)
                    {
                        var messageItems = new List<object>();
                        // Executions without messages get an empty message list rather than null.
                        if (item.SSISMessageViewModel != null)
                        {
                            foreach (var message in item.SSISMessageViewModel)
                            {
                                
                                // Each message time appears twice: formatted from the full offset
                                // value, and formatted from its DateTime part, which drops the
                                // offset.
                                messageItems.Add(new
                                {
                                    StatusIcon = message.StatusIcon,
                                    MessageType = message.MessageTypeText,
                                    MessageTimeFormatted = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(message.MessageTime, settingsModel.CultureInfo),
                                    MessageTime = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(message.MessageTime.DateTime, settingsModel.CultureInfo),
                                    Message = message.Message,
                                    MessageSource = message.MessageSourceName,
                                    Subcomponent = message.SubcomponentName,
                                    ExecutionPath = message.ExecutionPath
                                });
                            }
                        }

                        // An end time equal to DateTimeOffset.MinValue is shown as a dash in both
                        // end fields instead of a formatted date. Duration uses the short readable
                        // format from the time span helper.
                        responseItems.Add(new
                        {
                            Index = index++,
                            StatusIcon = item.StatusIcon,
                            Status = item.StatusName,
                            ExecutionId = item.ExecutionId,
                            FolderName = item.FolderName,
                            ProjectName = item.ProjectName,
                            PackageName = item.PackageName,
                            StartTimeFormatted = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(item.StartTime, settingsModel.CultureInfo),
                            StartTime = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(item.StartTime.DateTime, settingsModel.CultureInfo),
                            EndTimeFormatted = item.EndTime == DateTimeOffset.MinValue ? "-" : VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(item.EndTime, settingsModel.CultureInfo),
                            EndTime = item.EndTime == DateTimeOffset.MinValue ? "-" : VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(item.EndTime.DateTime, settingsModel.CultureInfo),
                            Duration = VALRITO.Libraries.Common.Generic.TimeSpans.ToReadableString(item.Duration, 0, VALRITO.Libraries.Common.Generic.TimeSpans.DisplayFormat.Short),
                            Machine = item.Machine,
                            ExecutedCount = item.ExecutedCount,
                            SSISExecution = messageItems
                        });
                    }
                }

                var paginationViewModel = new PaginationViewModel(totalItems, page, pageSize);
                paginationViewModel.GeneratePages();


                var responseModel = new
                {
                    Folder = folder,
                    Project = project,
                    Package = pack,
                    SSISExecutions = responseItems,
                    Page = page,
                    PaginationViewModel = paginationViewModel
                };

                var response = CreateCollection_SingleOk(responseModel);
                // The category picks the template; the model is the same for packages and
                // projects, with Package null for a project.
                if (categoryName == "SSIS")
                {
                    response.Template = GetTemplate("ViewSSISExecutionsPackage");
                }
                else if (categoryName == "SSIS Project")
                {
                    response.Template = GetTemplate("ViewSSISExecutionsProject");
                }
                return Response_Ok(response);
            }
            catch (Exception ex)
            {
                var result = new ExecutedActionMessage()
                {
                    Message = $"Action failed for resource '{resourceName}'.\r\n{ex.Message}",
                    StatusOk = false
                };
                // Both the bad part count and the unknown server end here as 500 replies carrying
                // the resource name and message.
                return Response_InternalServerError("500", "Exception", result.Message);
            }
        }

        /// <summary>
        /// Get the job history for a OSQL job.
        /// </summary>
        /// <param name="resourceName">The name of the job.</param>
        /// <param name="categoryName">Must be SQL Jobs or SQL Jobs - Specific</param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <param name="page">The page of the history items.</param>
        /// <returns>A collection json item with type SqlJobViewHistory</returns>
        public ApiCollection ViewSqlJobHistory(string resourceName, string categoryName, string applicationName, int page = 1)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            // Twenty-five history rows per page.
            const int pageSize = 25;

            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var sourceHelper = new SqlSourceHelper(ref _settings);
                var tempApplicationId = GetApplicationIdFromName(applicationName, settingsModel); 
                SettingsConnection connection = null;
                // The loop does not stop at a match, so the last matching connection wins. SQL
                // Jobs matches on the connection's general job application; SQL Jobs - Specific
                // needs a specific entry with this job name under that application. Other
                // categories leave connection null.
                foreach (var conn in settingsModel.Connections)
                {
                    // As in SaveSizeCheck, this check inside the loop runs only when there is at
                    // least one connection.
                    if (tempApplicationId == -1)
                    {
                        return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
                    }
                    if (categoryName == "SQL Jobs")
                    {
                        if (conn.Job.ApplicationId == tempApplicationId)
                            connection = conn;
                    }
                    else if (categoryName == "SQL Jobs - Specific")
                    {
                        if (conn.Job.SpecificJobs != null && conn.Job.SpecificJobs.Count > 0)
                        {
                            var sj = conn.Job.SpecificJobs.FirstOrDefault(sj2 => sj2.JobName == resourceName && sj2.ApplicationId == tempApplicationId);
                            if (sj != null)
                            {
                                connection = conn;
                            }
                        }
                    }
                }

                // Page 0 becomes 1, matching the 1-based paging used by the other history views;
                // the parameter also defaults to 1.
                if (page == 0)
                {
                    page++;
                }

                if (connection != null)
                {
                    // The total and the page are fetched by job name on the chosen connection.
                    var totalCount = sourceHelper.JobHistoryCount(resourceName, connection);
                    var history = sourceHelper.JobHistory(resourceName, connection, page, pageSize);

                    var responseItems = new List<object>();
                    string imageFont;
                    string status;

                    foreach (var jobHistory in history)
                    {
                        // The codes follow the run_status values of SQL Server job history: 0
                        // failed, 1 succeeded, 2 retry, 3 canceled, 4 in progress. Any other value
                        // is also shown as In Progress. The icon strings are CSS class names for
                        // the template.
                        switch (jobHistory.RunStatus)
                        {
                            case 0:
                                status = "Failed";
                                imageFont = "fa-close ico-error";
                                break;
                            case 1:
                                status = "Succeeded";
                                imageFont = "fa-check ico-success";
                                break;
                            case 2:
                                status = "Retry";
                                imageFont = "fa-refresh";
                                break;
                            case 3:
                                status = "Canceled";
                                imageFont = "fa-ban";
                                break;
                            case 4:
                            default:
                                status = "In Progress";
                                imageFont = "fa-hourglass-half";
                                break;
                        }

                        // Run date in fixed format and culture-formatted form; the run duration
                        // goes through the readable time span helper with its default format.
                        responseItems.Add(new
                        {
                            IconClass = imageFont,
                            Status = status,
                            RunDate = jobHistory.RunDate.ToString("yyyy-MM-dd HH:mm:ss.fffzzz"),
                            RunDateFormatted = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(jobHistory.RunDate, settingsModel.CultureInfo),
                            RunDuration = VALRITO.Libraries.Common.Generic.TimeSpans.ToReadableString(jobHistory.RunDuration),
                            Server = jobHistory.Server,
                            StepId = jobHistory.StepId,
                            StepName = jobHistory.StepName,
                            Message = jobHistory.Message
                        });
                    }

                    var paginationViewModel = new PaginationViewModel(totalCount, page, pageSize);
                    paginationViewModel.GeneratePages();

                    var responseModel = new
                    {
                        ResourceName = resourceName,
                        Page = page,
                        Items = responseItems,
                        PaginationViewModel = paginationViewModel
                    };

                    var response = CreateCollection_SingleOk(responseModel);
                    response.Template = GetTemplate("SqlJobViewHistory");
                    return Response_Ok(response);
                }
                else
                {

                    // No connection matched the category and application; the job is reported as
                    // not found in a 500 reply.
                    var result = new ExecutedActionMessage()
                    {
                        Message = $"Job not found '{resourceName}'.",
                        StatusOk = false
                    };
                    return Response_InternalServerError("500", "Exception", result.Message);
                }

               
            }
            catch (Exception ex)
            {
                var result = new ExecutedActionMessage()
                {
                    Message = $"Action failed for resource '{resourceName}'.\r\n{ex.Message}",
                    StatusOk = false
                };
                return Response_InternalServerError("500", "Exception", result.Message);
            }
        }

        /// <summary>
        /// Save a specific sql job.
        /// </summary>
        /// <param name="resourceName">The name of the job.</param>
        /// <param name="categoryName">Must be SQL Jobs or SQL Jobs - Specific</param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <param name="applicationId">The new application id the job should belong to.</param>
        /// <param name="description">Description of the job.</param>
        /// <param name="warningTimeSpan">The warning timespan for durations.</param>
        /// <param name="errorTimeSpan">The error timespan for durations.</param>
        /// <param name="durationWarning">The duration until it is considered running to long, a warning.</param>
        /// <param name="durationError">The duration until it is considered running to long, a error.</param>
        /// <param name="expectedState">The expected state of the job.</param>
        /// <returns>OK or Error collection item.</returns>
        public ApiCollection SaveSqlJob(string resourceName, string categoryName, string applicationName, int applicationId, string description, string warningTimeSpan, string errorTimeSpan, int durationWarning, int durationError, bool expectedState)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }
            // Empty time spans become 0.00:00:00, a zero duration in days.hours:minutes:seconds
            // form; the values are stored as text, not parsed.
            description = ServiceApi.UrlEncodedToString(description);
            warningTimeSpan = ServiceApi.UrlEncodedToTimeSpan(warningTimeSpan);
            errorTimeSpan = ServiceApi.UrlEncodedToTimeSpan(errorTimeSpan);

            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                SpecificJob specificJob = null;
                int tempApplicationId = GetApplicationIdFromName(applicationName, settingsModel);

                // Unlike the size check and backup saves, this check runs before the loop, so it
                // applies even when no connections exist.
                if (tempApplicationId == -1)
                {
                    return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
                }

                // Returns on the first connection holding a specific entry for this job under the
                // resolved application.
                foreach (var conn in settingsModel.Connections)
                {
                    if (conn.Job.SpecificJobs != null && conn.Job.SpecificJobs.Count > 0)
                    {
                        specificJob = conn.Job.SpecificJobs.FirstOrDefault(sj => sj.JobName == resourceName && sj.ApplicationId == tempApplicationId);
                        if (specificJob != null)
                        {
                            break;
                        }
                    }
                }

                // The posted values for a new specific job entry, already carrying the new
                // application id.
                var fill = new SpecificJob()
                {
                    ApplicationId = applicationId,
                    JobName = resourceName,
                    Description = description,
                    DurationError = durationError,
                    DurationWarning = durationWarning,
                    ErrorTimeSpan = errorTimeSpan,
                    ExpectedState = expectedState,
                    WarningTimeSpan = warningTimeSpan
                };

                if (specificJob == null)
                {
                    // New entries are created only for the SQL Jobs category, on the first
                    // connection whose general job section belongs to the resolved application; if
                    // there is none the call still answers OK without saving.
                    if (categoryName == "SQL Jobs")
                    {
                        var connection = settingsModel.Connections.Where(c => c.Job.ApplicationId == tempApplicationId).FirstOrDefault();
                        if (connection != null)
                        {
                            connection.Job.SpecificJobs.Add(fill);
                            this.SaveSettingsAndClearCache(settingsModel);
                        }
                    }
                }
                else
                {
                    // Every matching entry across all connections is updated, with a file write
                    // after each match.
                    foreach (var c in settingsModel.Connections)
                    {
                        if (c.Job.SpecificJobs != null && c.Job.SpecificJobs.Count > 0)
                        {
                            var ssc = c.Job.SpecificJobs.FirstOrDefault(sizeCheck => sizeCheck.JobName == resourceName && sizeCheck.ApplicationId == tempApplicationId);
                            if (ssc != null)
                            {
                                ssc.ApplicationId = applicationId;
                                ssc.Description = description;
                                ssc.DurationError = durationError;
                                ssc.DurationWarning = durationWarning;
                                ssc.ErrorTimeSpan = errorTimeSpan;
                                ssc.ExpectedState = expectedState;
                                ssc.WarningTimeSpan = warningTimeSpan;
                                this.SaveSettingsAndClearCache(settingsModel);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The reply text includes the resource name and the exception message.
                return Response_InternalServerError("500", "Exception", string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message));
            }

            // Built only after the try finished without an exception, so this reply means no
            // exception occurred, whether or not an entry was found.
            var collection = new Collection();
            collection.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            collection.Items.Add(new Item() { Data = result });
            return Response_Ok(collection);
        }

        /// <summary>
        /// Start an SQL job.
        /// </summary>
        /// <param name="resourceName">The name of the job.</param>
        /// <param name="categoryName">Must be &apos;SQL Jobs&apos; or &apos;SQL Jobs - Specific&apos; </param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <returns>A collection json response.</returns>
        public ApiCollection StartSqlJob(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            // Reading the settings and running the job sit outside any try, so exceptions here are
            // not turned into replies by this method.
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            // -1 means the application name was empty or not found; starting a job needs a
            // resolved application.
            int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
            if (applicationId == -1)
            {
                return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
            }

            SqlSourceHelper sourceHelper = new SqlSourceHelper(ref _settings);
            // Picks the connection by job category and application; see GetConnection for the
            // matching rules.
            SettingsConnection connection = GetConnection(settingsModel, sourceHelper, resourceName, categoryName, applicationId);

            // Starts the whole job, from its first step.
            sourceHelper.RunSqlJob(resourceName, connection);

            var response = new Collection();
            response.Items = new List<Item>();
            // The confirmation is sent as an Error object with a title and message because the
            // Execute template shows that shape; the reply itself is OK.
            var executedMessage = new Error
            {
                Title = "SQL Job started",
                Message = $"The SQL Job '{resourceName}' was successfully started"
            };
            response.Items.Add(new Item() { Data = executedMessage });
            response.Template = GetTemplate("Execute");
            return Response_Ok(response);
        }

        /// <summary>
        /// Enable a sql job.
        /// </summary>
        /// <param name="resourceName">The name of the sql job.</param>
        /// <param name="categoryName">Must be SQL jobs or SQL Jobs - Specific</param>
        /// <param name="applicationName">The name of the application for the job.</param>
        /// <returns>OK or ERROR colleciton items.</returns>
        public ApiCollection EnableSqlJob(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            // As with starting a job, reading and updating are not wrapped in a try here.
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
            if (applicationId == -1)
            {
                return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
            }

            SqlSourceHelper sourceHelper = new SqlSourceHelper(ref _settings);
            SettingsConnection connection = GetConnection(settingsModel, sourceHelper, resourceName, categoryName, applicationId);

            // true switches the job on; DisableSqlJob calls the same helper with false.
            sourceHelper.UpdateSqlJob(resourceName, true, connection);

            var response = new Collection();
            response.Items = new List<Item>();
            // A plain action message is returned without a template, unlike the start actions.
            var executedMessage = new ExecutedActionMessage { StatusOk = true, Message = $"The SQL Job '{resourceName}' is now Enabled" };
            response.Items.Add(new Item() { Data = executedMessage });
            return Response_Ok(response);
        }

        /// <summary>
        /// Disable a sql job.
        /// </summary>
        /// <param name="categoryName">Must be SQL jobs or SQL Jobs - Specific</param>
        /// <param name="applicationName">The name of the application for the job.</param>
        /// <returns>OK or ERROR colleciton items.</returns>
        public ApiCollection DisableSqlJob(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

            var applicationId = GetApplicationIdFromName(applicationName, settingsModel);
            if (applicationId == -1)
            {
                return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
            }

            var sourceHelper = new SqlSourceHelper(ref _settings);
            var connection = GetConnection(settingsModel, sourceHelper, resourceName, categoryName, applicationId);

            // false switches the job off on the server chosen by GetConnection.
            sourceHelper.UpdateSqlJob(resourceName, false, connection);

            var response = new Collection();
            response.Items = new List<Item>();
            var executedMessage = new ExecutedActionMessage { StatusOk = true, Message = $"The SQL Job '{resourceName}' is now Disabled" };
            response.Items.Add(new Item() { Data = executedMessage });
            return Response_Ok(response);
        }

        /// <summary>
        /// Get the form for selecting the step that the job will start at.
        /// </summary>
        /// <param name="resourceName">The name of the job.</param>
        /// <param name="categoryName">Must be &apos;SQL Jobs&apos; or &apos;SQL Jobs - Specific&apos;</param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <returns>A collection json response.</returns>
        public ApiCollection StartSqlJobSelectStep(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            // The view model is added to the reply before it is filled; the assignments at the end
            // reach the returned item.
            var response = new Collection();
            response.Items = new List<Item>();
            var startJobAtStep = new SqlStartJobAtstepViewModel();
            response.Items.Add(new Item() { Data = startJobAtStep });
            
            // No try in this method: a failure in reading settings or querying steps propagates to
            // the caller.
            var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

            int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
            if (applicationId == -1)
            {
                return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
            }

            var sourceHelper = new SqlSourceHelper(ref _settings);
            var connection = GetConnection(settingsModel, sourceHelper, resourceName, categoryName, applicationId);

            // The step list is read from the server so the form can offer each step of the job.
            var steps = sourceHelper.GetJobSteps(resourceName, connection);

            // Only the name and the server-side description are filled; the thresholds of a
            // SpecificJob play no part in this form.
            var job = new SpecificJob() { JobName = resourceName, Description = sourceHelper.JobDescription(connection,resourceName) };

            // The server and database are parsed from the connection string for display.
            var sqlServer = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.ConnectionString);
            startJobAtStep.DatabaseConnection = new DatabaseConnection() {Database = sqlServer.InitialCatalog, Server = sqlServer.DataSource }; 
            startJobAtStep.job = job;
            startJobAtStep.Steps = steps;
            response.Template = GetTemplate("SqlJobStartSelectStep");
            return Response_Ok(response);
        }

        /// <summary>
        /// Start an SQL job at a selected step.
        /// </summary>
        /// <param name="resourceName">The name of the job.</param>
        /// <param name="categoryName">Must be &apos;SQL Jobs&apos; or &apos;SQL Jobs - Specific&apos; </param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <param name="selectedStep">The step selected</param>
        /// <returns>A collection response with error or OK messages </returns>
        public ApiCollection StartSqlJobAtStep(string resourceName, string categoryName, string applicationName, string selectedStep)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }

            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
            if (applicationId == -1)
            {
                return Response_InternalServerError("500", "Application Id not defined.", "The SQL Job must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
            }

            // The step is decoded here; the earlier checks did not touch it.
            selectedStep = ServiceApi.UrlEncodedToString(selectedStep);

            SqlSourceHelper sourceHelper = new SqlSourceHelper(ref _settings);
            SettingsConnection connection = GetConnection(settingsModel, sourceHelper, resourceName, categoryName, applicationId);

            // Starts the job at the selected step on the connection found by GetConnection.
            sourceHelper.RunJobAtStep(resourceName, selectedStep, connection);
            var response = new Collection();
            response.Items = new List<Item>();
            // Like StartSqlJob, the confirmation uses the Error shape with a title so the Execute
            // template can show it.
            var executedMessage = new Error
            {
                Title = "SQL Job started at step",
                Message = $"The SQL Job '{resourceName}' was successfully started at step '{selectedStep}'"
            };
            response.Items.Add(new Item() { Data = executedMessage });
            response.Template = GetTemplate("Execute");
            return Response_Ok(response);
        }

        /// <summary>
        /// Return the form for editing the job.
        /// </summary>
        /// <param name="resourceName">The name of the job.</param>
        /// <param name="categoryName">Must be SQL Jobs or SQL Jobs - Specific</param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        public ApiCollection EditSqlJob(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            var sqlJobEditViewModel = new SqlJobEditViewModel();
            response.Items.Add(new Item() { Data = sqlJobEditViewModel });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                SpecificJob specificJob = null;
                SettingsConnection connection = null;

                // 0 is rejected inside the loop below; -1 from an unknown name is not rejected
                // there and leads to the fallback branch.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);

                // The application check runs on the first pass, so with no connections it does not
                // run and the method reaches the fallback branch.
                foreach (var con in settingsModel.Connections)
                {
                    if (applicationId == 0)
                    {
                        result.Message = "The SQL Job must have an Application associated otherwise Control Center (Actions) cannot be used. Set an Application using 'Remote Configuration'";
                        result.StatusOk = false;
                        response.Items.Clear();
                        response.Items.Add(new Item() { Data = result });
                        response.Template = GetTemplate("Exception");
                        return Response_Ok(response);
                    }

                    if (con.Job.SpecificJobs != null && con.Job.SpecificJobs.Count > 0)
                    {
                        // The first connection holding a specific entry for this job under the
                        // application provides both the entry and the server shown in the form.
                        specificJob = con.Job.SpecificJobs.FirstOrDefault(sj => sj.JobName == resourceName && sj.ApplicationId == applicationId);
                        if (specificJob != null)
                        {
                            connection = con;
                            var sqlServer = new System.Data.SqlClient.SqlConnectionStringBuilder(con.ConnectionString);
                            sqlJobEditViewModel.DatabaseConnection = new DatabaseConnection() { Server = sqlServer.DataSource, Database = sqlServer.InitialCatalog };
                            break;
                        }
                    }
                }

                // No No Application option here, so a job edited through this form is kept under
                // an application.
                sqlJobEditViewModel.Applications = this.CreateViewModelApplicationsList(settingsModel, applicationId, false);

                if (specificJob != null)
                {
                    var sourceHelper = new SqlSourceHelper(ref _settings);
                    // The job description is fetched live from the server and set on the entry
                    // before it goes into the form.
                    specificJob.SQLDescription = sourceHelper.JobDescription(connection, specificJob.JobName);
                    sqlJobEditViewModel.Job = specificJob;
                }
                else
                {
                    // Without a specific entry, the first connection whose general job section
                    // belongs to the application supplies the server and the default thresholds.
                    // First throws when there is none, and the catch answers with 500.
                    var sqlServer = new System.Data.SqlClient.SqlConnectionStringBuilder(settingsModel.Connections.Where(c => c.Job.ApplicationId == applicationId).First().ConnectionString);
                    sqlJobEditViewModel.DatabaseConnection = new DatabaseConnection() { Server = sqlServer.DataSource, Database = sqlServer.InitialCatalog };

                    var job = settingsModel.Connections.Where(c => c.Job.ApplicationId == applicationId).Select(c => c.Job).FirstOrDefault();
                    // The prefilled entry expects the job to be enabled and has an empty
                    // description; SaveSqlJob turns it into a specific entry when the form is
                    // posted.
                    sqlJobEditViewModel.Job = new SpecificJob
                    {
                        ApplicationId = job.ApplicationId,
                        JobName = resourceName,
                        Description = "",
                        ExpectedState = true,
                        WarningTimeSpan = job.WarningTimeSpan,
                        ErrorTimeSpan = job.ErrorTimeSpan,
                        DurationWarning = job.DurationWarning,
                        DurationError = job.DurationError
                    };
                }

            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }
            response.Template = GetTemplate("SqlJobEdit");
            return Response_Ok(response);
        }

        /// <summary>
        /// Return the edit form for an selected sql backup.
        /// </summary>
        /// <param name="resourceName">The name of the database.</param>
        /// <param name="categoryName">Must be SQL Backups or SQL Backups - Specific</param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <returns>Collection json response with a edit form in data.</returns>
        public ApiCollection EditSqlBackup(string resourceName, string categoryName, string applicationName)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
                return preAction;

            var response = new Collection();
            response.Items = new List<Item>();
            // The view model goes into the reply first and is filled inside the try.
            var sqlBackupEditViewModel = new SqlBackupEditViewmodel();
            response.Items.Add(new Item() { Data = sqlBackupEditViewModel });
            var result = new ExecutedActionMessage() { StatusOk = true };
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var sourceHelper = new SqlSourceHelper(ref _settings);

                SpecificBackup specificBackup = null;
                // As in EditSqlJob, only 0 is rejected inside the loop; -1 goes on to the fallback
                // lookup.
                int applicationId = GetApplicationIdFromName(applicationName, settingsModel);
                SettingsConnection connection = null;

                //Find the relevant settings.
                foreach (var conn in settingsModel.Connections)
                {
                    if (applicationId == 0)
                    {
                        result.Message = "The SQL Backup must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.";
                        result.StatusOk = false;
                        response.Items.Clear();
                        response.Items.Add(new Item() { Data = result });
                        response.Template = GetTemplate("Exception");
                        return Response_Ok(response);
                    }
                    if (conn.Backup.SpecificBackups != null && conn.Backup.SpecificBackups.Count > 0)
                    {
                        // The first connection with a specific backup entry for the database under
                        // this application is used for both the entry and the backup query.
                        specificBackup = conn.Backup.SpecificBackups.FirstOrDefault(sb => sb.DatabaseName == resourceName && sb.ApplicationId == applicationId);
                        if (specificBackup != null)
                        {
                            connection = conn;
                            break;
                        }
                    }
                }

                // No No Application option for backups.
                sqlBackupEditViewModel.Applications = this.CreateViewModelApplicationsList(settingsModel, applicationId, false);

                if (specificBackup == null)
                {
                    // Without a specific entry, the first connection whose general backup section
                    // belongs to the application is used; a null result makes the connection
                    // string parse below throw, answered by the catch.
                    connection = settingsModel.Connections.FirstOrDefault(c => c.Backup.ApplicationId == applicationId);
                }

                var databaseConnection = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.ConnectionString);
                sqlBackupEditViewModel.DatabaseConnection = new DatabaseConnection() { Server = databaseConnection.DataSource, Database = databaseConnection.InitialCatalog };
                // The helper returns the time of the database's last backup; DateTime.MinValue is
                // read as no backup at all and shown as Missing backup.
                DateTime lastBackup = sourceHelper.BackUp(resourceName, connection);
                if (lastBackup == DateTime.MinValue)
                {
                    sqlBackupEditViewModel.LastBackupTaken = "Missing backup";
                }
                else
                {
                    sqlBackupEditViewModel.LastBackupTaken = VALRITO.Libraries.Common.Generic.DateTimes.ToFormatedDateTime(lastBackup, settingsModel.CultureInfo);
                }

                if (specificBackup != null)
                    sqlBackupEditViewModel.Backup = specificBackup;
                else
                {
                    // The prefill copies the general backup thresholds of the matching connection
                    // with an empty description, ready to be saved as a specific entry.
                    var basicBackup = settingsModel.Connections.Where(c => c.Backup.ApplicationId == applicationId).Select(c => c.Backup).FirstOrDefault();
                    sqlBackupEditViewModel.Backup = new SpecificBackup()
                    {
                        ApplicationId = basicBackup.ApplicationId,
                        DatabaseName = resourceName,
                        Description = "",
                        ErrorTimeSpan = basicBackup.ErrorTimeSpan,
                        WarningTimeSpan = basicBackup.WarningTimeSpan
                    };
                }
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }

            response.Template = GetTemplate("SqlBackupEdit");
            return Response_Ok(response);
        }

        /// <summary>
        /// Save the settings for a sql backup
        /// </summary>
        /// <param name="resourceName">The name of the database</param>
        /// <param name="categoryName">Must be SQL Backups or SQL Backups - Specific</param>
        /// <param name="applicationName">The name of the application the job belongs to.</param>
        /// <param name="applicationId">The new application id the backup should belong to.</param>
        /// <param name="description">Description for the backup.</param>
        /// <param name="warningTimeSpan">The warning timespan.</param>
        /// <param name="errorTimeSpan">The error timespan.</param>
        /// <returns>Collection Json response OK.</returns>
        public ApiCollection SaveSqlBackup(string resourceName, string categoryName, string applicationName, int applicationId, string description, string warningTimeSpan, string errorTimeSpan)
        {
            var preAction = this.ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (preAction != null)
            {
                return preAction;
            }
            // Time spans default to zero in days.hours:minutes:seconds form when empty, as in
            // SaveSqlJob.
            description = ServiceApi.UrlEncodedToString(description);
            warningTimeSpan = ServiceApi.UrlEncodedToTimeSpan(warningTimeSpan);
            errorTimeSpan = ServiceApi.UrlEncodedToTimeSpan(errorTimeSpan);

            var response = new Collection();
            response.Items = new List<Item>();
            var result = new ExecutedActionMessage() { StatusOk = true };
            response.Items.Add(new Item() { Data = result });
            try
            {
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                SpecificBackup specificBackup = null;

                //Find the backup.
                int tempApplicationId = GetApplicationIdFromName(applicationName, settingsModel);
                // Returns on the first connection holding a specific backup for the database under
                // the resolved application; the -1 check inside the loop runs only when
                // connections exist.
                foreach (var conn in settingsModel.Connections)
                {
                    if (tempApplicationId == -1)
                    {
                        return Response_InternalServerError("500", "Application Id not defined.", "The SQL Backup must have an Application defined and used in order for control center configuration. Set an Application using the Remote Configuration.");
                    }
                    if (conn.Backup.SpecificBackups != null && conn.Backup.SpecificBackups.Count > 0)
                    {
                        specificBackup = conn.Backup.SpecificBackups.FirstOrDefault(sb => sb.DatabaseName == resourceName && sb.ApplicationId == tempApplicationId);
                        if (specificBackup != null)
                        {
                            break;
                        }
                    }
                }

                // The posted values, used when a new specific backup has to be created.
                var tempBackup = new SpecificBackup()
                {
                    ApplicationId = applicationId,
                    DatabaseName = resourceName,
                    Description = description,
                    ErrorTimeSpan = errorTimeSpan,
                    WarningTimeSpan = warningTimeSpan
                };

                if (specificBackup == null)
                {
                    // New entries are only created for the general SQL Backups category; without a
                    // connection whose backup section belongs to the application the reply is
                    // still OK and nothing is saved.
                    if (categoryName == "SQL Backups")
                    {
                        var connection = settingsModel.Connections.Where(c => c.Backup.ApplicationId == tempApplicationId).FirstOrDefault();
                        if (connection != null)
                        {
                            // A newly added specific backup takes the posted values.
                            connection.Backup.SpecificBackups.Add(tempBackup);
                            this.SaveSettingsAndClearCache(settingsModel);
                        }
                    }
                }
                else
                {
                    // Every matching specific backup across all connections is updated, with a
                    // file write after each match.
                    foreach (var c in settingsModel.Connections)
                    {
                        if (c.Backup.SpecificBackups != null && c.Backup.SpecificBackups.Count > 0)
                        {
                            var ssb = c.Backup.SpecificBackups.FirstOrDefault(sb => sb.DatabaseName == resourceName && sb.ApplicationId == tempApplicationId);
                            if (ssb != null)
                            {
                                ssb.ApplicationId = applicationId;
                                ssb.Description = description;
                                ssb.ErrorTimeSpan = errorTimeSpan;
                                ssb.WarningTimeSpan = warningTimeSpan;
                                this.SaveSettingsAndClearCache(settingsModel);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                result.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message);
            }

            return Response_Ok(response);
        }

        #region Helpers
        /// <summary>
        /// Returns null when the call may go on, or an error reply otherwise. The decoding changes
        /// only this method's copies, so callers keep their raw values. Argument checks run before
        /// authentication, so a call missing resourceName or categoryName gets a bad request even
        /// when unauthenticated; applicationName may be empty.
        /// </summary>
        private ApiCollection ValidateArgsAndConnection(string resourceName, string categoryName, string applicationName)
        {
            applicationName = UrlEncodedToString(applicationName);
            categoryName = UrlEncodedToString(categoryName);
            resourceName = UrlEncodedToString(resourceName);
            if (string.IsNullOrEmpty(resourceName))
            {
                return Response_BadRequest("-1", "Argument for 'resourceName' is missing.", "The name of the resource must be provided.");
            }

            if (string.IsNullOrEmpty(categoryName))
            {
                return Response_BadRequest("-1", "Argument for 'categoryName' is missing.", "The name of the category must be provided.");
            }

            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            return null;
        }

        /// <summary>
        /// Loads an HTML template embedded in this assembly. For example, the name SqlJobEdit reads
        /// the resource IM.MonitorAgent.SQL.Templates.SqlJobEdit.html.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            return EmbeddedResources.GetTemplate($"IM.MonitorAgent.SQL.Templates.{name}.html", Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// Builds the application dropdown. The optional first entry has value 0 and is selected
        /// when the current id is 0; the configured applications follow, sorted by name, with the
        /// one whose id matches marked selected. For id -1 no entry is selected.
        /// </summary>
        private List<FormSelectValue> CreateViewModelApplicationsList(SettingsModel settingsModel, int applicationId, bool allowNoApplication)
        {
            var applications = new List<FormSelectValue>();

            if (allowNoApplication)
            {
                applications.Add(new FormSelectValue() { DisplayValue = "- No Application -", Value = "0", Title = "", Attributes = applicationId == 0 ? "selected" : "" });
            }
            applications.AddRange(settingsModel.Applications.OrderBy(a => a.Name).Select(a => new FormSelectValue()
            {
                DisplayValue = a.Name,
                Value = a.ApplicationId.ToString(),
                Title = a.Description,
                Attributes = a.ApplicationId == applicationId ? "selected" : ""
            }));
            return applications;
        }

        /// <summary>
        /// Searches connections in order and returns the first statement whose DisplayName matches
        /// under the given application. -1 searches statements with application id 0, so an unknown
        /// application name reaches statements without an application. When nothing matches, the
        /// out value is an empty DatabaseConnection and null is returned.
        /// </summary>
        private static SqlStatement GetStatmentFromConnection(string resourceName, SettingsModel settingsModel, int applicationId, out DatabaseConnection databaseConnection)
        {
            SqlStatement statement = null;
            databaseConnection = new DatabaseConnection();

            foreach (var conn in settingsModel.Connections)
            {
                if (applicationId != -1)
                {
                    statement = conn.SqlStatements.FirstOrDefault(ss => ss.DisplayName == resourceName && ss.ApplicationId == applicationId);
                }
                else
                {
                    statement = conn.SqlStatements.FirstOrDefault(ss => ss.DisplayName == resourceName && ss.ApplicationId == 0);
                }

                if (statement != null)
                {
                    // The server and database shown in forms come from the connection string of
                    // the connection where the statement was found.
                    var dbConnect = new System.Data.SqlClient.SqlConnectionStringBuilder(conn.ConnectionString);
                    databaseConnection = new DatabaseConnection() { Server = dbConnect.DataSource, Database = dbConnect.InitialCatalog };
                    break;
                }
            }

            return statement;
        }

        /// <summary>
        /// Same search as GetStatmentFromConnection, over the Azure databases list instead of the
        /// SQL Server connections.
        /// </summary>
        private static SqlStatement GetStatmentFromAzure(string resourceName, SettingsModel settingsModel, int applicationId, out DatabaseConnection databaseConnection)
        {
            SqlStatement statement = null;
            databaseConnection = new DatabaseConnection();

            foreach (var conn in settingsModel.AzureSqlDatabases)
            {
                if (applicationId != -1)
                {
                    statement = conn.SqlStatements.FirstOrDefault(ss => ss.DisplayName == resourceName && ss.ApplicationId == applicationId);
                }
                else
                {
                    statement = conn.SqlStatements.FirstOrDefault(ss => ss.DisplayName == resourceName && ss.ApplicationId == 0);
                }

                if (statement != null)
                {
                    var dbConnect = new System.Data.SqlClient.SqlConnectionStringBuilder(conn.ConnectionString);
                    databaseConnection = new DatabaseConnection() { Server = dbConnect.DataSource, Database = dbConnect.InitialCatalog };
                    break;
                }
            }
            return statement;
        }

        /// <summary>
        /// Returns -1 for an empty name, for no configured applications, and for an unknown name.
        /// Names match exactly. A name containing missing application in any letter case is parsed
        /// as the number after the first #. For example, Missing application #12 splits into
        /// Missing application and 12, and int.Parse accepts the surrounding spaces and returns 12.
        /// Without a # or with a non-number this throws, so callers inside a try turn it into a 500
        /// reply.
        /// </summary>
        private static int GetApplicationIdFromName(string applicationName, SettingsModel settingsModel)
        {
            int applicationId = -1;
            if (!string.IsNullOrEmpty(applicationName))
            {
                if (settingsModel.Applications != null && settingsModel.Applications.Count > 0)
                {
                    var application = settingsModel.Applications.FirstOrDefault(a => a.Name == applicationName);
                    if (application != null)
                    {
                        applicationId = application.ApplicationId;
                    }
                    else
                    {
                        if (applicationName.ToLower().Contains("missing application"))
                        {
                            applicationId = int.Parse(applicationName.Split('#')[1]);
                        }
                    }

                }
            }
            return applicationId;
        }

        /// <summary>
        /// Finds the connection for a job action. SQL Jobs - Specific takes the first connection
        /// with a specific entry for the job under the application, and SQL Jobs takes the first
        /// connection whose general job section belongs to the application. Any other category, or
        /// no match, returns null.
        /// </summary>
        private static SettingsConnection GetConnection(SettingsModel settingsModel, SqlSourceHelper ssh, string resourceName, string categoryName, int applicationId)
        {
            SettingsConnection connection = null;
            if (string.Compare(categoryName, "SQL Jobs - Specific") == 0)
            {
                foreach (var con in settingsModel.Connections)
                {
                    if (con.Job.SpecificJobs != null && con.Job.SpecificJobs.Count > 0)
                    {
                        if (con.Job.SpecificJobs.Any(sj => sj.JobName == resourceName && sj.ApplicationId == applicationId))
                        {
                            connection = con;
                            break;
                        }
                    }
                }
            }
            else if (string.Compare(categoryName, "SQL Jobs") == 0)
            {
                // The filter and the inner check test the same condition, so the first connection
                // from the filtered sequence is taken.
                foreach (var con in settingsModel.Connections.Where(c => c.Job.ApplicationId == applicationId))
                {
                    if (con.Job.ApplicationId == applicationId)
                    {
                        connection = con;
                        break;
                    }
                }
            }

            return connection;
        }
        #endregion

        /// <summary>
        /// Returns an empty string for null, so ValidateArgsAndConnection can test the result with
        /// IsNullOrEmpty; otherwise URL escapes are decoded, for example Daily%20Load becomes Daily
        /// Load.
        /// </summary>
        internal static string UrlEncodedToString(string encodedString)
        {
            if (encodedString == null)
            {
                return string.Empty;
            }
            return PCLWebUtility.WebUtility.UrlDecode(encodedString);
        }

        /// <summary>
        /// An empty or null value becomes a zero time span in days.hours:minutes:seconds text form;
        /// any other value is URL-decoded and kept as text.
        /// </summary>
        internal static string UrlEncodedToTimeSpan(string encodedString)
        {
            if (string.IsNullOrEmpty(encodedString))
            {
                return "0.00:00:00";
            }
            return PCLWebUtility.WebUtility.UrlDecode(encodedString);
        }

        /// <summary>
        /// Create a collection of the possible metric as JSON.
        /// </summary>
        /// <param name="filter">The selected resource name and category type</param>
        /// <returns>The metrics.</returns>
        public ApiCollection Metrics(string filter = "")
        {
            // Metrics requires authentication like the other collection endpoints.
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // The metrics list is wrapped as a multi-item collection and sent with an ETag.
            return Response_Ok_WithEtag(CreateCollection_MultipleOk<System.Action>(GetMetrics(filter)));
        }

        /// <summary>
        /// Get the possible metrics for a resource based on its category.
        /// </summary>
        /// <param name="filter">Based on category.</param>
        /// <returns>List of possible metrics.</returns>
        private static List<System.Action> GetMetrics(string filter = "")
        {
            // Builds the same three hidden fields used by GetActions.
            var resourceNameField = new Field()
            {
                Name = "resourceName",
                FieldType = FieldType.Hidden,
                Description = "Name of the resource"
            };

            var categoryNameField = new Field()
            {
                Name = "categoryName",
                FieldType = FieldType.Hidden,
                Description = "Name of the category"
            };

            var applicationNameField = new Field()
            {
                Name = "applicationName",
                FieldType = FieldType.Hidden,
                Description = "Name of the application"
            };

            var fields = new List<Field> {resourceNameField, categoryNameField, applicationNameField};
            // A new empty list is returned for every filter, so Metrics answers with an empty
            // collection.
            var metrics = new List<System.Action>();
            return metrics;
        }
    }
}
