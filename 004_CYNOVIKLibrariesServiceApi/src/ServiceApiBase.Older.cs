/*
 * Abstract base for WCF web-HTTP services that answer with Collection+JSON-style envelopes and set
 * status, content type and ETag on the current WebOperationContext response. Information and Log
 * first check the X-ApiKey header through IsAuthenticated, then build a Collection and pass it to
 * a Response_* method, which stamps the version and request URI onto it. Information reads the
 * hosting service's details from WMI, falls back to the assembly path and the constructor's user,
 * and caches the result under the request URI for the configured time. Static helpers read and
 * write a JSON settings file named by the SettingsFile app setting and rewrite the exe's
 * connection strings and app settings. Every method that touches WebOperationContext.Current works
 * only while a request is being handled.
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
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Models.Generic.Diagnostics;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.ServiceApi.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.ServiceApi
{
    public abstract class ServiceApiBase : Log4NetLogger, IBaseContract
    {
        /// <summary>
        /// Settings are passed by ref to the base logger and also kept here; the fields copy the
        /// references current at construction, so reassigning the caller's variables afterwards
        /// does not change what this instance uses.
        /// </summary>
        public ServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser,ref IServiceSettings settings)
            : base(ref settings)
        {
            _version = version;
            _apiConnection = apiConnection;
            _currentUser = currentUser;
            _settings = settings;
        }

        #region Shared Methods

        public bool IsAlive()
        {
            // Returns true with no API key check, so it shows only that the call reached the
            // service.
            return true;
        }

        public ApiCollection Information()
        {
            try
            {
                // Authentication runs before the cache is read, so an unauthenticated caller never
                // gets cached data.
                if (!IsAuthenticated()) return Response_Unauthorized();

                // The cache key is the full request URI, including any query string, so URIs that
                // differ only in their query get separate entries.
                var relativeUri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString();
                var cache = new Cache();
                // Null when nothing is cached; if the key holds another type the cast throws and
                // the outer catch turns it into a 500.
                var info = (Information) cache.Get(relativeUri);

                if (info == null)
                {
                    info = new Information();
                    info.Type = ArtifactType.AgentInformation;
                    info.Version = _version;
                    info.Properties = new Dictionary<string, string>();

                    try
                    {
                        // Maps each output key to a Win32_Service property name;
                        // GetServiceInfoByPropertyName matches on the values and returns results
                        // under the keys, e.g. the WMI StartName comes back as ServiceAccount.
                        var getProperties = new Dictionary<string, string>();
                        getProperties.Add("ServiceName", "Name");
                        getProperties.Add("DisplayName", "DisplayName");
                        getProperties.Add("ServiceAccount", "StartName");
                        getProperties.Add("PathName", "PathName");

                        var serviceProperties = GetServiceInfoByPropertyName(getProperties);
                       
                        foreach (var property in serviceProperties)
                        {
                            // PathName is the service executable's path; only its directory is
                            // kept, under InstallationPath.
                            if (property.Key == "PathName")
                            {
                                info.Properties.Add("InstallationPath", Path.GetDirectoryName(property.Value));
                            }
                            else
                            {
                                info.Properties.Add(property.Key, property.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A WMI failure is only logged; the fallbacks below still fill
                        // InstallationPath and ServiceAccount, as they also do when the process is
                        // not a Windows service and the query returns no rows.
                        LogError("Could not get service information Exception:", ex);
                    }

                    if (!info.Properties.ContainsKey("InstallationPath"))
                    {
                        // CodeBase is a file URI, so LocalPath turns it into a file-system path
                        // before the directory is taken.
                        var codeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                        info.Properties.Add("InstallationPath", Path.GetDirectoryName(codeBase));
                    }

                    if (!info.Properties.ContainsKey("ServiceAccount"))
                    {
                        // Without a service account from WMI, the user name given to the
                        // constructor is reported instead.
                        info.Properties.Add("ServiceAccount", _currentUser);
                    }
              

                    info.Properties.Add("MachineName", Environment.MachineName);

                    var assembly = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    info.Properties.Add("BuildInformation", assembly.ProductVersion);
                    // Only a freshly built Information is cached, for _settings.DefaultCacheTime;
                    // a cache hit skips every step above.
                    cache.Add(relativeUri, info, CachePriority.Normal, _settings.DefaultCacheTime);
                }

                var collection = CreateCollection_SingleOk(info);
                // May send 304 with a null body when the client's ETag matches.
                return Response_Ok_WithEtag(collection);

            }
            catch (Exception ex)
            {
                // Any failure, including in the response helpers, becomes a 500 whose message is
                // the exception text.
                return Response_InternalServerError("500", "Error while collecting information", ex.Message);
            }
        }

        public Collection CreateCollection_SingleOk(object obj)
        {
            // Wraps one object as the only Item of a new Collection; version and href are added
            // later by a Response_* method.
            var collection = new Collection {Items = new List<Item>()};

            var item = new Item {Data = obj};
            collection.Items.Add(item);

            return collection;
        }

        public Collection CreateCollection_MultipleOk<T>(List<T> objects)
        {
            var collection = new Collection {Items = new List<Item>()};

            // One Item per element in list order; an empty list gives an empty Items list.
            foreach (var obj in objects)
            {
                object itemRow = obj;
                var item = new Item {Data = itemRow};
                collection.Items.Add(item);
            }

            return collection;
        }

        public ApiCollection Log(int page = 1, int numberOfItems = 25, int level = -1, string fromDate = "", string toDate = "", string filter = "")
        {
            ApiCollection apiCollection;
            try
            {
                if (!IsAuthenticated())
                {
                    apiCollection = Response_Unauthorized();
                }
                else
                {
                    // A negative level means no level filter; a non-negative value is cast to
                    // LogLevel without checking it names a defined member.
                    LogLevel? logLevel = null;
                    if (level >= 0)
                        logLevel = (LogLevel) level;

                    // An explicit 0 becomes page 1 and 20 items (the parameter default is 25);
                    // negative values pass through unchanged.
                    if (page == 0) page = 1;
                    if (numberOfItems == 0) numberOfItems = 20;

                    DateTime? dateFrom = null, dateTo = null;
                    DateTime from, to;

                    // An empty or unparseable date is ignored and leaves that end of the range
                    // open; TryParse uses the current culture.
                    if (!string.IsNullOrWhiteSpace(fromDate) && DateTime.TryParse(fromDate, out from))
                        dateFrom = from;

                    if (!string.IsNullOrWhiteSpace(toDate) && DateTime.TryParse(toDate, out to))
                        dateTo = to;

                    // Each returned message becomes one Item, in the order GetLog returns them.
                    var messages = GetLog(page, numberOfItems, logLevel, dateFrom, dateTo, filter);
                    var collection = new Collection {Items = new List<Item>()};
                    foreach (var message in messages)
                    {
                        var item = new Item {Data = message};
                        collection.Items.Add(item);
                    }

                    apiCollection = Response_Ok_WithEtag(collection);
                }
            }
            catch (Exception ex)
            {
                apiCollection = Response_InternalServerError("500", "Error while collecting information", ex.Message);
            }

            return apiCollection;
        }

        /// <summary>
        /// Check if apiKey is OK
        /// </summary>
        protected bool IsAuthenticated()
        {
            try
            {
                // A missing header gives null and so fails; the key comparison ignores case.
                var apiKey = WebOperationContext.Current.IncomingRequest.Headers.Get(@"X-ApiKey");
                if (apiKey != null && string.Compare((string) _apiConnection.XApiKey, apiKey, true) == 0)
                    return true;
            }
            catch
            {
                // ignored
            }

            // Reached on a mismatch and on any exception, such as no current WebOperationContext,
            // so errors count as unauthenticated.
            return false;
        }

        #endregion

        #region Json

        public static void WriteToSettingsFileJson<T>(T settingsModel)
        {
            // Serializes through a JObject with indentation and overwrites the whole settings
            // file.
            WriteToSettingsFile(JObject.FromObject(settingsModel)
                .ToString(Formatting.Indented));
        }

        public static T ReadFromSettingsFileJson<T>()
        {
            // Reads the entire file and deserializes it into T; the SettingsFile app setting must
            // exist for the path lookup to work.
            var json = ReadFromSettingsFile();
            return JsonConvert.DeserializeObject<T>(json);
        }

        protected static string ReadFromSettingsFile()
        {
            string settingsJson;
            using (var stream = new StreamReader(ConfigurationManager.AppSettings["SettingsFile"].ToString()))
            {
                settingsJson = stream.ReadToEnd();
                stream.Close();
            }

            return settingsJson;
        }

        protected static void WriteToSettingsFile(string settings)
        {
            // Creates the file or replaces its contents at the path named by the SettingsFile app
            // setting.
            File.WriteAllText(ConfigurationManager.AppSettings["SettingsFile"].ToString(), settings);
        }

        #endregion

        protected Stream GenerateStreamFromString(string s)
        {
            // Null or empty input gives null rather than an empty stream, so callers must handle
            // null.
            if (!string.IsNullOrEmpty(s))
            {
                var stream = new MemoryStream();
                // The writer is flushed but not disposed, because disposing it would also close
                // the MemoryStream being returned.
                var writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                // Rewinds so the reader starts at the first byte written.
                stream.Position = 0;

                return stream;
            }
            else
            {
                return null;
            }
        }

        #region Response Methods

        /// <summary>
        /// Plain 200 with no ETag and no If-None-Match check, unlike Response_Ok_WithEtag.
        /// </summary>
        public ApiCollection Response_Ok(Collection collection)
        {
            collection.Version = _version;
            collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;

            var apiCollection = new ApiCollection();
            apiCollection.Collection = collection;

            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;
            response.ContentType = @"application/json";
            response.StatusCode = HttpStatusCode.OK;

            return apiCollection;
        }

        public ApiCollection Response_Ok_WithEtag(Collection collection)
        {
            collection.Version = _version;
            collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;

            var apiCollection = new ApiCollection();
            apiCollection.Collection = collection;

            // A 304 is sent only when the client's If-None-Match equals the freshly computed tag.
            var ifNoneMatch = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");
            // The tag covers the whole envelope, including Href and Version, so the same data
            // under another URI or version gets another tag.
            var eTag = ETagCreator.CreateETag(apiCollection);

            var response = WebOperationContext.Current.OutgoingResponse;

            response.StatusDescription = null;

            // The header is compared as an exact string, so it matches only when the client sends
            // back exactly what CreateETag produced.
            if (!string.IsNullOrEmpty(ifNoneMatch) && eTag == ifNoneMatch)
            {
                // The ETag header is sent on the 304 too, so the client keeps a current tag.
                response.Headers.Add("ETag", eTag);
                response.ContentType = @"application/json";
                response.StatusCode = HttpStatusCode.NotModified;

                // return empty body
                return null;
            }

            response.Headers.Add("ETag", eTag);
            response.ContentType = @"application/json";
            response.StatusCode = HttpStatusCode.OK;
            return apiCollection;
        }

        protected ApiCollection Response_Exception(Exception ex, string title = "Internal Server Error", string code = "500")
        {
            // For a SqlException, the SQL error number becomes the body code and the exception's
            // full type name the title; the HTTP status stays 500.
            if (ex.GetType() == typeof (SqlException))
            {
                var exSql = (SqlException)ex;
                code = exSql.Number.ToString();
                title = exSql.GetType().ToString();
            }

            var error = string.Format("Exception: '{0}'", ex.Message);
            // Appends each inner message in turn, e.g. outer "A" with inner "B" gives "Exception:
            // 'A', InnerException: 'B'".
            for (var e = ex.InnerException; e != null; e = e.InnerException)
                error = string.Format("{0}, InnerException: '{1}'", error, e.Message);

            return Response_InternalServerError(code, title, error);
        }

        protected ApiCollection Response_BadRequest(string code, string title, string message, List<Error> errors = null)
        {
            var apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Error = new Error {Code = code, Title = title, Message = message},
                    Items = new List<Item>()
                }
            };

            // Extra errors are listed as Items, while Error holds the summary; NotFound and
            // InternalServerError build the same shape.
            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item { Data = error });
                }
            }

            return CollectionResponseError(HttpStatusCode.BadRequest, apiCollection);
        }

        protected ApiCollection Response_NotFound(string code, string title, string message, List<Error> errors = null)
        {
            var apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Error = new Error { Code = code, Title = title, Message = message },
                    Items = new List<Item>()
                }
            };

            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item { Data = error });
                }
            }

            return CollectionResponseError(HttpStatusCode.NotFound, apiCollection);
        }

        protected ApiCollection Response_Ok_WithTemplate(Collection collection, string templateName)
        {
            // The template file is loaded as the single entry of data, and the response goes
            // through the ETag path, so the template is part of the tag.
            var template = new Template {data = new List<object> {FileHelper.LoadTemplate(templateName)}};
            collection.Template = template;

            return Response_Ok_WithEtag(collection);
        }

        protected ApiCollection Response_InternalServerError(string code, string title, string message, List<Error> errors = null)
        {
            var apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Error = new Error { Code = code, Title = title, Message = message },
                    Items = new List<Item>()
                }
            };

            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items.Add(new Item { Data = error });
                }
            }

            return CollectionResponseError(HttpStatusCode.InternalServerError, apiCollection);
        }

        protected ApiCollection Response_Unauthorized()
        {
            // Items is left null here, unlike the other error responses, which set an empty list.
            var apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Error =
                        new Error
                        {
                            Code = "401",
                            Title = "Unauthorized",
                            Message = "You are not authorized to use this service"
                        }
                }
            };

            return CollectionResponseError(HttpStatusCode.Unauthorized, apiCollection);
        }

        protected ApiCollection Response_NotImplemented()
        {
            // Sends 501 with a null body; CollectionResponseError skips its href and version step
            // for null.
            return CollectionResponseError(HttpStatusCode.NotImplemented, null);
        }

        public Source Source_Ok_WithEtag(Source source)
        {
            // These fields are filled before hashing, so server, environment and service name are
            // all part of the ETag.
            source.Version = _version;
            source.Server = Environment.MachineName;
            source.Environment = _settings.Environment;
            source.AgentType = _settings.ServiceName;

            var ifNoneMatch = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");
            var eTag = ETagCreator.CreateETag(source);

            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;

            // Same conditional-GET flow as Response_Ok_WithEtag: a matching tag yields 304 with a
            // null body.
            if (!string.IsNullOrEmpty(ifNoneMatch) && eTag == ifNoneMatch)
            {
                response.Headers.Add("ETag", eTag);
                response.ContentType = @"application/json";
                response.StatusCode = HttpStatusCode.NotModified;

                // return empty body
                return null;
            }

            response.Headers.Add("ETag", eTag);
            response.ContentType = @"application/json";
            response.StatusCode = HttpStatusCode.OK;
            return source;
        }

        protected Source Source_Unauthorized()
        {
            // Sets 401 on the response but returns no body.
            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;
            response.StatusCode = HttpStatusCode.Unauthorized;
            response.ContentType = @"application/json";

            return null;
        }


        #endregion

        #region ConfigFile

        /// <summary>
        ///     This method can be used to override the standard settings locaties. This method expects the
        ///     connections strings to match the parameters.
        /// </summary>
        /// <param name="connectionStrings"></param>
        protected static void SetConnectionStrings(List<ConnectionStringSettings> connectionStrings)
        {
            var configurationFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = (ConnectionStringsSection) configurationFile.GetSection("connectionStrings");
            // Every existing entry is removed first, so the list passed in must hold every
            // connection string the process needs.
            section.ConnectionStrings.Clear();

            foreach (var cs in connectionStrings)
            {
                section.ConnectionStrings.Add(cs);
            }

            // Writes the exe's config file to disk; RefreshSection then makes ConfigurationManager
            // reread the section instead of using its cached copy.
            configurationFile.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        /// <summary>
        ///     This method can be used to override the standard settings locaties.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        protected static void SetConnectionString(string key, string value)
        {
            var configurationFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = (ConnectionStringsSection) configurationFile.GetSection("connectionStrings");
            // Updates only an existing entry; the key must already be in the section.
            section.ConnectionStrings[key].ConnectionString = value;
            configurationFile.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        protected static void SetAppSetting(string key, string value)
        {
            var configurationFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Updates the key if present and adds it otherwise, then saves and refreshes
            // appSettings like the connection-string helpers.
            if (configurationFile.AppSettings.Settings.AllKeys.Contains(key))
                configurationFile.AppSettings.Settings[key].Value = value;
            else
                configurationFile.AppSettings.Settings.Add(key, value);

            configurationFile.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("appSettings");
        }

        #endregion

        private ApiCollection CollectionResponseError(HttpStatusCode errorCode, ApiCollection apiCollection)
        {
            var response = WebOperationContext.Current.OutgoingResponse;

            response.StatusDescription = null;
            response.StatusCode = errorCode;
            response.ContentType = @"application/json";

            // Null is allowed, as Response_NotImplemented passes it; then only the status and
            // content type are set.
            if (apiCollection != null && apiCollection.Collection != null)
            {
                apiCollection.Collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
                apiCollection.Collection.Version = _version;
            }

            return apiCollection;
        }

        private Dictionary<string, string> GetServiceInfoByPropertyName(Dictionary<string, string> getProperties)
        {
            var properties = new Dictionary<string, string>();

            int pid = Process.GetCurrentProcess().Id;

            // Looks up the Windows service whose hosting process is this one; the process id is an
            // integer, so the query text holds only digits.
            var query = "SELECT * FROM Win32_Service where ProcessId = " + pid;
            var searcher = new ManagementObjectSearcher(query);

            foreach (var o in searcher.Get())
            {
                var service = (ManagementObject)o;

                foreach (var prop in service.Properties)
                {
                    // Keeps only WMI properties whose name appears among the mapping's values.
                    if(getProperties.Any(p => p.Value == prop.Name))
                        //If value in properties to grab.
                    {
                        // Single requires each WMI property name to appear once among the
                        // mapping's values; the matching key becomes the output key.
                        var key = getProperties.Where(p => p.Value == prop.Name).Single().Key;
                        var value = prop.Value.ToString();
                        properties.Add(key, value);
                    }
                        
                }
            }
                return properties;
        }



        protected bool IsServerAvailableUsingPing(string serverName)
        {
            try
            {
                PingReply pingReply;
                using (var pingSender = new Ping())
                {
                    // Waits up to 1500 ms for a reply; only IPStatus.Success counts, and any
                    // exception, such as an unresolvable name, returns false.
                    pingReply = pingSender.Send(serverName, 1500);

                }

                return pingReply.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

    }

  
}
