/*
 * Common base for REST endpoints, built on Log4NetLogger and holding the version, API connection,
 * current user and service settings used by the response helpers. The Information and diagnostics
 * endpoints first check the X-ApiKey header, then wrap their data as Items in a Collection and
 * finish through a Response_ helper. That helper stamps version and request URI and sets status
 * and content type on the WCF web response. Settings live as JSON in the file named by the
 * SettingsFile app setting, handled by JsonSerializer with a ProtectedStringConverter. Other
 * helpers edit the exe configuration, ping hosts and decode URL values.
 */
namespace CYNOVIK.Libraries.ServiceApi
{
	using VALRITO.Libraries.Api;
	using VALRITO.Libraries.Api.Extentions;
	using VALRITO.Libraries.Common.Generic;
	using VALRITO.Libraries.Service.Contracts;
	using VALRITO.Libraries.Service.Loggers;
	using VALRITO.Models.Generic;
	using CYNOVIK.Libraries.Model.Api.v2;
	using VALRITO.Models.Generic.Artifacts;
	using Information = VALRITO.Models.Generic.Artifacts.Information;
	using VALRITO.Models.Generic.Converters;
	using VALRITO.Models.Generic.Diagnostics;
	using VALRITO.Models.Generic.File;
	using CYNOVIK.Libraries.Service.Helpers;
	using CYNOVIK.Libraries.Utils;
	using CYNOVIK.Libraries.ServiceApi.Models;
	using Newtonsoft.Json;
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
	using System.ServiceModel.Web;
	using CYNOVIK.Libraries.Contracts.DataContracts;
	using CYNOVIK.Libraries.Contracts.ServiceContracts;
	using System.Reflection;

    /// <summary>
    /// Derived classes must implement Actions, Configuration and SaveConfiguration. The response
    /// helpers read WebOperationContext.Current, so they expect to run inside a WCF web request.
    /// </summary>
    public abstract class ServiceApiBase : Log4NetLogger, IBaseContract
	{
		/// <summary>
		/// User name recorded at construction. Information falls back to it when WMI gives no
		/// ServiceAccount.
		/// </summary>
		public readonly string _currentUser;

		/// <summary>
		/// Supplies the Information cache lifetime and the Environment and ServiceName stamped onto
		/// Source replies.
		/// </summary>
		private IServiceSettings _settings;
		/// <summary>
		/// Version string stamped on every collection and Source that the response helpers return.
		/// </summary>
		public readonly string _version;
		/// <summary>
		/// Type whose assembly supplies the build version for Information, and the log directory
		/// and assembly name for DiagnosticsDownload.
		/// </summary>
		private readonly Type _executingDllType;
		/// <summary>
		/// Holds the XApiKey that IsAuthenticated compares request headers against.
		/// </summary>
		protected ApiConnection _apiConnection;

		public abstract ApiCollection Actions(string filter = "");

		public abstract ApiCollection Configuration();

		public abstract ApiCollection SaveConfiguration(string configuration);

		/// <summary>
		/// The ref parameters are only read: the fields keep the references passed in and do not
		/// follow later reassignment of the caller's variables.
		/// </summary>
		public ServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, Type executingDllType)
			: base(ref settings)
		{
			this._version = version;
			this._apiConnection = apiConnection;
			this._currentUser = currentUser;
			this._settings = settings;
			this._executingDllType = executingDllType;
		}

        public ServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser,ref IServiceSettings settings)
            : base(ref settings)
        {
            _version = version;
            _apiConnection = apiConnection;
            _currentUser = currentUser;
            _settings = settings;
            // Without an executing type, Information and DiagnosticsDownload use the derived API's own assembly.
            _executingDllType = GetType();
        }

		/// <summary>
		/// Liveness probe that answers true with no authentication check, so it only shows the
		/// service is reachable.
		/// </summary>
		public bool IsAlive()
		{
			return true;
		}

        /// <summary>
        /// Information about a service 
        /// </summary>
        /// <returns>an ApiCollection object to be used in the caller</returns>
        /// <remarks>
        /// Caches the <see cref="Information"/>to be used by next caller
        /// </remarks>
        public virtual ApiCollection Information()
        {
            try
            {
                if (!this.IsAuthenticated())
                    return Response_Unauthorized();

                // The full request URI, query string included, is the cache key, so each distinct
                // URI gets its own cached Information.
                var uri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString();

                // Initiate a cache instance
                var cache = new Cache();

                //Fetch the information from the cache if it exixsts
                var information = (Information)cache.Get(uri);

                // If the information is not found in the cache, create new
                if (information == null)
                {
                    // Built only on a cache miss. After that the same object is served until the
                    // cache drops the entry added below with DefaultCacheTime.
                    information = new Information();
                    information.Type = ArtifactType.Solution;
                    information.Version = _version;
                    information.Properties = new Dictionary<string, string>();

                    try
                    {
                        // Maps each output key to the Win32_Service property it comes from.
                        // GetServiceInfoByPropertyName returns the values under the output keys.
                        var properties = new Dictionary<string, string>();
                        // Collect PathName, ServiceName, ServiceAccount, DisplayName from WMI for the current process
                        properties.Add("ServiceName", "Name");
                        properties.Add("DisplayName", "DisplayName");
                        properties.Add("ServiceAccount", "StartName");
                        properties.Add("PathName", "PathName");
						
						// When the process is not a Windows service, the WMI query finds nothing
						// and this loop does not run. The fallbacks below then fill
						// InstallationPath and ServiceAccount.
						foreach (var serviceInfo in this.GetServiceInfoByPropertyName(properties))
						{
							if(serviceInfo.Key=="PathName")
							{								
								try
								{
									// Quotes and spaces are trimmed from both ends only. A quoted
									// path such as "C:\Svc\agent.exe" loses its quotes and yields
									// the directory C:\Svc.
									var charsToPath = new char[] { '"', ' ' };
									information.Properties.Add("InstallationPath", Path.GetDirectoryName(serviceInfo.Value.Trim(charsToPath)));
								}
								catch (Exception ex)
								{
									// If the path cannot be parsed, the raw WMI value is kept so
									// the key still exists, and a warning is logged.
									information.Properties.Add("InstallationPath", serviceInfo.Value);
									this.LogWarning($"The InstallationPath might mismatch, value: {serviceInfo.Value}", ex);
								}								
							}
							else
							{
								information.Properties.Add(serviceInfo.Key, serviceInfo.Value);
							}
						}
                    }
                    catch (Exception ex)
                    {
                        // WMI failures are logged but not rethrown. Entries added before the
                        // failure stay, and the fallbacks below fill the gaps.
                        this.LogError("Could not get service information Exception:", ex);
                    }

                    if (!information.Properties.ContainsKey("InstallationPath"))
                    {
						// GetExecutingAssembly is the assembly holding this base class, not the
						// one containing _executingDllType. CodeBase is a URI, so LocalPath turns
						// it into a file path before its directory is taken.
						string codeBase = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
						information.Properties.Add("InstallationPath", Path.GetDirectoryName(codeBase));
					}

                    if (!information.Properties.ContainsKey("ServiceAccount"))
                    {
                        // Without WMI data, the account falls back to the user name passed to the
                        // constructor.
                        information.Properties.Add("ServiceAccount", this._currentUser);
                    }

                    // Collect MachineName from System
                    information.Properties.Add("MachineName", Environment.MachineName);

                    // Collect BuildInformation from assembly
                    var properityInfo = FileVersionInfo.GetVersionInfo(_executingDllType.Assembly.Location);
                    // ProductVersion comes from the file version resource of the assembly
                    // containing _executingDllType.
                    information.Properties.Add("BuildInformation", properityInfo.ProductVersion);

                    // Add new cache entry 
                    cache.Add(uri, information, CachePriority.Default, this._settings.DefaultCacheTime);
                }

                // Cached and fresh results take the same path, so a repeated request with a
                // matching If-None-Match still gets a 304 from Response_Ok_WithEtag.
                var collection = CreateCollection_SingleOk(information);
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Only the outer exception message is returned here, and nothing is logged.
                return Response_InternalServerError("500", "Error while collecting information", ex.Message);
            }
        }

		/// <summary>
		/// Wraps one object as the Data of a single Item. Version and Href are left for the
		/// Response_ helpers to fill.
		/// </summary>
		public Collection CreateCollection_SingleOk(object obj)
        {
            // Add header
            Collection collection = new Collection()
            {
                // Add entry
                Items = new List<Item>() { new Item()
                {
                    Data = obj
                }}
            };

            return collection;
        }

        /// <summary>
        /// Wraps each element in its own Item, in list order. An empty list gives an empty Items
        /// list, and a null list throws from the foreach.
        /// </summary>
        public Collection CreateCollection_MultipleOk<T>(List<T> objects)
        {
            // Add header
            Collection collection = new Collection()
            {
                Items = new List<Item>()
            };


            foreach (var obj in objects)
            {
                // The cast only boxes value types; reference elements pass through unchanged.
                var item = obj as Object;

                // Add entry
                collection.Items.Add(new Item()
                {
                    Data = item
                });
            }

            return collection;
        }

		/// <summary>
		/// Packs log files from the directory of _executingDllType's assembly, together with a
		/// generated header text, into one compressed download.
		/// </summary>
		public ApiCollection DiagnosticsDownload()
		{
			try
			{
				if (!this.IsAuthenticated())
					return this.Response_Unauthorized();

				byte[] contentBytes = null;
				
				// Create the message that will get displayed in the downloaded file
				var contentStringBuilder = new System.Text.StringBuilder();

				contentStringBuilder.AppendLine($"Gallerel diagnostics files that could contain vital information that could help us solve problem, attach this file in case you need to contact our support at support@vendor.example");

				contentStringBuilder.AppendLine();

				// Name and version come from _executingDllType's assembly, so they identify
				// whichever assembly the constructor was given.
				contentStringBuilder.AppendLine($"Assembly Information");
				contentStringBuilder.AppendLine($"Name: {_executingDllType.Assembly.GetName().Name}");
				contentStringBuilder.AppendLine($"Version: {_executingDllType.Assembly.GetName().Version}");

				contentStringBuilder.AppendLine();
						
				// DateTimeOffset.Now writes local time together with its UTC offset.
				contentStringBuilder.AppendLine($"This file was automatically generated {DateTimeOffset.Now}");

				// The zip stream from FileHelper is compressed again by Streams.Compress. The
				// result is disposed once ToArray has copied its bytes out.
				using (var memoryStream = Streams.Compress(FileHelper.DiagnosticsLogFilesZipStream(Path.GetDirectoryName(_executingDllType.Assembly.Location), contentStringBuilder.ToString())))
				{
					contentBytes = memoryStream.ToArray();
				}

				// Size is set from the copied array, so it matches Content exactly.
				var file = new Transfer()
				{
					Name = $"Gallerel.diagnostic.log.json.zip",
					ContentType = "application/octet-stream",
					Size = contentBytes.Length,
					Content = contentBytes,
					Format = FileFormat.Bytes
				};

				var collection = CreateCollection_SingleOk(file);

				return this.Response_Ok_WithEtag(collection);
			}
			catch (Exception ex)
			{
				// Response_Exception folds every inner exception message into the error and
				// reports SQL errors by their SQL error number.
				return Response_Exception(ex, "Error while collecting diagnostic files");
			}
		}

        /// <summary>
        /// Pages through logged messages. The defaults give page 1 of 25 items with no level or
        /// date bound.
        /// </summary>
        public ApiCollection DiagnosticsSearch(int page = 1, int numberOfItems = 25, int level = -1, string fromDate = "", string toDate = "", string filter = "")
        {
            try
            {
                if (!this.IsAuthenticated())
                    return this.Response_Unauthorized();

                LogLevel? logLevel = null;
                // Any negative level means no level filter. Zero and above are cast straight to
                // LogLevel, so level 2 becomes (LogLevel)2.
                if (level >= 0)
                {
                    logLevel = (LogLevel)level;
                }
                else
                {
                    logLevel = null;
                }

                // Zero is treated as unset: page 0 becomes 1, and a size of 0 becomes 20 rather
                // than the parameter default of 25. Negative values pass through unchanged.
                if (page == 0)
                    page = 1;

                if (numberOfItems == 0)
                    numberOfItems = 20;

                DateTime? dateFrom = null;
                DateTime? dateTo = null;
                DateTime time;
                // Dates are parsed with the current culture. Text that does not parse is dropped
                // silently, leaving that end of the range open.
                if (!String.IsNullOrWhiteSpace(fromDate))

                    if (DateTime.TryParse(fromDate, out time))
                        dateFrom = time;

                if (!String.IsNullOrWhiteSpace(toDate))
                    if (DateTime.TryParse(toDate, out time))
                        dateTo = time;

                // All filters go to GetLog, and each returned LogMessage becomes one Item in the
                // collection.
                var logs = GetLog(page, numberOfItems, logLevel, dateFrom, dateTo, filter);

                var collection = CreateCollection_MultipleOk<LogMessage>(logs);
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while collecting information", ex.Message);
            }
        }

        /// <summary>
        /// Compares the X-ApiKey request header with the configured key, ignoring case. A missing
        /// header, or any exception such as having no current web context, gives false.
        /// </summary>
        protected bool IsAuthenticated()
        {
            try
            {
                var headerApiKey = WebOperationContext.Current.IncomingRequest.Headers.Get("X-ApiKey");
                if (headerApiKey != null && String.Compare(this._apiConnection.XApiKey, headerApiKey, true) == 0)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public entry point that always writes in Decrypt mode. WriteToSettingsFileJson goes
        /// through this overload, since it passes only two arguments.
        /// </summary>
        public static void WriteSettings<T>(StreamWriter streamWriter, T settingsModel, Formatting? formatting = null)
        {
            WriteSettings<T>(streamWriter, settingsModel, formatting, ProtectedStringConverterSettings.Decrypt);
        }

        /// <summary>
        /// WriteSettings writes a <typeparamref name="T"/> settings model based on JSON.Net => JsonTextWriter and JsonSerializer to the supplied streamWriter
        /// </summary>
        internal static void WriteSettings<T>(StreamWriter streamWriter, T settingsModel, Formatting? formatting, ProtectedStringConverterSettings settings)
        {
            // Null formatting defaults to Indented; callers pass Formatting.None for compact
            // output.
            if (!formatting.HasValue)
                formatting = Formatting.Indented;

            // Disposing the JsonTextWriter also closes the StreamWriter and its stream, so the
            // caller cannot write to it afterwards.
            using (var writer = new JsonTextWriter(streamWriter))
            {
                // We need to indent the json data so it looks nice to edit as a file
                writer.Formatting = formatting.Value;

                // We need to tell the serializer how to serialize and deserialize our property names
                // First we have to create an instance of the serializer
                var serializer = new JsonSerializer();

                //  Serialize the settingsModel to the writer

                // Check if the IProtectedModel contract is implemented
                if (settingsModel is IProtectedModel)
                {
                    // For a model implementing IProtectedModel, the converter receives the model
                    // itself alongside the mode. Other models get a converter built from the mode
                    // alone.
                    serializer.Converters.Add(new ProtectedStringConverter(settings, (IProtectedModel)settingsModel));
                }
                else
                {
                    serializer.Converters.Add(new ProtectedStringConverter(settings));
                }
                    
                // Write the data to the streamwriter
                serializer.Serialize(writer, settingsModel);
            }
        }

        /// <summary>
        /// Writes data <typeparamref name="T"/> to the settings file. Encrypted values ARE ignored!
        /// </summary>
        public static void WriteToSettingsFileJson<T>(T settingsModel)
        {
            // Sets ProtectedValues to null on the caller's own object before writing, so the
            // caller sees it as null afterwards.
            if (settingsModel is IProtectedModel)
                ((IProtectedModel)settingsModel).ProtectedValues = null;

            // File.CreateText creates or overwrites the file named by the SettingsFile app
            // setting. If that key is absent, the ToString call throws before anything is written.
            using (var writer = File.CreateText(ConfigurationManager.AppSettings["SettingsFile"].ToString()))
            {
                WriteSettings<T>(writer, settingsModel);
            }
        }

        /// <summary>
        /// Default read in IgnoreProtectAttribute mode with no replacement dictionary;
        /// ReadFromSettingsFileJson goes through it.
        /// </summary>
        public static T ReadSettings<T>(StreamReader streamReader)
        {
            return ReadSettings<T>(streamReader, ProtectedStringConverterSettings.IgnoreProtectAttribute, null);
        }


        /// <summary>
        /// ReadSettings reads settings from a JSON file. Removes any protected settings (encrypted) since this method should be used by a process, 
        /// using the export funcationlity to display the settings.
        /// </summary>
        internal static T ReadSettings<T>(StreamReader streamReader, ProtectedStringConverterSettings settings, ProtectedModelReplacementDictionary replacementDictionary = null)
        {
            // Create the reader for deserialization
            using (var reader = new JsonTextReader(streamReader))
            {
                // Add protected value convertet
                var serializer = new JsonSerializer();

                // We want to hide/ignore any protected values on export!
                if (settings == ProtectedStringConverterSettings.UseReplacementDictionary)
                {
                    // In this mode the converter is built only from the dictionary, which
                    // JsonToSettings creates from the same JSON text. The mode value itself is not
                    // passed.
                    serializer.Converters.Add(new ProtectedStringConverter(replacementDictionary));
                }
                else
                { 
                    serializer.Converters.Add(new ProtectedStringConverter(settings));
                }
            
                // Disposing the JsonTextReader also closes the StreamReader passed in.
                return serializer.Deserialize<T>(reader);
            }
        }

        /// <summary>
        /// ReadFromSettingsFileJson reads settings <typeparamref name="T"/> from a JSON file. Any protected settings (encrypted) will be ignored!
        /// </summary>
        /// <returns><typeparamref name="T"/> settings Object deserialized from a JSON file.</returns>
        public static T ReadFromSettingsFileJson<T>()
        {
            
            // The path comes from the SettingsFile app setting. StreamReader throws if the file
            // does not exist, and export and import turn that into a 500.
            using (var streamReader = new StreamReader(ConfigurationManager.AppSettings["SettingsFile"].ToString()))
            {
				return ReadSettings<T>(streamReader);				
            }
        }

        /// <summary>
        /// Returns the settings file's raw text without parsing it, so protected values come back
        /// exactly as stored.
        /// </summary>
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

        /// <summary>
        /// Replaces the whole settings file with the given text, unparsed.
        /// </summary>
        protected static void WriteToSettingsFile(string settings)
        {
            File.WriteAllText(ConfigurationManager.AppSettings["SettingsFile"].ToString(), settings);
        }

        /// <summary>
        /// Null or empty input returns null rather than an empty stream, so callers must check the
        /// result.
        /// </summary>
        protected Stream GenerateStreamFromString(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                var stream = new MemoryStream();
                // The writer is flushed but not disposed, because disposing it would close the
                // MemoryStream being returned. Text is written in the StreamWriter's default UTF-8
                // encoding.
                var writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                // Rewinds so the caller reads from the first byte rather than from the end left by
                // writing.
                stream.Position = 0;

                return stream;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Plain 200 reply with no ETag header, unlike Response_Ok_WithEtag.
        /// </summary>
        public ApiCollection Response_Ok(Collection collection)
        {
            collection.Version = this._version;
            collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
            ApiCollection apiCollection = new ApiCollection();
            apiCollection.Collection = collection;
            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            outgoingResponse.ContentType = "application/json";
            outgoingResponse.StatusCode = HttpStatusCode.OK;
            return apiCollection;
        }

        /// <summary>
        /// Stamps version and request URI, then derives an ETag from the whole ApiCollection. If
        /// the client's If-None-Match equals it exactly, the reply is 304 with a null body;
        /// otherwise it is 200 with the ETag header and the collection.
        /// </summary>
        public ApiCollection Response_Ok_WithEtag(Collection collection)
		{
            // Set version from this instance
            collection.Version = this._version;

            // Add the original request expression
            collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;

            // Create a new ApiCollection instance
            ApiCollection apiCollection = new ApiCollection() { Collection = collection };

            // Fetch the ETag header
            var getETag = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");

            // Create a ETag from the ApiCollection
            var currentEtag = ETagCreator.CreateETag(apiCollection);

            var response = WebOperationContext.Current.OutgoingResponse;

            response.StatusDescription = null;

            // Check if the current collection has a ETag that matches the incomming
            if (!String.IsNullOrEmpty(getETag) && currentEtag == getETag)
            {
                // No modifications found
                response.Headers.Add("ETag", currentEtag);
                response.ContentType = "application/json";
                response.StatusCode = HttpStatusCode.NotModified;

				// Callers return this null as the body, and with 304 the client reuses its cached
				// copy.
				return null;
            }

            // The ETag goes out on every 200 so the client can send it back as If-None-Match. The
            // comparison above is exact string equality.
            response.Headers.Add("ETag", currentEtag);
            response.ContentType = "application/json";
            response.StatusCode = HttpStatusCode.OK;

            return apiCollection;
		}

		/// <summary>
		/// Builds a 500 reply from an exception. An exception of exactly type SqlException instead
		/// reports its SQL error number as code and the type's full name as title.
		/// </summary>
		protected ApiCollection Response_Exception(Exception ex, string title = "Internal Server Error", string code = "500")
		{
			if (ex.GetType() == typeof(SqlException))
			{
				var sqlException = (SqlException)ex;

				code = sqlException.Number.ToString();
				title = sqlException.GetType().ToString();
			}

			// Create a message from all the exceptions
			var message = $"Exception: '{ex.Message}'";

			// Example: an exception 'Load failed' wrapping 'Timeout' gives the message Exception:
			// 'Load failed', InnerException: 'Timeout'.
			var currentException = ex.InnerException;

			// Collect all InnerExceptions into a single message
			while (currentException != null)
			{
				message = $"{message}, InnerException: '{currentException.Message}'";

				currentException = currentException.InnerException;
			}

			return Response_InternalServerError(code, title, message);
		}
		
		/// <summary>
		/// Each extra Error becomes its own Item after the main Error, so clients see one summary
		/// plus the detailed list.
		/// </summary>
		protected ApiCollection Response_BadRequest(string code, string title, string message, List<Error> errors = null)
		{
            ApiCollection apiCollection = new ApiCollection()
            {
                Collection = new Collection()
                {
                    Error = new Error() { Code = code, Title = title, Message = message },
                    Items = new List<Item>()
                }
            };
            if (errors != null)
            {
                foreach (Error error in errors)
                    apiCollection.Collection.Items.Add(new Item() { Data = error });
            }

            return this.CollectionResponseError(HttpStatusCode.BadRequest, apiCollection);
        }

		/// <summary>
		/// Same shape as Response_BadRequest, sent with status 404.
		/// </summary>
		protected ApiCollection Response_NotFound(string code, string title, string message, List<Error> errors = null)
		{
            ApiCollection apiCollection = new ApiCollection()
            {
                Collection = new Collection()
                {
                    Error = new Error() { Code = code, Title = title, Message = message },
                    Items = new List<Item>()
                }
            };
            if (errors != null)
            {
                foreach (Error error in errors)
                    apiCollection.Collection.Items.Add(new Item() { Data = error });
            }

            return CollectionResponseError(HttpStatusCode.NotFound, apiCollection);
        }

        /// <summary>
        /// FileHelper loads the named template, which becomes the single data entry of the
        /// collection's Template before the usual ETag reply, so it is part of the ETag input.
        /// </summary>
        protected ApiCollection Response_Ok_WithTemplate(Collection collection, string templateName)
        {
            var template = new Template {data = new List<object> {FileHelper.LoadTemplate(templateName)}};
            collection.Template = template;

            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Same shape, sent with status 500. The endpoint catch blocks here and in
        /// MonitoringAgentServiceApiBase all end here, some through Response_Exception.
        /// </summary>
        protected ApiCollection Response_InternalServerError(string code, string title, string message, List<Error> errors = null)
        {
            ApiCollection apiCollection = new ApiCollection()
            {
                Collection = new Collection()
                {
                    Error = new Error() { Code = code, Title = title, Message = message },
                    Items = new List<Item>()
                }
            };
            if (errors != null)
            {
                foreach (Error error in errors)
                    apiCollection.Collection.Items.Add(new Item() { Data = error });
            }

            return CollectionResponseError(HttpStatusCode.InternalServerError, apiCollection);
        }

        /// <summary>
        /// Unlike the other error helpers, Items stays null here.
        /// </summary>
        protected ApiCollection Response_Unauthorized()
        {
            ApiCollection apiCollection = new ApiCollection()
            {
                Collection = new Collection()
                {
                    Error = new Error() { Code = "401", Title = "Unauthorized", Message = "You are not authorized to use this service" }
                }
            };

            return CollectionResponseError(HttpStatusCode.Unauthorized, apiCollection);
        }

        /// <summary>
        /// Passes a null collection, so status 501 is set, no version or Href is stamped, and the
        /// method returns null.
        /// </summary>
        protected ApiCollection Response_NotImplemented()
        {
            return CollectionResponseError(HttpStatusCode.NotImplemented, null);
        }

        /// <summary>
        /// Source replies are stamped with version, machine name, and the settings' Environment and
        /// ServiceName before hashing, so these are part of the ETag input. The 304 handling
        /// matches Response_Ok_WithEtag.
        /// </summary>
        public Source Source_Ok_WithEtag(Source source)
        {
            source.Version = this._version;
            source.Server = Environment.MachineName;
            source.Environment = this._settings.Environment;
            source.AgentType = this._settings.ServiceName;
            var getETag = WebOperationContext.Current.IncomingRequest.Headers.Get("If-None-Match");
            var currentEtag = ETagCreator.CreateETag(source);
            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusDescription = null;
            if (!string.IsNullOrEmpty(getETag) && currentEtag == getETag)
            {
                response.Headers.Add("ETag", currentEtag);
                response.ContentType = "application/json";
                response.StatusCode = HttpStatusCode.NotModified;
                return null;
            }
            response.Headers.Add("ETag", currentEtag);
            response.ContentType = "application/json";
            response.StatusCode = HttpStatusCode.OK;
            return source;
        }

        /// <summary>
        /// Sets 401 and returns null, with no error object, unlike Response_Unauthorized.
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
		/// Replaces the whole connectionStrings section. Existing entries are cleared first, so any
		/// name missing from the list is removed, and an empty list leaves the section empty.
		/// </summary>
		protected static void SetConnectionStrings(List<ConnectionStringSettings> connectionStrings)
		{
			var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

			var connectionStringSection = (ConnectionStringsSection)configFile.GetSection("connectionStrings");

			connectionStringSection.ConnectionStrings.Clear();

			foreach (var connectionString in connectionStrings)
			{
				connectionStringSection.ConnectionStrings.Add(connectionString);
			}

			// Save with forceSaveAll true writes the section even if unchanged. RefreshSection
			// then makes ConfigurationManager re-read it instead of serving its cached copy.
			configFile.Save(ConfigurationSaveMode.Minimal, true);

			ConfigurationManager.RefreshSection("connectionStrings");
		}

		/// <summary>
		/// Updates one existing entry. A name that is not present makes the indexer return null,
		/// and the assignment then throws NullReferenceException.
		/// </summary>
		protected static void SetConnectionString(string key, string value)
		{
			var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

			var connectionStringSection = (ConnectionStringsSection)configFile.GetSection("connectionStrings");

			connectionStringSection.ConnectionStrings[key].ConnectionString = value;

			configFile.Save(ConfigurationSaveMode.Minimal, true);

			ConfigurationManager.RefreshSection("connectionStrings");
		}

		/// <summary>
		/// Inserts or updates one appSettings key, then refreshes the section so later AppSettings
		/// reads, such as the SettingsFile lookup, see the new value.
		/// </summary>
		protected static void SetAppSetting(string key, string value)
		{
			var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);					

			if (configFile.AppSettings.Settings.AllKeys.Contains(key))
			{
				configFile.AppSettings.Settings[key].Value = value;
			}
			else
			{
				configFile.AppSettings.Settings.Add(key, value);
			}
			
			configFile.Save(ConfigurationSaveMode.Minimal, true);
			
			ConfigurationManager.RefreshSection("appSettings");
		}

		/// <summary>
		/// Shared tail of the error helpers: sets status and JSON content type, and stamps Href and
		/// version only when there is a collection to stamp.
		/// </summary>
		private ApiCollection CollectionResponseError(HttpStatusCode errorCode, ApiCollection apiCollection)
        {
            OutgoingWebResponseContext outgoingResponse = WebOperationContext.Current.OutgoingResponse;
            outgoingResponse.StatusDescription = null;
            outgoingResponse.StatusCode = errorCode;
            outgoingResponse.ContentType = "application/json";

            if (apiCollection != null && apiCollection.Collection != null)
            {
                apiCollection.Collection.Href = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
                apiCollection.Collection.Version = this._version;
            }
            return apiCollection;
        }

        /// <summary>
        /// Queries WMI for the Win32_Service whose ProcessId is this process and returns each
        /// wanted property under its output key. With the mapping ServiceAccount to StartName, a
        /// StartName of LocalSystem comes back as ServiceAccount = LocalSystem.
        /// </summary>
        private Dictionary<string, string> GetServiceInfoByPropertyName(Dictionary<string, string> getProperties)
        {
            var serviceInfo = new Dictionary<string, string>();
            var processId = Process.GetCurrentProcess().Id;

            var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Service where ProcessId = {processId}");
            foreach (var service in searcher.Get())
            {
                foreach (var prop in service.Properties)
                {
                    // Reverse lookup from WMI property name to output key. Single requires each
                    // WMI name to appear only once among the mapping's values.
                    if (getProperties.Any(p => p.Value == prop.Name))
                    {
                        var key = getProperties.Where(p => p.Value == prop.Name).Single().Key;
                        serviceInfo.Add(key, prop.Value.ToString());
                    }
                }
            }

            return serviceInfo;
        }

        /// <summary>
        /// Pings a host
        /// </summary>
        /// <example>
        /// <code>
        ///  // Ping's the local machine
        ///     Ping p = new Ping();
        ///     p.PingCompleted += new PingCompletedEventHandler(p_PingCompleted);
        ///     string host = "127.0.0.1";
        ///     byte[] buffer = new byte[32];
        ///     int timeout = 1000;
        ///     PingOptions pingOptions = new PingOptions();
        ///     p.SendAsync(host, timeout, buffer, pingOptions, host);
        /// </code>
        /// </example>
        protected bool IsServerAvailableUsingPing(string hostNameOrAddress)
        {
            // Reference: https://msdn.microsoft.com/en-us/library/system.net.networkinformation.ping(v=vs.110).aspx
            try
            {
                using (Ping pingSender = new Ping())
                {
                    // Synchronous ping with a 1500 ms timeout. A timeout or an unreachable host
                    // gives a non-Success status, and exceptions such as an unresolvable name give
                    // false.
                    PingReply reply = pingSender.Send(hostNameOrAddress, 1500);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

        }
        
        #region HTML Encoding

        /// <summary>
        /// Decodes the three route values in place through UrlEncodedToString, so null arguments
        /// come back as empty strings.
        /// </summary>
        public void StandardUrlEncoded(ref string resourceName, ref string categoryName, ref string applicationName)
		{
			resourceName = ServiceApiBase.UrlEncodedToString(resourceName);
			categoryName = ServiceApiBase.UrlEncodedToString(categoryName);
			applicationName = ServiceApiBase.UrlEncodedToString(applicationName);
		}

        /// <summary>
        /// Decode an UrlEncodedValue from the user interface REST request
        /// </summary>
        /// <param name="encodedString"></param>
        /// <returns></returns>
        public static string UrlEncodedToString(string encodedString)
        {
            if (encodedString == null)
                return string.Empty;
            
            // Flurl decodes percent escapes, and with interpretPlusAsSpace false a plus stays a
            // plus, so My%20App+1 decodes to My App+1.
            return Flurl.Url.Decode(encodedString, false);
        }
        #endregion
    }
}
