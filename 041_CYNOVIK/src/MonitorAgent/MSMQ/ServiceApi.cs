/*
 * Serves an MSMQ monitoring agent's API. Source reads the settings XML, discovers queues on the
 * configured servers, checks each queue's first-message age and message count against thresholds,
 * and returns one resource status per queue. The configuration endpoints show, validate and save
 * that XML together with the environment name. The Source report and the configuration view are
 * each cached under a key made per instance, and SaveConfiguration drops the configuration entry
 * after writing so the next view reflects the new file. Every public endpoint checks
 * authentication before doing any work.
 */
namespace CYNOVIK.MonitorAgent.MSMQ
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Messaging;
    using System.Reflection;
    using System.Xml.Linq;

    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Api.Extentions;

	using CYNOVIK.Libraries.Contracts.DataContracts;
	using CYNOVIK.Libraries.Contracts.Helpers;
	using CYNOVIK.Libraries.Contracts.ServiceContracts;

	using CYNOVIK.Libraries.Model.Api.v2;

	using CYNOVIK.Libraries.Service.Contracts;

    using CYNOVIK.Libraries.MonitorAgents.Validation;
    using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;

    using CYNOVIK.MonitorAgent.MSMQ.Models;
    using CYNOVIK.MonitorService.MSMQ.Extensions;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class ServiceApi : ServiceApiBase, IMonitorAgentService
    {
	    /// <summary>
	    /// Cache keys for the Source report and the configuration view. Each is a new GUID per
	    /// instance, so another ServiceApi instance never finds these entries through its own keys.
	    /// </summary>
	    private readonly string _configurationCacheKey;
	    private readonly string _sourceCacheKey;
	    /// <summary>
	    /// Taken from the ref parameter after the base constructor ran, so it holds whatever that
	    /// constructor left there. Source reads Environment and DefaultCacheTime from it, and
	    /// SaveToAppConfig writes Environment back into it.
	    /// </summary>
	    private readonly IServiceSettings _settings;

		/// <summary>
		/// Form description returned as the configuration Schema: a required text field Environment
		/// and a required 20-row code editor field Settings. These match the two SettingsModel
		/// properties that GetCollectionConfiguration serializes as the values.
		/// </summary>
		private const string _schemaJson =
			"{\"values\":null,\"schema\":[{\"property\":\"Environment\",\"type\":\"text\",\"placeholder\":\"\",\"attr\":{\"required\":true,\"ngFocus\":\"\"},\"description\":\"The type of target environment (For example Test/Prod/QA)\",\"msgs\":{\"required\":\"Environment is required\"}},{\"property\":\"Settings\",\"type\":\"codemirror\",\"rows\":20,\"placeholder\":\"\",\"description\":\"Settings for the MSMQ Monitor Agent\",\"attr\":{\"required\":true,\"ngFocus\":\"\"},\"msgs\":{\"required\":\"Settings is required\"}}]}";

        public ServiceApi(
            string version,
            ref ApiConnection apiConnection,
            string currentUser,
            ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings)
        {
            _settings = settings;
            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Builds the agent's status report, or returns the stored one on a cache hit. The XML from
        /// ReadFromSettingsFile supplies categories, applications, configured queues and servers to
        /// scan, and discovered queues are merged in. Each non-excluded queue becomes one Resource,
        /// and failures in discovery or evaluation become resources or status text. Malformed XML
        /// or a missing required element still throws out of this method, as no handler surrounds
        /// the parsing.
        /// </summary>
        public Source Source()
        {
            if (!this.IsAuthenticated())
            {
                return this.Source_Unauthorized();
            }

            var cache = new Cache();
            // A hit skips all parsing and queue checks and returns the stored Source as is, with
            // its statuses from when it was built.
            var source = cache.Get(_sourceCacheKey) as Source;
            if (source == null)
            {
                source = new Source();
                source.Environment = _settings.Environment;
                source.Version = _version;
                source.Server = System.Environment.MachineName;

                var resources = new List<Resource>();

                var xDocument = XDocument.Load(GenerateStreamFromString(ReadFromSettingsFile()));
                // Categories and applications read CategoryId/ApplicationId, Name and Description
                // with Element(...).Value. A missing element therefore throws
                // NullReferenceException, and a non-numeric id throws FormatException.
                source.Categories = xDocument.Descendants("Categories").Descendants("Category").Select(item => new Category { CategoryId = int.Parse(item.Element("CategoryId").Value), Name = item.Element("Name").Value, Description = item.Element("Description").Value }).ToList();
                var applications = xDocument.Descendants("Applications").Descendants("Application").Select(item => new Application { ApplicationId = int.Parse(item.Element("ApplicationId").Value), Name = item.Element("Name").Value, Description = item.Element("Description").Value }).ToList();

                source.Applications = applications.ToList();

                // configuration +{  ApplicationId ، CategoryId ، displayName، Path If exists,  WarningsCount، ExceptionsCount، WarningPeriod And   ExceptionPeriod}
                var knownQueues = xDocument.Descendants("Queues").Descendants("Queue")
                    .Select(item => new
                    {
                        ApplicationId = int.Parse(item.Element("ApplicationId").Value),
                        CategoryId = int.Parse(item.Element("CategoryId").Value),
                        Name = item.ElementValue("Name", null, true),
                        DisplayName = (item.ElementValue("Name", null, false) + "@" + item.ElementValue("Server", null, false) == "@" ? item.ElementValue("Path", null, false) : item.ElementValue("Name", null, false) + "@" + item.ElementValue("Server", null, true)),
                        Description = item.ElementValue("Description", null, false),
                        Server = item.ElementValue("Server", null, false),
                        Path = item.ElementValue("Path", null, false),
                        WarningsCount = int.Parse(item.ElementValue("WarningsCount", "0", false)),
                        ExceptionsCount = int.Parse(item.ElementValue("ExceptionsCount", "0", false)),
                        WarningsTimeSpan = item.ElementValue("WarningsTimeSpan", null, false),
                        ExceptionsTimeSpan = item.ElementValue("ExceptionsTimeSpan", null, false),
                        IsExcluded = bool.Parse(item.ElementValue("IsExcluded", "False", false)),
                    })
                    .ToList();

                // IF Discover Enabled go and get all queues for each Server configued where discovery of queues is enabled.
                var knownServers = xDocument.Descendants("Servers").Descendants("Server")
                    .Select(item => new
                    {
                        ApplicationId = int.Parse(item.Element("ApplicationId").Value),
                        CategoryId = int.Parse(item.Element("CategoryId").Value),
                        Name = item.ElementValue("Name", null, false),
                        Description = item.ElementValue("Description", null, false),
                        Path = string.Empty,
                        WarningsCount = int.Parse(item.ElementValue("WarningsCount", "0", false)),
                        ExceptionsCount = int.Parse(item.ElementValue("ExceptionsCount", "0", false)),
                        WarningsTimeSpan = item.ElementValue("WarningsTimeSpan", null, false),
                        ExceptionsTimeSpan = item.ElementValue("ExceptionsTimeSpan", null, false),
                        GetPrivateQueues = bool.Parse(item.ElementValue("GetPrivateQueues", "false", false)),
                        GetPublicQueues = bool.Parse(item.ElementValue("GetPublicQueues", "false", false)),
                        GetSystemQueues = bool.Parse(item.ElementValue("GetSystemQueues", "false", false)),
                    })
                    .ToList();
                // Discovery runs per Server element. When GetPrivateQueues or GetPublicQueues is
                // set, the queues found on that machine are appended to knownQueues with the
                // server's ids, count thresholds and timespans. A failure on one server becomes a
                // resource instead of stopping the loop.
                foreach (var knownServer in knownServers)
                {
                    MessageQueue[] messageQueues;
                    // The flags default to false and must read true or false, in any letter case,
                    // for bool.Parse; any other text throws while parsing the servers, before this
                    // loop.
                    if (knownServer.GetPrivateQueues)
                    {
                        try
                        {
                            messageQueues = MessageQueue.GetPrivateQueuesByMachine(knownServer.Name);
                            foreach (var privateQueue in messageQueues)
                            {
                                // A queue is added only if no entry has the same Name and Server,
                                // compared with case-sensitive ==. A configured Queue element
                                // therefore wins over the discovered one and keeps its own
                                // thresholds and IsExcluded flag. A queue returned again later is
                                // also added only once.
                                if (knownQueues.Where(q => q.Name == privateQueue.QueueName && q.Server == privateQueue.MachineName).FirstOrDefault() == null)
                                {
                                    // Must list the same property names, types and order as the
                                    // Queue projection above so that it is the same anonymous
                                    // type; changing one without the other stops the Add from
                                    // compiling. DisplayName is QueueName@server name, like the
                                    // Name@Server form of configured queues, which fall back to
                                    // Path when Name and Server are both empty.
                                    knownQueues.Add(new
                                    {
                                        knownServer.ApplicationId,
                                        knownServer.CategoryId,
                                        Name = privateQueue.QueueName,
                                        DisplayName = $"{privateQueue.QueueName}@{knownServer.Name}",
                                        knownServer.Description,
                                        Server = privateQueue.MachineName,
                                        Path = privateQueue.Path,
                                        knownServer.WarningsCount,
                                        knownServer.ExceptionsCount,
                                        knownServer.WarningsTimeSpan,
                                        knownServer.ExceptionsTimeSpan,
                                        IsExcluded = false,
                                    });
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            // The failure is reported as its own Unknown resource, for example
                            // 'Private queues@srv1' with the exception message, so other servers
                            // and all queues are still checked.
                            resources.Add(new Resource { Name = $"Private queues@{knownServer.Name}", ApplicationId = knownServer.ApplicationId, CategoryId = knownServer.CategoryId, StatusCode = ResourceStatusCode.Unknown, LogText = $"{exp.Message}" });
                        }
                    }
                    if (knownServer.GetPublicQueues)
                    {
                        try
                        {
                            // Public queues are listed through a criteria limited to the server's
                            // machine name. Unlike private ones, they get an empty Description
                            // rather than the server's.
                            messageQueues = MessageQueue.GetPublicQueues(new MessageQueueCriteria() { MachineName = knownServer.Name });
                            foreach (var publicQueue in messageQueues)
                            {
                                if (knownQueues.Where(q => q.Name == publicQueue.QueueName && q.Server == publicQueue.MachineName).FirstOrDefault() == null)
                                {
                                    knownQueues.Add(new
                                    {
                                        knownServer.ApplicationId,
                                        knownServer.CategoryId,
                                        Name = publicQueue.QueueName,
                                        DisplayName = $"{publicQueue.QueueName}@{knownServer.Name}",
                                        Description = string.Empty,
                                        Server = publicQueue.MachineName,
                                        Path = publicQueue.Path,
                                        knownServer.WarningsCount,
                                        knownServer.ExceptionsCount,
                                        knownServer.WarningsTimeSpan,
                                        knownServer.ExceptionsTimeSpan,
                                        IsExcluded = false,
                                    });
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            resources.Add(new Resource { Name = $"Public queues@{knownServer.Name}", ApplicationId = knownServer.ApplicationId, CategoryId = knownServer.CategoryId, StatusCode = ResourceStatusCode.Unknown, LogText = $"{exp.Message}" });
                        }
                    }
                }

                // Excluded queues yield no resource at all. Every other queue starts as Unknown
                // and is added before evaluation, so it appears in the report even when a check
                // below ends early with continue or throws.
                foreach (var knownQueue in knownQueues.Where(q => !q.IsExcluded))
                {
                    var resource =
                        new Resource
                        {
                            CategoryId = knownQueue.CategoryId,
                            ApplicationId = knownQueue.ApplicationId,
                            Name = knownQueue.DisplayName,
                            Description = knownQueue.Description,
                            StatusCode = ResourceStatusCode.Unknown,
                        };
                    resources.Add(resource);
                    try
                    {
                        // A configured Path is used as is; otherwise a direct TCP format name for
                        // a private queue is built from Server and Name.
                        var messageQueue = new MessageQueue()
                        {
                            Path = !string.IsNullOrEmpty(knownQueue.Path) ? knownQueue.Path : GetFullQueueName(knownQueue.Server, knownQueue.Name),
                        };

                        // Stays 0 until MessageQueueCount sets it; only the count thresholds use
                        // it.
                        var itemsOnQueue = 0;
                        // The age check runs only when ExceptionsTimeSpan is set. Once it runs,
                        // WarningsTimeSpan must also parse, since a missing or malformed value
                        // makes TimeSpan.Parse throw and the queue becomes Error.
                        if (!string.IsNullOrEmpty(knownQueue.ExceptionsTimeSpan))
                        {
                            // Peeked messages carry ArrivedTime and none of the properties
                            // switched off here.
                            var filterProperties = new MessagePropertyFilter();
                            {
                                filterProperties.AdministrationQueue = false;
                                filterProperties.ArrivedTime = true;
                                filterProperties.CorrelationId = false;
                                filterProperties.Priority = false;
                                filterProperties.ResponseQueue = false;
                                filterProperties.SentTime = false;
                                filterProperties.Body = false;
                                filterProperties.Label = false;
                                filterProperties.Id = false;
                            }

                            messageQueue.MessageReadPropertyFilter = filterProperties;

                            // MinValue stands for no message seen. Both age comparisons are
                            // skipped while it holds, so an empty queue never fails on age.
                            var arrivedTime = DateTime.MinValue;
                            try
                            {
                                var messageExistsOnQueue = false;
                                try
                                {
                                    // Peek waits one tick (100 ns) and leaves the message on the
                                    // queue; on an empty queue it throws with IOTimeout. A
                                    // continue inside the using still disposes the message before
                                    // the next queue is evaluated.
                                    using (var message = messageQueue.Peek(new TimeSpan(1)))
                                    {
                                        // A null message counts as an empty queue: the status is
                                        // Ok and continue skips the count checks.
                                        if (message == null)
                                        {
                                            resource.StatusCode = ResourceStatusCode.Ok;
                                            continue;
                                        }

                                        // Set only after Peek returned, so the catch below can
                                        // tell a failure after a message was read from a failure
                                        // to read one.
                                        messageExistsOnQueue = true;
                                        arrivedTime = message.ArrivedTime;
                                    }
                                }
                                catch (MessageQueueException exp)
                                {
                                    // On IOTimeout, evaluation goes on with arrivedTime still
                                    // MinValue, so only the count can change the status. Any other
                                    // error before a message was seen marks the queue Error and
                                    // skips it.
                                    if (exp.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                                    {
                                        // No message on queue during Peek operation. No error.
                                        resource.StatusCode = ResourceStatusCode.Ok;
                                    }
                                    else if (messageExistsOnQueue)
                                    {
                                        // Irrelevant exception happened after peeking a message on queue. No error.
                                        resource.StatusCode = ResourceStatusCode.Ok;
                                    }
                                    else
                                    {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText = exp.Message;
                                        continue;
                                    }
                                }

                                try
                                {
                                    // Exception age is checked first. If the first message arrived
                                    // before now minus the span, for example span 01:00:00 and a
                                    // message 90 minutes old, the queue is Error and continue
                                    // skips the warning and count checks. A value such as
                                    // 1.02:00:00 means one day two hours; a value Parse rejects
                                    // makes the queue Error.
                                    var exceptionTimeSpan = TimeSpan.Parse(knownQueue.ExceptionsTimeSpan);
                                    if (arrivedTime != DateTime.MinValue)
                                    {
                                        if (arrivedTime < DateTime.Now.Subtract(exceptionTimeSpan))
                                        {
                                            resource.StatusCode = ResourceStatusCode.Error;
                                            resource.LogText = $"1st message on queue arrived at '{arrivedTime}' and is older then exception time threshold (days='{exceptionTimeSpan.Days}', hours='{exceptionTimeSpan.Hours}', minutes='{exceptionTimeSpan.Minutes}' seconds='{exceptionTimeSpan.Seconds}').";
                                            continue;
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    resource.LogText = $"Failed to perform age check on queue. Configured TimeSpan='{knownQueue.ExceptionsTimeSpan}', Exception: {exp.Message}";
                                    resource.StatusCode = ResourceStatusCode.Error;
                                    continue;
                                }

                                try
                                {
                                    // Reached only when the exception age was not exceeded. With
                                    // span 00:30:00 and a 45-minute-old message the result is
                                    // Warning, and evaluation goes on to the counts, where an
                                    // exception count can still raise it to Error.
                                    var warningTimeSpan = TimeSpan.Parse(knownQueue.WarningsTimeSpan);
                                    if (arrivedTime != DateTime.MinValue)
                                    {
                                        if (arrivedTime < DateTime.Now.Subtract(warningTimeSpan))
                                        {
                                            resource.StatusCode = ResourceStatusCode.Warning;
                                            resource.LogText = $"1st message on queue arrived at '{arrivedTime}' and is older then warning time threshold (days='{warningTimeSpan.Days}', hours='{warningTimeSpan.Hours}', minutes={warningTimeSpan.Minutes} seconds='{warningTimeSpan.Seconds}').";
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    resource.LogText = $"Failed to perform age check on queue. Configured TimeSpan='{knownQueue.WarningsTimeSpan}', Exception: {exp.Message}";
                                    resource.StatusCode = ResourceStatusCode.Error;
                                    continue;
                                }
                            }
                            catch (Exception exp)
                            {
                                // Any other failure in the age check marks Error without continue,
                                // so the count is still taken. Because the status is Error, the
                                // count checks keep this log text.
                                resource.StatusCode = ResourceStatusCode.Error;
                                resource.LogText = exp.Message;
                            }
                        }

                        // Check on count to see if it exceeds any configued count thresholds.
                        itemsOnQueue = MessageQueueCount(messageQueue);
                        // Unknown or Ok here means no age threshold was hit or no age check ran;
                        // both become Ok with the count as log text. A Warning or Error from the
                        // age check keeps its own text.
                        if (resource.StatusCode == ResourceStatusCode.Unknown || resource.StatusCode == ResourceStatusCode.Ok)
                        {
                            // Status has not been set as a result of the above check on exceptions timestamp
                            resource.StatusCode = ResourceStatusCode.Ok;
                            resource.LogText = $"Number of messages in queue: '{itemsOnQueue}'";
                        }

                        // An ExceptionsCount or WarningsCount of 0 turns that threshold off.
                        // Thresholds are inclusive and the exception one is tested first: with
                        // ExceptionsCount 100 and WarningsCount 50, 60 messages give Warning and
                        // 100 give Error. An existing Error is never changed, but an age Warning
                        // is replaced by the count result when a count threshold is hit.
                        if (knownQueue.ExceptionsCount != 0 && itemsOnQueue >= knownQueue.ExceptionsCount)
                        {
                            if (resource.StatusCode != ResourceStatusCode.Error)
                            {
                                resource.LogText = $"Number of messsages ({itemsOnQueue}) on the queue exceeded the exception count threshold ({knownQueue.ExceptionsCount}).";
                                resource.StatusCode = ResourceStatusCode.Error;
                            }
                        }
                        else if (knownQueue.WarningsCount != 0 && itemsOnQueue >= knownQueue.WarningsCount)
                        {
                            if (resource.StatusCode != ResourceStatusCode.Error)
                            {
                                resource.LogText = $"Number of messsages ({itemsOnQueue}) on the queue exceeded the warning count threshold ({knownQueue.WarningsCount}).";
                                resource.StatusCode = ResourceStatusCode.Warning;
                            }
                        }
                    }
                    catch (MessageQueueException msmqExp)
                    {
                        // Catches MSMQ failures outside the inner handlers, for example from
                        // MessageQueueCount. The generic text set first stays except for
                        // MessageAlreadyReceived, which counts as Ok; AccessDenied leaves the
                        // queue Unknown and any other code marks it Error.
                        resource.LogText =
                            $"Failed to evaluate MSMQ Resource '{knownQueue.Name}' on Server '{knownQueue.Server}'. DisplayName='{knownQueue.DisplayName}', Description '{knownQueue.Description}'. MessageQueueException: '{msmqExp.Message}'.";
                        switch (msmqExp.MessageQueueErrorCode)
                        {
                            case MessageQueueErrorCode.MessageAlreadyReceived:
                                resource.LogText =
                                    $"At least 1 message existed on Queue '{knownQueue.Name}' on Server '{knownQueue.Server}'. DisplayName='{knownQueue.DisplayName}', Description '{knownQueue.Description}'. MessageQueueException: '{msmqExp.Message}'.";
                                resource.StatusCode = ResourceStatusCode.Ok;
                                break;
                            case MessageQueueErrorCode.AccessDenied:
                                resource.StatusCode = ResourceStatusCode.Unknown;
                                break;
                            default:
                                resource.StatusCode = ResourceStatusCode.Error;
                                break;
                        }
                    }
                    catch (Exception exp)
                    {
                        // Any other exception marks the queue Error with its name, server, display
                        // name, description and the message.
                        resource.StatusCode = ResourceStatusCode.Error;
                        resource.LogText = $"Failed to evaluate MSMQ Resource '{knownQueue.Name}' on Server '{knownQueue.Server}'. DisplayName='{knownQueue.DisplayName}', Description '{knownQueue.Description}'. Exception: '{exp.Message}'.";
                    }
                }

                source.Resources = resources;
                // The whole report, statuses included, is stored for DefaultCacheTime, so queues
                // are checked again only once this entry is no longer found.
                cache.Add(_sourceCacheKey, source, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return this.Source_Ok_WithEtag(source);
        }

        /// <summary>
        /// Counts messages by reading all of them with every listed property switched off and
        /// counting the returned array; the messages stay on the queue. It replaces the read filter
        /// set for the age check on the same MessageQueue, so it has to run after the Peek.
        /// </summary>
        private static int MessageQueueCount(MessageQueue msMq)
        {
            var filterProperties = new MessagePropertyFilter();
            {
                filterProperties.AdministrationQueue = false;
                filterProperties.ArrivedTime = false;
                filterProperties.CorrelationId = false;
                filterProperties.Priority = false;
                filterProperties.ResponseQueue = false;
                filterProperties.SentTime = false;
                filterProperties.Body = false;
                filterProperties.Label = false;
                filterProperties.Id = false;
            }

            msMq.MessageReadPropertyFilter = filterProperties;
            var messages = msMq.GetAllMessages();

            return messages.Count();
        }

        private string GetFullQueueName(string server, string queue)
        {
            // Both parts are trimmed: server ' srv1 ' and queue 'orders' give
            // FormatName:Direct=TCP:srv1\private$\orders. A null server or queue throws here.
            return "FormatName:Direct=TCP:" + server.Trim() + "\\private$\\" + queue.Trim();
        }

		/// <summary>
		/// Any exception, including one from reading the settings file while the view is built,
		/// yields a 500 with empty texts, unlike SaveConfiguration, which returns the exception
		/// text.
		/// </summary>
		public override ApiCollection Configuration()
		{
			try
			{
				if (!this.IsAuthenticated())
				{
					return this.Response_Unauthorized();
				}

				return this.Response_Ok_WithEtag(this.GetCollectionConfiguration());
			}
			catch (Exception)
			{
				return this.Response_InternalServerError("500", string.Empty, string.Empty);
			}
		}

		/// <summary>
		/// Expects JSON with Environment and Settings, the settings XML as a string. The XML is
		/// validated against the XSD before anything is written, the file is written before the
		/// environment is saved, and the cached view is dropped last so the returned view is
		/// rebuilt from the new file. A validation failure returns 400 with the validator's errors;
		/// any exception, malformed JSON included, returns 500 with the full exception text.
		/// </summary>
		public override ApiCollection SaveConfiguration(string settings)
		{
			try
			{
				if (!this.IsAuthenticated())
				{
					return this.Response_Unauthorized();
				}

				var model = LoadSettings(settings);
				var xmlValidator = new XmlXsdValidator();
				if (!xmlValidator.IsValidXmlEx(GenerateStreamFromString(model.Settings), GenerateStreamFromString(ReadXsdFile())))
				{
					return this.Response_BadRequest("400", "Error while saving settings", "Error in XML", xmlValidator.Errors);
				}

				WriteToSettingsFile(model.Settings);

				this.SaveToAppConfig(model);

				// Only the configuration entry is removed; a cached Source keeps the previous
				// queue setup until its own entry is no longer found.
				new Cache().Remove(_configurationCacheKey);
				return this.Response_Ok(this.GetCollectionConfiguration());
			}
			catch (Exception exception)
			{
				return this.Response_InternalServerError(
					"500", "Error while saving settings", exception.ToString());
			}
		}

        /// <summary>
        /// The agent offers no actions on its resources.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!this.IsAuthenticated())
            {
                return this.Response_Unauthorized();
            }

            return this.Response_Ok_WithEtag(new Collection { Version = _version, Items = new List<Item>() });
        }

        /// <summary>
        /// The environment and the settings XML, as Configuration gives them.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            if (!this.IsAuthenticated())
            {
                return this.Response_Unauthorized();
            }

            // Holds the same two values as the cached configuration Settings, but read fresh and
            // indented; the JSON shape is what LoadSettings reads, so it can be passed to
            // ImportConfiguration.
            var model = new SettingsModel { Environment = _settings.Environment, Settings = ReadFromSettingsFile() };
            return this.Response_Ok_WithEtag(this.CreateCollection_SingleOk(JObject.FromObject(model).ToString(Formatting.Indented)));
        }

        /// <summary>
        /// Saves an exported configuration, validated as SaveConfiguration validates it.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            return this.SaveConfiguration(settings);
        }

        /// <summary>
        /// Reads the XSD file beside the agent's assembly and removes one exact text: the utf-16
        /// declaration followed by CRLF. A declaration that differs in encoding name, quoting or
        /// line ending stays in the text.
        /// </summary>
        protected string ReadXsdFile()
        {
            StreamReader sr = new StreamReader($"{AssemblyDirectory}\\CYNOVIK.Monitoring.MSMQ.xsd");
            var xsdFile = sr.ReadToEnd();
            sr.Close();

            return xsdFile.Replace(
"<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n", 
"");
        }

		/// <summary>
		/// Takes the executing assembly's CodeBase URI and unescapes it, so %20 becomes a space,
		/// before taking the directory part.
		/// </summary>
		public static string AssemblyDirectory
		{
			get
			{
				var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
				var uriPath = Uri.UnescapeDataString(uriBuilder.Path);
				return Path.GetDirectoryName(uriPath);
			}
		}
        private void SaveToAppConfig(SettingsModel settingsModel)
        {
            // Writes Environment only when it differs case-sensitively, so 'Test' replacing 'test'
            // is written. _settings is then updated so later Source and configuration builds use
            // the new value.
            if (string.Compare(_settings.Environment, settingsModel.Environment, false) != 0)
            {
                SetAppSetting("Environment", settingsModel.Environment);
                _settings.Environment = settingsModel.Environment;
            }
        }

        /// <summary>
        /// A missing Environment or Settings property becomes null. An object value makes the
        /// string cast throw, and malformed JSON makes Parse throw.
        /// </summary>
        private SettingsModel LoadSettings(string jsonSettings)
        {
            var model = new SettingsModel();
            var obj = JToken.Parse(jsonSettings);

            model.Environment = (string)obj.SelectToken("Environment");
            model.Settings = (string)obj.SelectToken("Settings");

            return model;
        }

        /// <summary>
        /// Returns a one-item collection whose Data is the RemoteConfiguration. Its Settings holds
        /// compact JSON of Environment and the settings XML, and its Schema holds the fixed form
        /// description. Only the RemoteConfiguration is cached; the Collection is made anew on each
        /// call.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();
            var config = cache.Get(_configurationCacheKey) as RemoteConfiguration;
            if (config == null)
            {
                config = new RemoteConfiguration();
                var schema = _schemaJson;

                var model = new SettingsModel { Environment = _settings.Environment, Settings = ReadFromSettingsFile() };
                var values = JObject.FromObject(model);

                config.Settings = ((JToken)values).ToString(Formatting.None);
                config.Schema = schema;

                cache.Add(_configurationCacheKey, config, CachePriority.Default, _settings.DefaultCacheTime);
            }

            var collection = new Collection { Version = _version, Items = new List<Item>() };

            var item = new Item();

            item.Data = config;

            collection.Items.Add(item);

            return collection;
        }
    }
}
