/*
 * Provides a base for web-hosted service endpoints that reply with ApiCollection envelopes and
 * HTTP status codes set through the current WebOperationContext. Derived classes supply Actions,
 * Configuration and SaveConfiguration, and build their replies with the shared Response_* and
 * Source_* helpers. Those helpers stamp the stored version, set JSON content type and status, and
 * where an ETag is used may answer 304 with no body. Every call needs an active web request
 * context, because the helpers read headers and the request URI from it. Static helpers rewrite
 * the executable's config file, and the rest read a settings file and templates, query WMI and
 * ping hosts.
 */
namespace CYNOVIK.Libraries.Contracts.ServiceContracts
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ServiceModel.Web;
    using System.Management;
    using System.Net;
    using CYNOVIK.Libraries.Contracts.DataContracts;
    using CYNOVIK.Libraries.Contracts.Helpers;
    using CYNOVIK.Libraries.Utils;
    using VALRITO.Libraries.Api.Extentions;
    using CYNOVIK.Libraries.Model.Api.v2;
    using ApiCollection = CYNOVIK.Libraries.Model.Api.v2.ApiCollection;

    /// <summary>
    /// Requests are authenticated by comparing the X-ApiKey header with the key held in
    /// _apiConnection, so a derived endpoint should call IsAuthenticated before doing any work, as
    /// Information does.
    /// </summary>
    public abstract class ServiceApiBase : IBaseContract
    {
        // ConnectionString
        public string _environment;
        public string _connectionString;
        public readonly string _currentUser;

        //Version v2
        public readonly string _version;
        /// <summary>
        /// Passed to the cache as the lifetime of cached Information entries.
        /// </summary>
        public double _cachetime = 5;

        protected ApiConnection _apiConnection;

        public abstract ApiCollection Actions(string filter = "");
        public abstract ApiCollection Configuration();
        public abstract ApiCollection SaveConfiguration(string configuration);

        /// <summary>
        /// The strings are passed by ref but only copied here, so the fields keep the values the
        /// caller's variables held at construction; later changes to those variables are not seen.
        /// </summary>
        protected ServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser, ref string connectionString, ref string environment)
        {
            this._version = version;
            _apiConnection = apiConnection;
            _currentUser = currentUser;
            _connectionString = connectionString;
            _environment = environment;
        }

        /// <summary>
        /// Always reports true and does no checks, so it shows only that the service answers
        /// requests.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }

        /// <summary>
        /// Get information about service.
        /// </summary>
        public ApiCollection Information()
        {
            try
            {
                // Authentication runs before the cache lookup, so a cached entry is never returned
                // to a caller without a matching key.
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // The full request URI, query string included, is the cache key, so two URIs that
                // differ only in their query are cached separately.
                string uri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString();

                // Caching
                var cache = new Cache();
                Information info = (Information)cache.Get(uri);

                // A cast result of null counts as a miss, and only then is the service data
                // gathered again.
                if (info == null)
                {
                    info = new Information
                    {
                        Type = TypeEnum.WindowsService,
                        Version = _version,
                        Properties = new Dictionary<string, string>()
                    };

                    // Any failure while gathering service data is swallowed, so the reply may
                    // carry only some of the properties, or none of them, plus MachineName.
                    try
                    {
                        // Each key is the name used in the reply and each value is the
                        // Win32_Service property to read; ServiceAccount, for example, is filled
                        // from StartName.
                        Dictionary<string, string> getProperties =
                            new Dictionary<string, string>()
                            {
                                { "ServiceName", "Name"},
                                { "DisplayName", "DisplayName"},
                                { "ServiceAccount", "StartName"},
                                { "PathName", "PathName"}
                            };

                        var properties = GetServiceInfoByPropertyName(getProperties);
                        foreach (var prop in properties)
                        {
                            if (prop.Key == "PathName")
                            {
                                // Example: a PathName of "C:\Svc\app.exe" -run, quoted, splits on
                                // quotes to C:\Svc\app.exe, so InstallationPath becomes C:\Svc; an
                                // unquoted value is used as it stands.
                                string exePath = prop.Value.StartsWith("\"") ? prop.Value.Split('"')[1] : prop.Value;
                                info.Properties.Add("InstallationPath", Path.GetDirectoryName(exePath));
                            }
                            else
                            {
                                info.Properties.Add(prop.Key, prop.Value);
                            }
                        }
                    }
                    catch { }

                    // MachineName is added after the try block, so it is present even when the
                    // service query fails.
                    info.Properties.Add("MachineName", Environment.MachineName);

                    cache.Add(uri, info, CachePriority.Default, _cachetime);
                }

                var collection = new Collection
                {
                    Version = _version,
                    Items = new List<Item>()
                    {
                        new Item()
                        {
                            Data = info
                        }
                    }
                };

                // The reply goes through the ETag path, so a client that sends back the previous
                // ETag gets 304 and a null body.
                return Response_Ok_WithEtag(collection);
            }
            catch
            {
                // Any exception, including a missing web context, becomes a 500 reply with only
                // the code "500" set.
                return Response_InternalServerError("500", "", "");
            }
        }

        protected bool IsAuthenticated()
        {
            try
            {
                string xApiKey = WebOperationContext.Current.IncomingRequest.Headers.Get("X-ApiKey");
                // The comparison is case-sensitive and ordinal by culture rules of string.Compare;
                // a missing header fails, and an exception (for example no current request) also
                // yields false.
                if ((xApiKey != null)
                && (string.Compare(_apiConnection.XApiKey, xApiKey) == 0))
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
        /// Needs an appSettings entry named SettingsFile; if it is absent the ToString call on null
        /// throws, and so does a missing file.
        /// </summary>
        protected string ReadFromSettingsFile()
        {
            Trace.WriteLine("Reading settings from file");
            string settings;
            using (StreamReader reader = new StreamReader(ConfigurationManager.AppSettings["SettingsFile"].ToString()))
            {
                settings = reader.ReadToEnd();
                reader.Close();
            }
            Trace.WriteLine("Successfully read settings");
            return settings;
        }

        /// <summary>
        /// Overwrites the whole file named by the SettingsFile app setting with the given text.
        /// </summary>
        protected void WriteToSettingsFile(string settings)
        {
            File.WriteAllText(ConfigurationManager.AppSettings["SettingsFile"].ToString(), settings);
        }

        /// <summary>
        /// Returns null for a null or empty string, so callers must check for null; otherwise the
        /// stream is rewound to position 0 so it can be read from the start.
        /// </summary>
        protected Stream GenerateStreamFromString(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                MemoryStream stream = new MemoryStream();
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                stream.Position = 0;
                return stream;
            }

            return null;
        }

        /// <summary>
        /// Sets status 200 without an ETag, and overwrites any version already on the collection
        /// with this service's version.
        /// </summary>
        public ApiCollection Response_Ok(Collection collection)
        {
            collection.Version = _version;

            ApiCollection apiCollection = new ApiCollection { Collection = collection };

            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            outgoingResponse.ContentType = "application/json";
            outgoingResponse.StatusCode = HttpStatusCode.OK;

            return apiCollection;
        }

        public ApiCollection Response_Ok_WithEtag(Collection collection)
        {
            collection.Version = _version;

            var apiCollection = new ApiCollection { Collection = collection };

            // The If-None-Match value must equal the computed ETag exactly as a string; no list of
            // tags or weak match is parsed.
            string incomingEtag = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");

            // The ETag is computed after the version is stamped, so a change of version also
            // changes the tag.
            var etag = ETagCreator.CreateETag(apiCollection);

            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            if (!string.IsNullOrEmpty(incomingEtag)
                && etag == incomingEtag)
            {
                // Return 304, no body
                outgoingResponse.Headers.Add("ETag", etag);
                outgoingResponse.ContentType = "application/json";
                outgoingResponse.StatusCode = HttpStatusCode.NotModified;

                return null;
            }
            else
            {
                // Return 200, with body
                outgoingResponse.Headers.Add("ETag", etag);
                outgoingResponse.ContentType = "application/json";
                outgoingResponse.StatusCode = HttpStatusCode.OK;

                return apiCollection;
            }
        }

        /// <summary>
        /// Each entry in errors becomes one Item whose Data is that error; with no errors Items
        /// stays an empty list rather than null.
        /// </summary>
        protected ApiCollection Response_BadRequest(string code, string title, string message, List<Error> errors = null)
        {
            ApiCollection apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri,
                    Error = new Error
                    {
                        Code = code,
                        Title = title,
                        Message = message
                    },
                    Items = new List<Item>()
                }
            };

            if (errors != null)
            {
                foreach (var error in errors)
                {
                    apiCollection.Collection.Items
                        .Add(new Item()
                        {
                            Data = error
                        });
                }
            }

            return CollectionResponseError(HttpStatusCode.BadRequest, apiCollection);
        }

        protected ApiCollection Response_Ok_WithTemplate(Collection collection, string templateName)
        {
            Template template = new Template();
            // The template text is wrapped as the only element of template.data; an empty
            // templateName gives an empty string there.
            template.data = new List<object>(){LoadTemplate(templateName)};
            collection.Template = template;

            return Response_Ok(collection);
        }
        private string LoadTemplate(string templateName)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                return string.Empty;
            }

            // Templates are looked up in a Templates folder beside the running executable, for
            // example name "order" gives <exe folder>\Templates\order.html.
            var executingPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var templatesPath = System.IO.Path.Combine(executingPath, "Templates");

            var file = System.IO.Path.Combine(templatesPath, string.Format("{0}.html", templateName));
            if (!System.IO.File.Exists(file))
            {
                // A missing template throws rather than returning empty, so
                // Response_Ok_WithTemplate passes the exception to its caller.
                throw new System.IO.FileNotFoundException(string.Format("Template {0} could not be found.", file));
            }

            return System.IO.File.ReadAllText(file);
        }

        /// <summary>
        /// Unlike Response_BadRequest this reply has no Items list.
        /// </summary>
        protected ApiCollection Response_InternalServerError(string code, string title, string message)
        {
            ApiCollection apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri,
                    Error = new Error
                    {
                        Code = code,
                        Title = title,
                        Message = message
                    }
                }
            };

            return CollectionResponseError(HttpStatusCode.InternalServerError, apiCollection);
        }

        protected ApiCollection Response_Unauthorized()
        {
            ApiCollection apiCollection = new ApiCollection
            {
                Collection = new Collection
                {
                    Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri,
                    Error = new Error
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
            // No collection is passed, so the reply is a 501 status with a null body.
            return CollectionResponseError(HttpStatusCode.NotImplemented);
        }

        /// <summary>
        /// Works like Response_Ok_WithEtag but on a Source, and also stamps the machine name before
        /// hashing, so the same data from two servers gets different ETags.
        /// </summary>
        public Source Source_Ok_WithEtag(Source source)
        {
            source.Version = _version;
            source.Server = Environment.MachineName;

            string incomingEtag = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");

            var etag = ETagCreator.CreateETag(source);

            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            if (!string.IsNullOrEmpty(incomingEtag)
                && etag == incomingEtag)
            {
                // Return 304, no body
                outgoingResponse.Headers.Add("ETag", etag);
                outgoingResponse.ContentType = "application/json";
                outgoingResponse.StatusCode = HttpStatusCode.NotModified;

                return null;
            }
            else
            {
                // Return 200, with body
                outgoingResponse.Headers.Add("ETag", etag);
                outgoingResponse.ContentType = "application/json";
                outgoingResponse.StatusCode = HttpStatusCode.OK;

                return source;
            }
        }

        /// <summary>
        /// Sends 401 with no body; a Source endpoint has no error envelope to return.
        /// </summary>
        protected Source Source_Unauthorized()
        {
            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            outgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
            outgoingResponse.ContentType = "application/json";

            return null;
        }

        /// <summary>
        /// Replaces every connection string in the executable's config file with the given list; an
        /// empty list leaves the section empty.
        /// </summary>
        protected static void SetConnectionStrings(List<ConnectionStringSettings> connectionStrings)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConnectionStringsSection connectionStringsSection = (ConnectionStringsSection)config.GetSection("connectionStrings");
            connectionStringsSection.ConnectionStrings.Clear();

            foreach (ConnectionStringSettings connectionString in connectionStrings)
            {
                connectionStringsSection.ConnectionStrings.Add(connectionString);
            }

            // forceSaveAll is true, so the section is written even if it appears unchanged, and
            // RefreshSection makes the next ConfigurationManager read load the saved values in
            // this process.
            config.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        protected static void SetConnectionString(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConnectionStringsSection connectionStringsSection = (ConnectionStringsSection)config.GetSection("connectionStrings");
            // The key must already exist; for a missing name the indexer returns null and the
            // assignment throws.
            connectionStringsSection.ConnectionStrings[key].ConnectionString = value;

            config.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        protected static void SetAppSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // As with connection strings, the key must already be present in appSettings, since a
            // missing key gives null here.
            config.AppSettings.Settings[key].Value = value;

            config.Save(ConfigurationSaveMode.Minimal, true);
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Shared by all error helpers: it sets the status and JSON type, and stamps the version
        /// only when there is a collection to stamp.
        /// </summary>
        private ApiCollection CollectionResponseError(HttpStatusCode errorCode, ApiCollection apiCollection = null)
        {
            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            outgoingResponse.StatusCode = errorCode;
            outgoingResponse.ContentType = "application/json";

            if (apiCollection != null
            && apiCollection.Collection != null)
            {
                apiCollection.Collection.Version = _version;
            }

            return apiCollection;
        }

        private Dictionary<string, string> GetServiceInfoByPropertyName(Dictionary<string, string> getProperties)
        {
            Dictionary<string, string> returnValues = new Dictionary<string, string>();

            int processId = Process.GetCurrentProcess().Id;
            // Finds the Windows service entries hosted by this process id; when the process does
            // not run as a service, none are found and the result is empty.
            var getInfoQuery = "SELECT * FROM Win32_Service where ProcessId = " + processId;

            ManagementObjectSearcher objectSearch = new ManagementObjectSearcher(getInfoQuery);
            foreach (var info in objectSearch.Get())
            {
                var managementObject = (ManagementObject)info;
                foreach (var prop in managementObject.Properties)
                {
                    // Only the WMI properties named as values in getProperties are kept, each
                    // stored under its mapped key.
                    if (getProperties.Any(p => p.Value == prop.Name))
                    {
                        // Single throws if two keys map to the same WMI property name, and Add
                        // throws if several service entries share the process, since the key would
                        // repeat.
                        string key = getProperties.Where(p => p.Value == prop.Name).Single().Key;
                        returnValues.Add(key, prop.Value.ToString());
                    }
                }
            }

            return returnValues;
        }

        protected bool IsServerAvailable(string serverName)
        {
            try
            {
                // Sends one ping with a 1500 ms timeout; any exception, such as a name that cannot
                // be resolved, is reported as unavailable.
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = ping.Send(serverName, 1500);

                    return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
