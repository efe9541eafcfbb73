/*
 * Serves the log file monitor's API: action descriptors, a cached Source of checked resources, and
 * configuration read, save, export and import. It also handles per-resource actions that show
 * details, clear errors, list log files and download one or all files. Most handlers read the JSON
 * settings file, turn it into a SettingsModel through LoadSettings, map the application name to an
 * id, and hand the work to CheckLogFileHelper. They wrap its result in a Collection with an
 * embedded HTML template. Each instance keeps two GUID cache keys, one for the built Source and
 * one for the remote configuration, and saving configuration evicts only the configuration entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.File;
using VALRITO.Models.Generic.Mustache.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.RegEx;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.LogFileEvents.Contracts;
using CYNOVIK.MonitorAgent.LogFileEvents.Helpers;
using LogFileEvent = CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings.LogFileEvent;
using LogFileContent = CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings.LogFileContent;
using SettingsModel = CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings.SettingsModel;

namespace CYNOVIK.MonitorAgent.LogFileEvents
{
    /// <summary>
    /// Instance state is limited to the two cache keys and the service settings. Handlers that need
    /// settings reread the file on each call outside a cache hit, so a change written by one
    /// handler is seen by the next uncached read.
    /// </summary>
    public class ServiceApi : ServiceApiBase, ILogFileEventsContract
    {
        /// <summary>
        /// Random per instance, so the cached RemoteConfiguration is tied to this object.
        /// SaveConfiguration removes this entry so the next read rebuilds it from the file.
        /// </summary>
        private string _configurationCacheKey;
        /// <summary>
        /// Random per-instance key for the cached Source. Nothing in this class removes it, so a
        /// built Source lives for DefaultCacheTime.
        /// </summary>
        private string _sourceCacheKey;
        /// <summary>
        /// Same settings object the base receives by ref. SaveConfiguration copies Debug and
        /// Environment into it, and its DefaultCacheTime sets how long both cache entries live.
        /// </summary>
        private IServiceSettings _settings;

        /// <summary>
        /// Builds the three action descriptors on every call. The filter argument is not read, so
        /// all three are always returned. The four Field objects are shared between the actions
        /// that list them.
        /// </summary>
        public static List<VALRITO.Models.Generic.Mustache.Actions.Action> GetActions(string filter = "")
        {
            var actions = new List<VALRITO.Models.Generic.Mustache.Actions.Action>();

            var resourceName = new VALRITO.Models.Generic.Mustache.Fields.Field
                        {
                            Name = "resourceName",
                            FieldType = VALRITO.Models.Generic.Mustache.Fields.FieldType.Text,
                            Description = "Name of the resource"
                        };

            var categoryName = new VALRITO.Models.Generic.Mustache.Fields.Field
                        {
                            Name = "categoryName",
                            FieldType = VALRITO.Models.Generic.Mustache.Fields.FieldType.Text,
                            Description = "Name of the category"
                        };

            var applicationName = new VALRITO.Models.Generic.Mustache.Fields.Field
                        {
                            Name = "applicationName",
                            FieldType = VALRITO.Models.Generic.Mustache.Fields.FieldType.Text,
                            Description = "Name of the application"
                        };

            // Hidden field type. Only the two paged GET actions list it; ClearErrors does not.
            var page = new VALRITO.Models.Generic.Mustache.Fields.Field
                        {
                            Name = "page",
                            FieldType = VALRITO.Models.Generic.Mustache.Fields.FieldType.Hidden,
                            Description = "Page to show"
                        };

            // ActionIds are parsed from fixed literals, so each action keeps the same id on every
            // call.
            actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action
                {
                    ActionId = Guid.Parse("C14358F8-1445-4E9F-99D3-AAFEE0D0C7BE"),
                    Name = "ShowDetails",
                    DisplayName = "Show details",
                    Description = "Show details",
                    Method = "GET",
                    Fields = new List<VALRITO.Models.Generic.Mustache.Fields.Field> { resourceName, categoryName, applicationName, page }
                });

            // POST and without a page field, since this action changes the stored settings instead
            // of paging through results.
            actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action
            {
                ActionId = Guid.Parse("32F39612-EEC8-44C5-A0C9-6C766C9531A1"),
                Name = "ClearErrors",
                DisplayName = "Clear error(s)",
                Description = "Clear this and all previous errors.",
                Method = "POST",
                Fields = new List<VALRITO.Models.Generic.Mustache.Fields.Field> { resourceName, categoryName, applicationName }
            });

            actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action
            {
                ActionId = Guid.Parse("E549D086-10EF-45E3-A4C6-694084AF09DB"),
                Name = "ShowLogFiles",
                DisplayName = "Show log file(s)",
                Description = "Shows a list of all log files.",
                Method = "GET",
                Fields = new List<VALRITO.Models.Generic.Mustache.Fields.Field> { resourceName, categoryName, applicationName, page }
            });

            return actions;
        }

        /// <summary>
        /// Reads settings fresh, resolves the application, and asks CheckLogFileHelper for one page
        /// with a fixed page size of 25 rows. Failures still return an OK response carrying the
        /// message through the Exception template, so the caller always gets a renderable
        /// collection.
        /// </summary>
        public ApiCollection ShowDetails(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {
                // Non-positive pages are clamped: page 0 or -3 becomes page 1. Larger values pass
                // through unchanged.
                if (page <= 0)
                    page = 1;

                var collection = new Collection();
                collection.Items = new List<Item>();
                var json = ReadFromSettingsFile();
                var settingsModel = LoadSettings(json);
                // An unknown application name yields id 0, which is passed on as is.
                var applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                collection.Items.Add(
                            new Item
                            {
                                Data = CheckLogFileHelper.GetDetails(settingsModel, resourceName, applicationId, 25, page)
                            });

                // The template name matches the action name and must exist as an embedded
                // resource; see GetTemplate.
                collection.Template = GetTemplate("ShowDetails");
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                var collection = new Collection();
                collection.Items = new List<Item>();
                // The error text puts the resource name and the exception message on two lines.
                var execException = new { Message = string.Format("Failed to Show Details '{0}'.\r\n{1}", resourceName, ex.Message) };
                collection.Items.Add(new Item
                {
                    Data = execException
                });
                collection.Template = GetTemplate("Exception");
                return Response_Ok_WithEtag(collection);
            }
        }

        /// <summary>
        /// Stamps the matching log file event with the current local time as its ClearDateTime and
        /// writes the whole settings model back to the file. Errors are answered with the Exception
        /// template and an OK status, as in ShowDetails.
        /// </summary>
        public ApiCollection ClearErrors(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                var collection = new Collection();
                collection.Items = new List<Item>();

                var json = ReadFromSettingsFile();
                var settingsModel = LoadSettings(json);
                var applicationId = GetApplicationIdFromName(settingsModel, applicationName);
                var resource = CheckLogFileHelper.GetLogFileEvent(settingsModel, resourceName, applicationId);
                // One captured instant is used for both the stored value and the confirmation
                // message, so the two agree.
                var clearDateTime = DateTime.Now;
                // The round-trip "O" format keeps fractional seconds and the local offset, so the
                // stored value can be parsed back exactly.
                resource.ClearDateTime = clearDateTime.ToString("O");
                // The full model is rewritten, not just this field. Neither cache key is removed
                // here, so a Source cached before this call is still returned until it expires.
                WriteToSettingsFileJson<SettingsModel>(settingsModel);

                collection.Items.Add(
                             new Item
                             {
                                 Data = new { Message = string.Format("Errors before '{0}' are now cleared and will not be shown again.", SourceHelper.GetFormattedFileTime(settingsModel, clearDateTime, true)) }
                             });

                collection.Template = GetTemplate("ClearErrors");
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                var collection = new Collection();
                collection.Items = new List<Item>();
                var execException = new { Message = string.Format("Failed to Clear Errors '{0}'.\r\n{1}", resourceName, ex.Message) };
                collection.Items.Add(new Item
                {
                    Data = execException
                });
                collection.Template = GetTemplate("Exception");
                return Response_Ok_WithEtag(collection);
            }
        }

        /// <summary>
        /// Same flow as ShowDetails with page size 25. A failure, however, returns an internal
        /// server error response carrying the message instead of the Exception template.
        /// </summary>
        public ApiCollection ShowLogFiles(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {
                // Clamped as in ShowDetails: 0 or below becomes 1.
                if (page <= 0)
                    page = 1;

                var collection = new Collection();
                collection.Items = new List<Item>();
                var json = ReadFromSettingsFile();
                var settingsModel = LoadSettings(json);
                var applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                collection.Items.Add(
                            new Item
                            {
                                Data = CheckLogFileHelper.GetLogFiles(settingsModel, resourceName, applicationId, 25, page)
                            });

                collection.Template = GetTemplate("ShowLogFiles");
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                var executedActionMessage = new ExecutedActionMessage();
                executedActionMessage.Message = string.Format("Failed to Show Log Files '{0}'.\r\n{1}", resourceName, ex.Message);
                executedActionMessage.StatusOk = false;
                // Only the formatted message reaches the response, as its detail text with code
                // "500".
                return Response_InternalServerError("500", "Exception", executedActionMessage.Message);
            }
        }

        /// <summary>
        /// Settings reading, application lookup and the file fetch run before the try block, so
        /// their exceptions go to the caller. The try covers only wrapping the Transfer in the
        /// collection. The response carries no ETag, unlike the template-based handlers.
        /// </summary>
        public ApiCollection DownloadLogFile(string resourceName, string categoryName, string applicationName, string identifier)
        {
            var json = ReadFromSettingsFile();
            var settingsModel = LoadSettings(json);
            var applicationId = GetApplicationIdFromName(settingsModel, applicationName);
            var transferFile = default(Transfer);

            // The identifier is passed through to CheckLogFileHelper untouched.
            transferFile = CheckLogFileHelper.GetFile(settingsModel, resourceName, applicationId, identifier);

            var collection = new Collection();
            collection.Items = new List<Item>();

            try
            {
                collection.Items.Add(
                             new Item
                             {
                                 Data = transferFile
                             });

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                return Response_Exception(ex, "Failed to download the file", "500");
            }
        }

        /// <summary>
        /// Same structure as DownloadLogFile, but the helper returns a single Transfer for all
        /// files as a zip.
        /// </summary>
        public ApiCollection DownloadAllLogFiles(string resourceName, string categoryName, string applicationName, string identifier)
        {
            var json = ReadFromSettingsFile();
            var settingsModel = LoadSettings(json);
            var applicationId = GetApplicationIdFromName(settingsModel, applicationName);
            var transferFile = default(Transfer);

            transferFile = CheckLogFileHelper.GetAllFilesAsZip(settingsModel, resourceName, applicationId, identifier);

            var collection = new Collection();
            collection.Items = new List<Item>();

            try
            {
                collection.Items.Add(
                             new Item
                             {
                                 Data = transferFile
                             });

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                return Response_Exception(ex, "Failed to download the file", "500");
            }
        }

        /// <summary>
        /// Loads a template from this assembly's embedded resources by building the manifest name.
        /// For example, "ShowDetails" becomes
        /// "IM.MonitorAgent.LogFileEvents.Templates.ShowDetails.html".
        /// </summary>
        private static Template GetTemplate(string name)
        {
            return EmbeddedResources.GetTemplate(string.Format("IM.MonitorAgent.LogFileEvents.Templates.{0}.html", name), Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// Returns the ApplicationId of the first application whose Name equals applicationName
        /// under string.Compare, which is case-sensitive, and 0 when none matches. Because
        /// string.Compare treats two nulls as equal, a null name matches the first application with
        /// a null Name.
        /// </summary>
        private static int GetApplicationIdFromName(SettingsModel settingsModel, string applicationName)
        {
            var app = settingsModel.Applications.Where(a => string.Compare(a.Name, applicationName) == 0).FirstOrDefault();
            var applicationId = 0;

            if (app != null)
                applicationId = app.ApplicationId;

            return applicationId;
        }

        /// <summary>
        /// Passes settings and connection by ref to the base, keeps the settings reference, and
        /// creates both cache keys fresh, so no existing cache entry can match them.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = settings;
            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns the cached Source when present. Otherwise it checks every configured resource,
        /// caches the result for DefaultCacheTime and returns it. On a cache hit no log file is
        /// checked again, so results can be as old as the cache time.
        /// </summary>
        public Source Source()
        {
            LogDebug("Request for /Source", null);

            // Authentication is checked before the cache, so an unauthenticated caller never gets
            // a cached Source.
            if (!IsAuthenticated())
            {
                LogDebug(string.Format("Request for /Source return Unauthorized"), null);
                return Source_Unauthorized();
            }

            LogDebug(string.Format("Cache key '{0}'", _sourceCacheKey), null);
            var cache = new Cache();
            // A null from the cache is treated as a miss and triggers the full rebuild below.
            var source = (Source)cache.Get(_sourceCacheKey);

            if (source == null)
            {
                var json = ReadFromSettingsFile();
                var settingsModel = LoadSettings(json);

                // Categories come from CategoriesHelper, and Applications is the settings list
                // reference itself.
                source = new Source
                {
                    Extensions = SourceExtensions.None,
                    Resources = new List<Resource>(),
                    Categories = CategoriesHelper.CreateCategories(),
                    Applications = settingsModel.Applications
                };

                // Event resources are added before content resources, so Resources keeps that
                // order.
                foreach (var logFileEvent in settingsModel.LogFileEvents)
                {
                    source.Resources.Add(CheckLogFileHelper.CheckLogFileEvent(logFileEvent, settingsModel));
                }

                foreach (var logFileContent in settingsModel.LogFileContents)
                {
                    source.Resources.Add(CheckLogFileHelper.CheckLogFileContent(logFileContent));
                }

                // Cached only after every resource is checked. If a check throws, nothing is
                // cached and the exception leaves this method.
                cache.Add(_sourceCacheKey, source, CachePriority.Default, _settings.DefaultCacheTime);
            }

            LogDebug("Return Source", null);
            return Source_Ok_WithEtag(source);
        }

        /// <summary>
        /// Lists every action from GetActions as one item each, stamped with this API's version.
        /// The filter is forwarded, but GetActions does not read it.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            var collection = new Collection();
            collection.Version = _version;
            collection.Items = new List<Item>();

            var actions = GetActions(filter);

            foreach (var action in actions)
            {
                var item = new Item();
                item.Data = action;
                collection.Items.Add(item);
            }

            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Returns the configuration from GetCollectionConfiguration. Any exception becomes a 500
        /// response with empty title and detail, so the cause is not included.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception)
            {
                return Response_InternalServerError("500", "", "");
            }
        }

        /// <summary>
        /// Takes the full settings as a JSON string and validates every log file event. Only if all
        /// checks pass does it update the live service settings, write the file and evict the
        /// cached configuration. The returned configuration is rebuilt from the file just written.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var jsonString = settings;
                var settingsModel = LoadSettings(jsonString);
                List<Error> errors;

                // All validation errors are returned together in the bad request, and neither the
                // file nor the live settings change.
                if (!IsValidConfiguration(settingsModel, out errors))
                {
                    return Response_BadRequest("", "Configuration error", "The configuration contains errors and was not saved update configuration and save again", errors);
                }

                // Live settings are updated before the write, so if writing throws, these two
                // values are already changed while the file still holds the old configuration.
                _settings.EnableDebugOutput = settingsModel.Debug;
                _settings.Environment = settingsModel.Environment;

                WriteToSettingsFileJson<SettingsModel>(settingsModel);

                var cache = new Cache();
                // Removing the entry makes GetCollectionConfiguration below read the file again
                // instead of returning the pre-save copy.
                cache.Remove(_configurationCacheKey);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while saving settings", ex.ToString());
            }
        }

        /// <summary>
        /// Applies the model to the shared settings object, writes the model to the file, then
        /// evicts the cached configuration. Unlike SaveConfiguration, it runs no validation.
        /// </summary>
        private void SaveSettingsAndClearCache(SettingsModel settingsModel)
        {
            var settings = _settings;

            // The local holds the same object as _settings, so property changes made through it
            // reach _settings.
            UpdateServiceSettingsFromModel(ref settings, settingsModel);
            WriteToSettingsFileJson<SettingsModel>(settingsModel);

            var cache = new Cache();
            cache.Remove(_configurationCacheKey);
        }

        /// <summary>
        /// Copies Debug and Environment from the model and sets DefaultCacheTime to a fixed 10,
        /// which SaveConfiguration does not do.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.EnableDebugOutput = settingsModel.Debug;
            settings.Environment = settingsModel.Environment;
            settings.DefaultCacheTime = 10;
        }

        /// <summary>
        /// Checks every log file event and collects all problems rather than stopping at the first,
        /// so the result is false if any error was added. Filter and both ErrorIfOnLine patterns
        /// are skipped when blank, while the LineContains, MatchDate and MatchValue patterns of
        /// both matches are always validated. LogFileContents are not checked here.
        /// </summary>
        private bool IsValidConfiguration(SettingsModel settingsModel, out List<Error> errors)
        {
            errors = new List<Error>();
            var isOk = true;

            foreach (var logFileEvent in settingsModel.LogFileEvents)
            {
                if (!string.IsNullOrWhiteSpace(logFileEvent.Filter) && !RegExValidator.IsRegExValid(logFileEvent.Filter))
                {
                    errors.Add(new Error { Code = "-1", Title = "Filter expression", Message = string.Format("Log File Event: {0}, filter '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.Filter) });
                    isOk = false;
                }

                if (!RegExValidator.IsRegExValid(logFileEvent.StartMatch.LineContains))
                {
                    errors.Add(new Error { Code = "-1", Title = "Start line expression", Message = string.Format("Log File Event: {0}, start line contains '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.StartMatch.LineContains) });
                    isOk = false;
                }

                if (!RegExValidator.IsRegExValid(logFileEvent.StartMatch.MatchDate))
                {
                    errors.Add(new Error { Code = "-1", Title = "Start match date expression", Message = string.Format("Log File Event: {0}, start match date '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.StartMatch.MatchDate) });
                    isOk = false;
                }

                if (!RegExValidator.IsRegExValid(logFileEvent.StartMatch.MatchValue))
                {
                    errors.Add(new Error { Code = "-1", Title = "Start match value expression", Message = string.Format("Log File Event: {0}, start match value '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.StartMatch.MatchValue) });
                    isOk = false;
                }

                if (!string.IsNullOrWhiteSpace(logFileEvent.StartMatch.ErrorIfOnLine) && !RegExValidator.IsRegExValid(logFileEvent.StartMatch.ErrorIfOnLine))
                {
                    errors.Add(new Error { Code = "-1", Title = "Start error if found on line expression", Message = string.Format("Log File Event: {0}, start error if found on line '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.StartMatch.ErrorIfOnLine) });
                    isOk = false;
                }

                if (!RegExValidator.IsRegExValid(logFileEvent.EndMatch.LineContains))
                {
                    errors.Add(new Error { Code = "-1", Title = "End line expression", Message = string.Format("Log File Event: {0}, end line contains '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.EndMatch.LineContains) });
                    isOk = false;
                }

                if (!RegExValidator.IsRegExValid(logFileEvent.EndMatch.MatchDate))
                {
                    errors.Add(new Error { Code = "-1", Title = "End match date expression", Message = string.Format("Log File Event: {0}, end match date '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.EndMatch.MatchDate) });
                    isOk = false;
                }

                if (!RegExValidator.IsRegExValid(logFileEvent.EndMatch.MatchValue))
                {
                    errors.Add(new Error { Code = "-1", Title = "End match value expression", Message = string.Format("Log File Event: {0}, end match value '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.EndMatch.MatchValue) });
                    isOk = false;
                }

                if (!string.IsNullOrWhiteSpace(logFileEvent.EndMatch.ErrorIfOnLine) && !RegExValidator.IsRegExValid(logFileEvent.EndMatch.ErrorIfOnLine))
                {
                    errors.Add(new Error { Code = "-1", Title = "End error if found on line expression", Message = string.Format("Log File Event: {0}, end error if found on line '{1}' is not a valid regular expression", logFileEvent.Name, logFileEvent.EndMatch.ErrorIfOnLine) });
                    isOk = false;
                }

                if (logFileEvent.IncludeFileByTime == null)
                {
                    errors.Add(new Error { Code = "-1", Title = "Include files by time", Message = string.Format("Log File Event: {0}, Include files by time is not set", logFileEvent.Name) });
                    isOk = false;
                }

                // A time span is required only for the three time-span modes. "1.00:00:00" parses
                // as one day, while "abc" makes TimeSpan.Parse throw and its message is added to
                // the error.
                if (logFileEvent.IncludeFileByTime == Models.Settings.IncludeFileByTime.CreatedClearTimeSpan ||
                    logFileEvent.IncludeFileByTime == Models.Settings.IncludeFileByTime.CreatedTimeSpan ||
                    logFileEvent.IncludeFileByTime == Models.Settings.IncludeFileByTime.ModifiedTimeSpan)
                {
                    try
                    {
                        TimeSpan.Parse(logFileEvent.IncludeFileTimeSpan);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(new Error { Code = "-1", Title = "File time span", Message = string.Format("Log File Event: {0}, file time span '{1}' is not a valid time span, error: {2}", logFileEvent.Name, logFileEvent.IncludeFileTimeSpan, ex.Message) });
                        isOk = false;
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// Deserializes settings JSON and replaces null Applications and LogFileContents with empty
        /// lists. LogFileEvents and Version are kept as deserialized, and no version upgrade runs
        /// here.
        /// </summary>
        public static SettingsModel LoadSettings(string jsonSettings)
        {
            var settingsModel = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);

            if (settingsModel.Applications == null)
                settingsModel.Applications = new List<Application>();

            if (settingsModel.LogFileContents == null)
                settingsModel.LogFileContents = new List<LogFileContent>();

            return settingsModel;
        }

        /// <summary>
        /// Returns the cached RemoteConfiguration or builds one from the settings file: the
        /// settings as compact JSON plus the schema from RemoteConfigJsonHelper, cached for
        /// DefaultCacheTime.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();
            var remoteConfiguration = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (remoteConfiguration == null)
            {
                remoteConfiguration = new RemoteConfiguration();

                // Reads the file through the base helper, bypassing LoadSettings and its
                // empty-list defaults.
                var settingsFile = ReadFromSettingsFileJson<SettingsModel>();
                var settingsObject = JObject.FromObject(settingsFile);

                remoteConfiguration.Settings = settingsObject.ToString(Formatting.None);
                remoteConfiguration.Schema = RemoteConfigJsonHelper.GetSchema();

                cache.Add(_configurationCacheKey, remoteConfiguration, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(remoteConfiguration);
        }

        /// <summary>
        /// Returns the stored settings as indented JSON in a single-item collection. Unlike
        /// Configuration it does not use the cache, and failures are logged before a 500 response.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var settingsFile = ReadFromSettingsFileJson<SettingsModel>();
                var settingsObject = JObject.FromObject(settingsFile);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(settingsObject.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        /// <summary>
        /// Saves through SaveConfiguration, so the same authentication, validation and cache
        /// eviction apply, and a response with an error, such as the validation bad request, is
        /// returned unchanged. On success the file is read again and returned as indented JSON, as
        /// ExportConfiguration does.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                    return saved;

                var settingsFile = ReadFromSettingsFileJson<SettingsModel>();
                var settingsObject = JObject.FromObject(settingsFile);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(settingsObject.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get import configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }
    }
}
