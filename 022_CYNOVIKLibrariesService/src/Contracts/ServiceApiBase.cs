/*
 * Shared base for the service's web API endpoints. Request-handling methods read
 * WebOperationContext.Current, check the X-ApiKey header and return ApiCollection envelopes
 * stamped with the version and the request URI. Successful results go through
 * Response_Ok_WithEtag, which answers 304 with no body when the client's If-None-Match equals the
 * computed ETag. Error helpers fill an Error object and route through CollectionResponseError,
 * which sets the status. Information builds a service description from WMI, the assembly and the
 * settings, and caches it per request URL. Static helpers read and write a JSON settings file and
 * edit the executable's config file, and derived classes supply Actions, Configuration and
 * SaveConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel.Web;
using System.Text;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Models.Generic.Diagnostics;
using VALRITO.Models.Generic.File;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Service.Helpers;
using CYNOVIK.Libraries.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Collection = CYNOVIK.Libraries.Model.Api.v2.Collection;
using LogLevel = VALRITO.Models.Generic.Diagnostics.LogLevel;

namespace CYNOVIK.Libraries.Service.Contracts
{
    /// <summary>
    /// The logger base supplies the logging calls and GetLog used by the diagnostics endpoints.
    /// </summary>
    public abstract class ServiceApiBase : Log4NetLogger, CYNOVIK.Libraries.Contracts.ServiceContracts.IBaseContract
    {
        public readonly string _currentUser;
        /// <summary>
        /// Read for DefaultCacheTime and Environment, and by reflection for an optional
        /// InMaintenanceMode property.
        /// </summary>
        private IServiceSettings _settings;
        public readonly string _version;
        /// <summary>
        /// Its assembly, not this library's, provides the build version, the diagnostics folder and
        /// the name and version written into diagnostics.
        /// </summary>
        private readonly Type _executingDllType;
        /// <summary>
        /// Its XApiKey is compared with each request's X-ApiKey header in IsAuthenticated.
        /// </summary>
        protected ApiConnection _apiConnection;


        #region Methods

        /// <summary>
        /// Settings are handed to the logger base first, and then the arguments are stored in the
        /// fields.
        /// </summary>
        public ServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, Type executingDllType) : base(ref settings)
        {
            _version = version;
            _apiConnection = apiConnection;
            _currentUser = currentUser;
            _settings = settings;
            _executingDllType = executingDllType;
        }

        /// <summary>
        /// Checks if the Windows Service is alive, works if the process is running and service is alive
        /// </summary>
        /// <returns></returns>
        public bool IsAlive()
        {
            // Every call that reaches this method gets true; no further check is made.
            return true;
        }

        /// <summary>
        /// Should collect information for, working directory, windows service account and such
        /// </summary>
        /// <returns></returns>
        public virtual ApiCollection Information()
        {
            try
            {
                // Authentication runs before the cache lookup, so an unauthenticated caller never
                // receives cached data.
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // The full request URI is the cache key, so each distinct URI gets its own cached
                // entry.
                var url = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString();

                var cache = new Cache();
                // The cast assumes whatever is stored under this key is an Information; a null
                // result triggers the rebuild below.
                var information = (VALRITO.Models.Generic.Artifacts.Information)cache.Get(url);

                Collection collection;

                if (information == null)
                {
                    information = new VALRITO.Models.Generic.Artifacts.Information
                    {
                        Type = ArtifactType.Service,
                        Version = _version,
                        Properties = new Dictionary<string, string>()
                    };

                    try
                    {
                        // Maps each output key to the Win32_Service property it is read from. For
                        // example, ServiceAccount comes from StartName.
                        var serviceDetails = new Dictionary<string, string>();
                        serviceDetails.Add("ServiceName", "Name");
                        serviceDetails.Add("DisplayName", "DisplayName");
                        serviceDetails.Add("ServiceAccount", "StartName");
                        serviceDetails.Add("PathName", "PathName");

                        foreach (var serviceDetail in GetServiceInfoByPropertyName(serviceDetails))
                        {
                            // PathName holds the service executable path. Only its directory is
                            // kept, under InstallationPath, and a value that Path.GetDirectoryName
                            // rejects is logged and skipped.
                            if (serviceDetail.Key == "PathName")
                            {
                                try
                                {
                                    information.Properties.Add("InstallationPath", Path.GetDirectoryName(serviceDetail.Value));
                                }
                                catch (Exception ex)
                                {
                                    LogInformation(
                                        "Could not get service information (InstallationPath) from value: " +
                                        serviceDetail.Value + ", Exception:", ex);
                                }
                            }
                            else
                            {
                                information.Properties.Add(serviceDetail.Key, serviceDetail.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A WMI failure is logged but does not abort the request; the fallbacks
                        // below fill in the keys that are still missing.
                        LogError("Could not get service information Exception:", ex);
                    }

                    // Fallback used when no service row matched this process or PathName failed.
                    // The assembly's CodeBase is a file URI, so it is converted to a local path
                    // before its directory is taken.
                    if (!information.Properties.ContainsKey("InstallationPath"))
                    {
                        var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                        var path = new Uri(codeBase).LocalPath;
                        information.Properties.Add("InstallationPath", Path.GetDirectoryName(path));
                    }

                    if (!information.Properties.ContainsKey("ServiceAccount"))
                    {
                        // Fallback to the user passed to the constructor.
                        information.Properties.Add("ServiceAccount", _currentUser);
                    }

                    information.Properties.Add("MachineName", Environment.MachineName);
                    // The version comes from the file version resource of the derived type's
                    // assembly.
                    var ver = FileVersionInfo.GetVersionInfo(_executingDllType.Assembly.Location);
                    information.Properties.Add("BuildInformation", ver.ProductVersion);
                    try
                    {
                        // The property is looked up by reflection because only some settings types
                        // have it. A missing or non-bool property is ignored, and any reflection
                        // error is swallowed by the empty catch.
                        var maintenanceMode = _settings.GetType().GetProperty("InMaintenanceMode");
                        if (maintenanceMode != null)
                        {
                            if (maintenanceMode.PropertyType == typeof(bool))
                            {
                                bool value;
                                value = (bool)maintenanceMode.GetValue(_settings);
                                // When the flag is true, a warning goes into Errors, which is
                                // created on demand. In either case the flag is reported as
                                // lowercase text, "true" or "false".
                                if (value)
                                {
                                    if (information.Errors == null)
                                        information.Errors = new Dictionary<string, string>();

                                    information.Errors.Add("Maintenance mode", "Note: This service is in maintenance mode (should only be in this state during update of Gallerel)");
                                }
                                information.Properties.Add("InMaintenanceMode", value.ToString().ToLower());
                            }
                        }
                    }
                    catch
                    { }

                    // Only a freshly built object is cached, for DefaultCacheTime. Calls for the
                    // same URI within that time skip WMI and reflection entirely.
                    cache.Add(url, information, CachePriority.Default, _settings.DefaultCacheTime);
                }

                collection = CreateCollection_SingleOk(information);
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while collecting information", ex.Message);
            }
        }
        /// <summary>
        /// Derived services implement these endpoints, using the response helpers below to build
        /// their results.
        /// </summary>
        public abstract ApiCollection Actions(string filter = "");

        public abstract ApiCollection Configuration();
        /// <summary>
        /// Must be overridden
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public abstract ApiCollection SaveConfiguration(string configuration);

        /// <summary>
        /// Wraps one object as the only Item of a new collection. Version and Href are filled in
        /// later by the response helper.
        /// </summary>
        public Collection CreateCollection_SingleOk(object obj)
        {
            var tempCollect = new Collection {Items = new List<Item>()};

            var item = new Item {Data = obj};
            tempCollect.Items.Add(item);

            return tempCollect;
        }

        /// <summary>
        /// Each element becomes its own Item, in list order. An empty list gives an empty Items
        /// list, and a null list throws in the foreach.
        /// </summary>
        public Collection CreateCollection_MultipleOk<T>(List<T> objects)
        {
            var tempCollect = new Collection {Items = new List<Item>()};

            foreach (object item in objects)
            {
                var obj = item;
                var dataItem = new Item {Data = obj};
                tempCollect.Items.Add(dataItem);
            }

            return tempCollect;
        }

        /// <summary>
        /// Collects the diagnostic log files of the service into a compressed download
        /// </summary>
        /// <returns></returns>
        public ApiCollection DiagnosticsDownload()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                byte[] compressedData;
                // Header text placed in the archive alongside the log files. It is built on each
                // call, so the timestamp is the request time.
                var contents = new StringBuilder();

                contents.AppendLine("Gallerel diagnostics files that could contain vital information that could help us solve problem, attach this file in case you need to contact our support at support@vendor.example");
                contents.AppendLine();
                contents.AppendLine("Assembly Information");
                contents.AppendLine(string.Format("Name: {0}", _executingDllType.Assembly.GetName().Name));
                contents.AppendLine(string.Format("Version: {0}", _executingDllType.Assembly.GetName().Version));
                contents.AppendLine();
                contents.AppendLine(string.Format("This file was automatically generated {0}", DateTimeOffset.Now));

                // The folder of the derived type's assembly is the one handed to FileHelper.
                var codeBase = Path.GetDirectoryName(_executingDllType.Assembly.Location);

                // The bytes are copied out inside the using block, so they remain available after
                // the stream is disposed.
                using (var transformedStream = Streams.Compress(FileHelper.DiagnosticsLogFilesZipStream(codeBase, contents.ToString())))
                {
                    compressedData = transformedStream.ToArray();
                }

                // Size is the length of the byte array actually sent, so it always matches
                // Content.
                var transferObject = new Transfer
                {
                    Name = "Gallerel.diagnostic.log.json.zip",
                    ContentType = "application/octet-stream",
                    Size = compressedData.Length,
                    Content = compressedData,
                    Format = FileFormat.Binary
                };

                return Response_Ok_WithEtag(CreateCollection_SingleOk(transferObject));
            }
            catch (Exception ex)
            {
                // Unlike Information, failures here go through Response_Exception, which adds
                // inner-exception messages and SQL error numbers.
                return Response_Exception(ex, "Error while collecting diagnostic files");
            }
        }

        public ApiCollection DiagnosticsSearch(int page = 1, int numberOfItems = 25, int level = -1, string fromDate = "", string toDate = "", string filter = "")
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                LogLevel? logLevelToFilterOn = null;

                // A level below zero means no level filter. Any non-negative value is cast
                // straight to LogLevel; for example, 2 becomes (LogLevel)2.
                if (level >= 0)
                {
                    logLevelToFilterOn = (LogLevel)level;
                }

                // Only zero is replaced: page 0 becomes 1, and numberOfItems 0 becomes 20 even
                // though the parameter default is 25. Negative values pass unchanged to GetLog.
                if (page == 0)
                {
                    page = 1;
                }

                if (numberOfItems == 0)
                {
                    numberOfItems = 20;
                }

                DateTime? fDate = null;
                DateTime? tDate = null;

                // A date that fails DateTime.TryParse is treated as absent, so the range stays
                // open on that side instead of the request failing.
                if (!string.IsNullOrWhiteSpace(fromDate))
                {
                    DateTime fD;
                    if (DateTime.TryParse(fromDate, out fD))
                    {
                        fDate = fD;
                    }
                }

                if (!string.IsNullOrWhiteSpace(toDate))
                {
                    DateTime tD;
                    if (DateTime.TryParse(toDate, out tD))
                    {
                        tDate = tD;
                    }
                }

                // GetLog is inherited; each entry it returns is wrapped as its own Item.
                var filteredLog = GetLog(page, numberOfItems, logLevelToFilterOn, fDate, tDate, filter);
                var res = new Collection();
                res.Items = new List<Item>();

                foreach (var i in filteredLog)
                {
                    var k = new Item();
                    k.Data = i;
                    res.Items.Add(k);
                }

                return Response_Ok_WithEtag(res);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while collecting information", ex.Message);
            }
        }

        /// <summary>
        /// Compares the header with the configured key, ignoring case. A missing header, no current
        /// web context or any exception gives false rather than an error.
        /// </summary>
        protected bool IsAuthenticated()
        {
            try
            {
                var apiKeyHeader = WebOperationContext.Current.IncomingRequest.Headers.Get("X-ApiKey");
                if (apiKeyHeader != null && string.Compare(_apiConnection.XApiKey.ToString(), apiKeyHeader, true) == 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts through JObject and writes indented JSON, replacing the whole file named by the
        /// SettingsFile app setting.
        /// </summary>
        public static void WriteToSettingsFileJson<T>(T settingsModel)
        {
            var json = JObject.FromObject(settingsModel);
            WriteToSettingsFile(json.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Reads the whole SettingsFile and deserializes it to T. A missing app setting or file
        /// makes the StreamReader constructor throw to the caller.
        /// </summary>
        public static T ReadFromSettingsFileJson<T>()
        {
            return JsonConvert.DeserializeObject<T>(ReadFromSettingsFile());
        }

        protected static string ReadFromSettingsFile()
        {
            string json;
            using (var stream = new StreamReader(ConfigurationManager.AppSettings["SettingsFile"]))
            {
                json = stream.ReadToEnd();
                stream.Close();
            }
            return json;
        }

        /// <summary>
        /// Uses the same SettingsFile key as the readers, so a write followed by a read round-trips
        /// through the same path.
        /// </summary>
        protected static void WriteToSettingsFile(string settings)
        {
            File.WriteAllText(ConfigurationManager.AppSettings["SettingsFile"], settings);
        }

        /// <summary>
        /// The returned stream is positioned at 0 and holds the text in StreamWriter's default
        /// UTF-8 encoding. Null or empty input returns null, not an empty stream. The writer is
        /// left undisposed because disposing it would close the stream.
        /// </summary>
        protected Stream GenerateStreamFromString(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                stream.Position = 0;

                return stream;
            }

            return null;
        }

        /// <summary>
        /// Same envelope as Response_Ok_WithEtag, but always 200 with no ETag header, so a client
        /// can never get 304 from it.
        /// </summary>
        public ApiCollection Response_Ok(Collection collection)
        {
            // Update collection to be valid by adding collection version and href
            collection.Version = _version;
            collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;

            var apiCollection = new ApiCollection();
            apiCollection.Collection = collection;

            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;
            response.ContentType = "application/json";
            response.StatusCode = HttpStatusCode.OK;

            return apiCollection;
        }

        public ApiCollection Response_Ok_WithEtag(Collection collection)
        {
            // Update collection to be valid by adding collection version and href
            collection.Version = _version;
            collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;

            var apiCollection = new ApiCollection();
            apiCollection.Collection = collection;

            //Generate ETag value (must match value generated during cache creation)
            var ifNoneMatchHeader = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");
            // CreateETag receives the envelope after Version and Href are set.
            var etag = ETagCreator.CreateETag(apiCollection);

            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;

            // The comparison is exact, so a header listing several tags or a weak W/ tag does not
            // match and gets a full 200. On a match the caller receives null with status 304 and
            // the ETag header.
            if (!String.IsNullOrEmpty(ifNoneMatchHeader) && etag == ifNoneMatchHeader)
            {
                //The content is the same, return without data
                response.Headers.Add("ETag", etag);
                response.ContentType = "application/json";
                response.StatusCode = HttpStatusCode.NotModified;
                return null;
            }

            //Data Missmatch, return with data and with ETag
            response.Headers.Add("ETag", etag);
            response.ContentType = "application/json";
            response.StatusCode = HttpStatusCode.OK;
            return apiCollection;
        }

        /// <summary>
        /// Only a SqlException replaces the code with its error number and the title with its type
        /// name. Every inner message is appended in order; for example, outer "a" with inner "b"
        /// gives "Exception: 'a', InnerException: 'b'".
        /// </summary>
        protected ApiCollection Response_Exception(Exception ex, string title = "Internal Server Error",
            string code = "500")
        {
            if (ex.GetType() == typeof(SqlException))
            {
                var exSql = (SqlException)ex;
                code = exSql.Number.ToString();
                title = exSql.GetType().ToString();
            }
            var message = string.Format("Exception: '{0}'", ex.Message);

            var innerException = ex.InnerException;
            while (innerException != null)
            {
                message = string.Format("{0}, InnerException: '{1}'", message, innerException.Message);
                innerException = innerException.InnerException;
            }

            return Response_InternalServerError(code, title, message);
        }

        /// <summary>
        /// The error helpers share one shape: Error holds the code, title and message, and each
        /// extra Error becomes its own Item. The status is set by CollectionResponseError.
        /// </summary>
        protected ApiCollection Response_BadRequest(string code, string title, string message,
            List<Error> errors = null)
        {
            var apiCollection = new ApiCollection();
            apiCollection.Collection = new Collection();
            apiCollection.Collection.Error = new Error();
            apiCollection.Collection.Error.Code = code;
            apiCollection.Collection.Error.Title = title;
            apiCollection.Collection.Error.Message = message;

            apiCollection.Collection.Items = new List<Item>();
            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item() {Data = error});
                }
            }

            return CollectionResponseError(HttpStatusCode.BadRequest, apiCollection);
        }

        /// <summary>
        /// Same layout as Response_BadRequest, with status 404.
        /// </summary>
        protected ApiCollection Response_NotFound(string code, string title, string message,
            List<Error> errors = null)
        {
            var apiCollection = new ApiCollection();
            apiCollection.Collection = new Collection();
            apiCollection.Collection.Error = new Error();
            apiCollection.Collection.Error.Code = code;
            apiCollection.Collection.Error.Title = title;
            apiCollection.Collection.Error.Message = message;

            apiCollection.Collection.Items = new List<Item>();
            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item() {Data = error});
                }
            }

            return CollectionResponseError(HttpStatusCode.NotFound, apiCollection);
        }

        /// <summary>
        /// The loaded template is the only entry of Template.data, and the result then takes the
        /// ETag path like any other success.
        /// </summary>
        protected ApiCollection Response_Ok_WithTemplate(Collection collection, string templateName)
        {
            var fileTemplate = new Template();
            fileTemplate.data = new List<object>() {FileHelper.LoadTemplate(templateName)};

            collection.Template = fileTemplate;

            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Same layout, with status 500. Items is an empty list, not null, when errors is null.
        /// </summary>
        protected ApiCollection Response_InternalServerError(string code, string title, string message,
            List<Error> errors = null)
        {
            var apiCollection = new ApiCollection();
            apiCollection.Collection = new Collection();
            apiCollection.Collection.Error = new Error();
            apiCollection.Collection.Error.Code = code;
            apiCollection.Collection.Error.Title = title;
            apiCollection.Collection.Error.Message = message;

            apiCollection.Collection.Items = new List<Item>();
            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item() {Data = error});
                }
            }

            return CollectionResponseError(HttpStatusCode.InternalServerError, apiCollection);
        }

        /// <summary>
        /// Fixed 401 body. Unlike the other error helpers, it leaves Items null.
        /// </summary>
        protected ApiCollection Response_Unauthorized()
        {
            var apiCollection = new ApiCollection();
            apiCollection.Collection = new Collection();
            apiCollection.Collection.Error = new Error();
            apiCollection.Collection.Error.Code = "401";
            apiCollection.Collection.Error.Title = "Unauthorized";
            apiCollection.Collection.Error.Message = "You are not authorized to use this service";

            return CollectionResponseError(HttpStatusCode.Unauthorized, apiCollection);
        }

        /// <summary>
        /// Passes null, so the 501 response has no body, and no Version or Href is stamped.
        /// </summary>
        protected ApiCollection Response_NotImplemented()
        {
            return CollectionResponseError(HttpStatusCode.NotImplemented, null);
        }

        /// <summary>
        /// Same layout as the other error helpers, with status 501.
        /// </summary>
        protected ApiCollection Response_NotImplemented(string code, string title, string message,
            List<Error> errors = null)
        {
            var apiCollection = new ApiCollection();
            apiCollection.Collection = new Collection();
            apiCollection.Collection.Error = new Error();
            apiCollection.Collection.Error.Code = code;
            apiCollection.Collection.Error.Title = title;
            apiCollection.Collection.Error.Message = message;

            apiCollection.Collection.Items = new List<Item>();
            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item() {Data = error});
                }
            }

            return CollectionResponseError(HttpStatusCode.NotImplemented, apiCollection);
        }

        /// <summary>
        /// Applies the same conditional 304 logic to a Source stamped with version, machine name
        /// and environment. A matching If-None-Match returns null.
        /// </summary>
        public Source Source_Ok_WithEtag(Source source)
        {
            source.Version = _version;
            source.Server = Environment.MachineName;
            source.Environment = _settings.Environment;

            //Generate ETag value (must match value generated during cache creation)
            var ifNoneMatchHeader = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");
            var etag = ETagCreator.CreateETag(source);

            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;

            if (!String.IsNullOrEmpty(ifNoneMatchHeader) && etag == ifNoneMatchHeader)
            {
                //The content is the same, return without data
                response.Headers.Add("ETag", etag);
                response.ContentType = "application/json";
                response.StatusCode = HttpStatusCode.NotModified;
                return null;
            }

            //Data Missmatch, return with data and with ETag
            response.Headers.Add("ETag", etag);
            response.ContentType = "application/json";
            response.StatusCode = HttpStatusCode.OK;
            return source;
        }

        /// <summary>
        /// Sets 401 and JSON content type but returns null, so the response body is empty.
        /// </summary>
        protected Source Source_Unauthorized()
        {
            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;
            response.StatusCode = HttpStatusCode.Unauthorized;
            response.ContentType = "application/json";

            return null;
        }

        /// <summary>
        /// Replaces every entry in the executable's connectionStrings section with the given list,
        /// so an empty list leaves the section empty. The section is saved and then refreshed, so
        /// later ConfigurationManager reads see the new values without a restart.
        /// </summary>
        protected static void SetConnectionStrings(List<ConnectionStringSettings> connectionStrings)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = (ConnectionStringsSection) config.GetSection("connectionStrings");
            section.ConnectionStrings.Clear();

            foreach (var connection in connectionStrings)
            {
                section.ConnectionStrings.Add(connection);
            }

            config.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        /// <summary>
        /// Only updates an existing entry. For an unknown key the indexer returns null and the
        /// assignment throws.
        /// </summary>
        protected static void SetConnectionString(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = (ConnectionStringsSection) config.GetSection("connectionStrings");
            section.ConnectionStrings[key].ConnectionString = value;

            config.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        /// <summary>
        /// Updates the key when it exists and adds it otherwise. The refresh makes later
        /// AppSettings reads return the new value.
        /// </summary>
        protected static void SetAppSetting(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings.AllKeys.Contains(key))
            {
                config.AppSettings.Settings[key].Value = value;
            }
            else
            {
                config.AppSettings.Settings.Add(key, value);
            }

            config.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("appSettings");
        }
       
        /// <summary>
        /// Every error response passes through here. Href and Version are stamped only when a
        /// collection exists, which allows the bodiless 501.
        /// </summary>
        private ApiCollection CollectionResponseError(HttpStatusCode errorCode, ApiCollection apiCollection)
        {
            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;
            response.StatusCode = errorCode;
            response.ContentType = "application/json";

            if (apiCollection != null && apiCollection.Collection != null)
            {
                // Update collection to be valid by adding collection version and href
                apiCollection.Collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
                apiCollection.Collection.Version = _version;
            }
            return apiCollection;
        }

        /// <summary>
        /// Takes a map from output key to WMI property name and returns output key to value for
        /// each Win32_Service whose ProcessId is this process. For example, {ServiceAccount:
        /// StartName} yields the service's start account under ServiceAccount. A process that is
        /// not a service matches no rows and yields an empty map.
        /// </summary>
        private Dictionary<string, string> GetServiceInfoByPropertyName(Dictionary<string, string> getProperties)
        {
            var processDetails = new Dictionary<string, string>();

            // Get service info through WMI ManagementObject
            int pid = Process.GetCurrentProcess().Id;
            string Query =
                "SELECT * FROM Win32_Service where ProcessId = " + pid;
            var searcher = new ManagementObjectSearcher(Query);

            foreach (ManagementObject service in searcher.Get())
            {
                foreach (PropertyData prop in service.Properties)
                {
                    // Matching is by exact WMI property name. The key of the matching map entry
                    // becomes the result key.
                    if (getProperties.Any(p => p.Value == prop.Name))
                    {
                        var key = getProperties.Where(p => p.Value == prop.Name).Single().Key;
                        processDetails.Add(key, prop.Value.ToString());
                    }
                }
            }

            return processDetails;
        }

        /// <summary>
        ///     Test connection using Ping. Returns false if no connection could be made, true if connection could be made.
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        protected bool IsServerAvailableUsingPing(string serverName)
        {
            // Waits at most 1500 ms for a reply. Any exception, such as an unresolvable host name,
            // also yields false.
            try
            {
                PingReply reply;
                using (Ping pingSender = new Ping())
                {
                    reply = pingSender.Send(serverName, 1500);
                }

                return reply.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
