/*
 * Receives log events over HTTP, checks them and passes the valid ones to a cached
 * LogApiServiceApi, answering with a LogReceipt serialized as JSON. The two POST logging routes
 * and the Validate route all call LogEventInternal. It rejects bodies that could not be bound,
 * collects validation errors and strips an empty Body as a warning. It then maps the receipt
 * status to 200, 400 or 500. Validate runs the same checks but stops before the service call.
 * Three GET routes list the enum values clients can put in an event, and the example providers and
 * small name/number classes feed the Swagger documentation.
 */
namespace Gallerel.LogApiHost.ApiControllers
{
    using LazyCache;
    using System;
    using Gallerel.LogApi;
    using System.Configuration;
    using VALRITO.Libraries.Common.Cache;
    using System.Net.Http;
    using System.Web.Http;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using CYNOVIK.Libraries.Contracts.RestApi.Log;
    using Swagger.Net.Annotations;
    using System.Net;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Models.Generic.Communication.Http.Errors;
    using VALRITO.Models.Generic;
    using System.IO;
    using System.Text;
    using System.Linq;
    using Gallerel.LogApiHost.Exceptions;
    using Swagger.Net.Examples;

    /// <summary>
    /// Routing is attribute-based under api/LogEvent: each action's [Route] adds its suffix, so
    /// Method answers POST api/LogEvent and LogEvent answers POST api/LogEvent/LogEvent.
    /// </summary>
    [RoutePrefix("api/LogEvent")]
    public class LogEventController : BaseApiController
    {
        #region Private Members

        /// <summary>
        /// Cache wrapper built for each controller instance from the store that CacheManager
        /// returns for the configuration connection string; here it only holds the service object.
        /// </summary>
        internal readonly IAppCache _cache;
        /// <summary>
        /// Service that stores events; it is set once in the constructor from the cache, so
        /// requests may share one instance while the cache entry lives.
        /// </summary>
        private LogApiServiceApi service;

        /// <summary>
        /// The database connection string
        /// </summary>
        private readonly string databaseConnectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;


        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventController"/> class.
        /// </summary>
        public LogEventController()
        {
            // The databaseConnectionString field initializer runs before this constructor body, so
            // the value is ready here; if the GallerelConfigDatabase entry is missing, reading
            // .ConnectionString throws and the controller cannot be built.
            _cache = new CachingService(CacheManager.Instance.GetCache(databaseConnectionString));


            // GetOrAdd returns the object stored under "LogApiServiceApi" if there is one;
            // otherwise it runs the factory and caches the result with a five-minute expiration,
            // so after expiry a request builds a fresh LogApiServiceApi.
            service = _cache.GetOrAdd(
                "LogApiServiceApi",
                () =>
                {
                    // Runs only on a cache miss.
                    return new LogApiServiceApi();
                },
                                      TimeSpan.FromMinutes(5));
        }

        #endregion



        /// <summary>
        /// Adds a new occurence to the Log Repository
        /// POST api/LogEvent
        /// </summary> 
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("LogEvent")]
        [SwaggerResponseExample(HttpStatusCode.OK, typeof(LogReceiptExampleOK))]
        [SwaggerResponseExample(HttpStatusCode.InternalServerError, typeof(LogReceiptExampleError500))]
        [SwaggerResponseExample(HttpStatusCode.BadRequest, typeof(LogReceiptExampleError400))]
        [SwaggerRequestExample(typeof(LogEvent), typeof(LogEventExample))]
        [Route("")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Status = OK", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error, bad formated JSON or any other problem, i.e. a problem to reach the database.", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "Status = Error, if any of the required fields in the Log Event are missing or invalid", Type = typeof(LogReceipt))]
        public async System.Threading.Tasks.Task<HttpResponseMessage> Method([FromBody]LogEvent data)
        {
            // Main logging route; isValidate false means the event is stored through the service.
            return await LogEventInternal(data, false);
        }

        /// <summary>
        /// Adds a new occurence to the Log Repository
        /// POST api/LogEvent/LogEvent
        /// </summary> 
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("LogEventOld")]
        [Route("LogEvent")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Status = OK<br/>" +
            "<strong>LocalInterchangeId</strong> must be of type GUID or null<br/>" +
            "<strong>ServiceInstanceActivityId</strong> must be of type GUID or null<br/>" +
            "<strong>Body</strong> must be null or a base64 encoded string", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "If required data is missing", Type = typeof(LogReceipt))]
        [Obsolete]
        public async System.Threading.Tasks.Task<HttpResponseMessage> LogEvent([FromBody]LogEvent data)
        {
            // Legacy route marked [Obsolete]; it behaves exactly like Method, with the same
            // receipt and status codes.
            return await LogEventInternal(data, false);
        }



        /// <summary>
        /// Validate a LogEvent
        /// POST api/LogEvent/Validate
        /// </summary> 
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("Validate")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "Status = OK<br/>" +
            "<strong>LocalInterchangeId</strong> must be of type GUID or null<br/>" +
            "<strong>ServiceInstanceActivityId</strong> must be of type GUID or null<br/>" +
            "<strong>Body</strong> must be null or a base64 encoded string", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Status = Error", Type = typeof(LogReceipt))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Description = "If the required data is missing or invalid", Type = typeof(LogReceipt))]
        [Route("Validate")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> Validate(
            [FromBody]LogEvent data)
        {
            // isValidate true runs every check and the Body clean-up but skips service.LogEvent,
            // returning a Success receipt whose message only warnings can replace.
            return await LogEventInternal(data, true);
        }

        /// <summary>
        /// Shared pipeline for the three POST actions, in this order: handle a null bound body,
        /// then annotation validation plus the LogDateTime range, then the Body clean-up, then
        /// storing or a simulated success. Results are 400 with the serialized error list when
        /// validation fails, and 200 or 500 from the receipt status otherwise. A
        /// LogEventJsonException gives 500 with its message, and any other exception gives 500 with
        /// a fixed text.
        /// </summary>
        internal async System.Threading.Tasks.Task<HttpResponseMessage> LogEventInternal(LogEvent data, bool isValidate)
        {
            // Set on every path before it is serialized; each return sends it as the JSON body.
            LogReceipt resultObject;
            // Stream reading and the service call also sit inside this try, so every failure still
            // produces a LogReceipt JSON body.
            try
            {
                LogEvent logEvent = null;

                //  1 Get LogEvent object after attempted [FromBody]
                if (data == null)
                {
                    //  2 FromBody was null; try to a Json Deserialize it
                    // in some cases the JSON cannot be de-serialized by the [FromBody] attribute

                    string jsonstring = "";
                    // [FromBody] produced null, so the raw request body is read again to report
                    // why binding failed.
                    var requestStream = await Request.Content.ReadAsStreamAsync();
                    var reader = new StreamReader(requestStream, Encoding.UTF8);
                    // Rewinds to the start so ReadToEnd returns the whole payload rather than what
                    // is left after model binding read it.
                    reader.BaseStream.Position = 0;
                    jsonstring = reader.ReadToEnd();

                    // An empty or whitespace-only body, such as a POST with no content, ends here
                    // with a LogEventJsonException, which the outer catch answers with 500.
                    if (string.IsNullOrWhiteSpace(jsonstring))
                        throw new LogEventJsonException("Nothing to do, please attach a populated Gallerel JSON Log Event");

                    // Every path through this inner block ends in a LogEventJsonException: either
                    // the explicit throw below or the generic catch that wraps any other
                    // exception.
                    try
                    {
                        string body;
                        List<Error> errors;

                        // The out values are used only to build the log and exception text; the
                        // method's return value is not read.
                        Jsons.TryDeserializeObject<LogEvent>(jsonstring, "body", out body, out errors);

                        if (body != null)
                        {
                            // The error messages are joined with CRLF, and the raw payload is
                            // Base64-encoded so it goes into the log as one unbroken ASCII run.
                            log.Warn("Log of Event failed, parameter body is not a valid JSON: " + errors.Select(e => e.Message).Aggregate((c, n) => c + "\r\n" + n) + " \r\nIncoming body:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonstring)));
                        }

                        // Logged whether or not body was set; when body is null the message simply
                        // ends after the comma.
                        log.Warn("Log of Event failed, Log Event was not formated as a valid JSON, " + body);

                        // The same joined messages and Base64 payload go into the exception text,
                        // which becomes the receipt's ErrorMessage. If errors is empty, Aggregate
                        // throws InvalidOperationException, and if it is null, Select throws; the
                        // generic catch below turns either into a LogEventJsonException.
                        throw new LogEventJsonException(string.Format("Log Event was not formated as a valid JSON, {0}, {1}", body, string.Format("Log of Event failed, parameter body is not a valid JSON: {0} \r\nIncoming body:{1}", errors.Select(e => e.Message).Aggregate((c, n) => c + "\r\n" + n), Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonstring)))));
                    }
                    catch (LogEventJsonException)
                    {
                        // Rethrown unchanged so the catch below does not wrap an already specific
                        // message a second time.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Reached for any other exception in the block; the payload is logged as
                        // Base64 together with the exception.
                        log.Warn("Log of Event failed, not a valid JSON, incoming event:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonstring)), ex);
                        // Only ex.Message goes back to the caller; the stack trace stays in the
                        // log.
                        throw new LogEventJsonException("Log Event was not formated as a valid JSON : " + ex.Message);
                    }


                }




                // Set variable to avoid different null references
                logEvent = data;

                // ValidateItem checks the model's data annotations and adds one Error per member
                // name of each failure; a failure that names no member adds no entry.
                List<Error> inputErrors = ValidateItem(logEvent);


                if (logEvent != null)
                {
                    // Validate LogDateTime
                    if (logEvent.LogDateTime < new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero)
                        || logEvent.LogDateTime > new DateTimeOffset(9999, 12, 12, 23, 59, 59, TimeSpan.Zero))
                    {
                        // Dates outside 1990-01-01T00:00:00Z to 9999-12-12T23:59:59Z, bounds
                        // included, are rejected. DateTimeOffset comparison uses the UTC instant,
                        // so 1990-01-01T01:00+02:00 is 1989-12-31T23:00Z and fails. The unset
                        // default, 0001-01-01, also falls below the lower bound.
                        inputErrors.Add(new Error { Title = "LogDateTime", Message = "The LogDateTime field is required and the value provided must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z" });
                    }
                }


                // Inget Logevent gick att tyda
                // Validerade inte LogEvent element
                if (inputErrors.Count > 0)
                {
                    // Any error so far stops processing with 400; ErrorMessage holds the list as a
                    // JSON string, such as an array of objects with Title "LogDateTime" and its
                    // Message.
                    resultObject = new LogReceipt { Status = LogReceiptStatus.Error, ErrorMessage = JsonConvert.SerializeObject(inputErrors) };


                    return Response_Json_FromObject(HttpStatusCode.BadRequest, Request, resultObject);
                }




                // A null Body is accepted as it is; only a zero-length array counts as a bad body,
                // and it is dropped as a warning while the event is still stored.
                if (logEvent.Body != null && logEvent.Body.Length == 0)
                {
                    string jsonstring = "";
                    var requestStream = await Request.Content.ReadAsStreamAsync();
                    var reader = new StreamReader(requestStream, Encoding.UTF8);
                    // Rewinds as before so the full raw request can go into the warning.
                    reader.BaseStream.Position = 0;
                    jsonstring = reader.ReadToEnd();

                    log.Warn("Body was removed, not a valid JSON / Base64 encoded body or the Body was empty when it should have been null. This is just a warning the event was successfully logged in Gallerel. Incoming event:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonstring)) + " ");

                    // Setting Body to null keeps the zero-length payload out of the stored event.
                    logEvent.Body = null;
                    // This warning is added after the 400 check, so it cannot fail the request; it
                    // only replaces the receipt message below.
                    inputErrors.Add(new Error { Title = "Body", Message = "Warning! The Body object was removed since it is not a valid JSON / Base64 encoded body or the Body was empty when it should have been null. This is just a warning the event was successfully logged in Gallerel" });
                }


                // 2 Log the received LogEvent


                if (!isValidate)
                    resultObject = service.LogEvent(logEvent);
                else
                    resultObject = new LogReceipt { Status = LogReceiptStatus.Success, ErrorMessage = "No errors or warnings to report; the validation of the provided Log Event succeeded." };


                // Adding warnings to message
                if (inputErrors.Count > 0)
                {
                    // When warnings exist they overwrite the message from the service or from
                    // validation but leave Status unchanged, so a stored event can return Success
                    // with a warning list in ErrorMessage.
                    resultObject.ErrorMessage = JsonConvert.SerializeObject(inputErrors);
                }


                // Default result to 200 OK
                HttpStatusCode httpResult = HttpStatusCode.OK;
                // Status alone picks the code: Error gives 500, even when the service rather than
                // the input failed, and any other status gives 200.
                if (resultObject.Status == LogReceiptStatus.Error)
                {
                    // Not OK, exception occured or properties was wrong
                    httpResult = HttpStatusCode.InternalServerError;
                }

                return Response_Json_FromObject(httpResult, Request, resultObject);
            }
            catch (LogEventJsonException lejex)
            {
                // JSON failures answer 500, not 400, and the message built above becomes
                // ErrorMessage.
                resultObject = new LogReceipt { Status = LogReceiptStatus.Error, ErrorMessage = lejex.Message };

                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, resultObject);
            }
            catch (Exception ex)
            {
                // The exception details are written to the log; the caller gets a generic message.
                log.Warn("Log of Event failed due to an unexpected error", ex);
                resultObject = new LogReceipt { Status = LogReceiptStatus.Error, ErrorMessage = "Log of Event failed due to an internal error." };


                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, resultObject);
            }
        }


        /// <summary>
        /// Gets the available Endpoint Direction int to string conversion
        /// GET api/LogEvent/EndPointDirection
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ActionName("EndPointDirection")]
        [Route("EndPointDirection")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "List of Endpoint directions to use on a log event", Type = typeof(IEnumerable<LogEventEndPointDirectionEnumName>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
        public HttpResponseMessage EndPointDirection()
        {
            // Lists every LogEventEndPointDirection value with its numeric code so clients can map
            // numbers to names.
            try
            {
                List<Object> listReturn = new List<Object>();
                // Enum.GetValues returns the values in ascending numeric order, and GetName then
                // gives one name for each value.
                var keys = Enum.GetValues(typeof(LogEventEndPointDirection));

                foreach (LogEventEndPointDirection key in keys)
                {
                    // The (int) cast gives the number a client sends in EndPointDirection.
                    listReturn.Add(new LogEventEndPointDirectionEnumName { EndPointDirection = (int)key, EnumName = Enum.GetName(typeof(LogEventEndPointDirection), key) });
                }

                return Response_Json_FromObject(HttpStatusCode.OK, Request, listReturn);
            }
            catch
            {
                // Any failure answers 500 with a serialized empty string ("") instead of a list or
                // a receipt.
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, "");
            }
        }


        /// <summary>
        /// Gets the available Endpoint type to string conversion
        /// GET api/LogEvent/EndPointTypes
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ActionName("EndPointTypes")]
        [Route("EndPointTypes")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "List of Endpoint Types to use on a log event", Type = typeof(IEnumerable<LogEventEndPointTypeEnumName>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
        public HttpResponseMessage EndPointTypes()
        {
            try
            {
                List<Object> listReturn = new List<Object>();
                // This walks names rather than values, so two names sharing one number would both
                // appear, each with the same EndPointTypeId.
                string[] listNames = Enum.GetNames(typeof(LogEventEndPointType));
                foreach (string key in listNames)
                {
                    // Enum.Parse turns each name back into its value so its numeric id can be
                    // read.
                    var endPointTypeId = (int)Enum.Parse(typeof(LogEventEndPointType), key);
                    listReturn.Add(new LogEventEndPointTypeEnumName { EndPointTypeId = endPointTypeId, EnumName = key });
                }

                return Response_Json_FromObject(HttpStatusCode.OK, Request, listReturn);
            }
            catch
            {
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, "");
            }
        }

        /// <summary>
        /// Gets the available Event Direction int to string conversion
        /// GET api/LogEvent/EventDirection
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ActionName("EventDirection")]
        [Route("EventDirection")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "List of valid event directions to use on a log event", Type = typeof(IEnumerable<LogEventEventDirectionEnumName>))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
        public HttpResponseMessage EventDirection()
        {
            try
            {

                List<Object> listReturn = new List<object>();

                // Only these ten directions are listed; other LogEventEventDirection members are
                // left out of the response.
                List<LogEventEventDirection> allowedEventDirections = new List<LogEventEventDirection> { LogEventEventDirection.ServiceLog_Sent_Received, LogEventEventDirection.ServiceLog_Sent, LogEventEventDirection.ServiceLog_Received, 
                                                                                                          LogEventEventDirection.ServiceLog_Request_Response_Out, LogEventEventDirection.ServiceLog_Request_Response_Out_Failed, LogEventEventDirection.ServiceLog_Request_Response_In,
                                                                                                          LogEventEventDirection.ServiceLog_Request_Response_In_Failed, LogEventEventDirection.ServiceLog_Failed,
                                                                                                         LogEventEventDirection.ServiceLog_Publish, LogEventEventDirection.ServiceLog_Subscribe};

                // The first entry has a null number and the name Default, so the response holds
                // eleven items, followed by the allowed directions in list order.
                listReturn.Add(new LogEventEventDirectionEnumName { EventDirection = null, EnumName = "Default" });

                foreach (var key in allowedEventDirections)
                {
                    listReturn.Add(new LogEventEventDirectionEnumName { EventDirection = (int)key, EnumName = Enum.GetName(typeof(LogEventEventDirection), key) });
                }




                return Response_Json_FromObject(HttpStatusCode.OK, Request, listReturn);
            }
            catch
            {
                // Same failure answer as the other lookup routes: 500 with a serialized empty
                // string.
                return Response_Json_FromObject(HttpStatusCode.InternalServerError, Request, "");
            }
        }
    }


    /// <summary>
    /// Swagger example of a success receipt; a new EventId is generated each time the example is
    /// requested.
    /// </summary>
    internal class LogReceiptExampleOK : IExamplesProvider
    {
        public object GetExamples()
        {
            return new LogReceipt
            {
                EventId = Guid.NewGuid(),
                Status = LogReceiptStatus.Success,
                ErrorMessage = null

            };
        }
    }

    /// <summary>
    /// Example of a 400 answer built the same way as the real one, with the error list serialized
    /// into ErrorMessage.
    /// </summary>
    internal class LogReceiptExampleError400 : IExamplesProvider
    {
        public object GetExamples()
        {
            List<Error> inputErrors = new List<Error>() { 
                    
                    new Error { Title = "LogDateTime", Message = "The LogDateTime field is required, and the value provided must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z" }
                };

            return new LogReceipt
            {
                Status = LogReceiptStatus.Error,
                ErrorMessage = JsonConvert.SerializeObject(inputErrors)
            };
        }
    }

    /// <summary>
    /// Example of a 500 answer whose message follows the JSON-failure text, with a placeholder for
    /// the error.
    /// </summary>
    internal class LogReceiptExampleError500 : IExamplesProvider
    {
        public object GetExamples()
        {
            return new LogReceipt
            {
                Status = LogReceiptStatus.Error,
                ErrorMessage = "Log of Event failed. The Log Event is not formated as a valid JSON, [Error message]"
            };
        }
    }

    internal class LogEventExample : IExamplesProvider
    {
        public object GetExamples()
        {
            // Body holds the UTF-8 bytes of a small JSON object, and Newtonsoft writes a byte
            // array as a Base64 string, which matches the documented Body rule; LogDateTime is the
            // current UTC time, inside the accepted range.
            return new LogEvent
            {
                ApplicationInterchangeId = "",
                Body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new { id = "123", name = "John Doe" })),
                EndPointDirection = LogEventEndPointDirection.Receive,
                EndPointName = "INT101: Receive Hello World Log Events",
                EndPointTypeId = LogEventEndPointType.File,
                EndPointUri = @"C:\temp\in",
                EventDirection = LogEventEventDirection.ServiceLog_Sent_Received,
                Context = new Dictionary<string, string> { {"CorrelationId","064205E2-F7CF-43A6-B514-4B55536C2B67"}, { DefaultContextProperties.Filename, "HelloWorld.json"} },
                EventNumber = 0,
                LocalInterchangeId = null,
                LogAgentValueId = 42,
                LogDateTime = DateTime.UtcNow,
                LogStatus = (int)LogEventStatus.Success,
                LogText = "File OK",
                OriginalMessageTypeName = "Hello.World.File/1.0",
                ProcessingModuleName = "INT101-HelloWorld-Application",
                ProcessingModuleType = "FilePickup",
                ProcessingTime = 80,
                ProcessingUser = @"DOMAIN\user",
                ServiceInstanceActivityId = null,
                SequenceNo = 0,
                ProcessName = "My Process",
                ProcessingMachineName = "localhost"
            };
        }
    }


    /// <summary>
    /// Pairs a LogEventEndPointType number with its name for the EndPointTypes response.
    /// </summary>
    public class LogEventEndPointTypeEnumName
    {
        public int EndPointTypeId { get; set; }
        public string EnumName { get; set; }
    }


    /// <summary>
    /// Pairs a LogEventEndPointDirection number with its name for the EndPointDirection response.
    /// </summary>
    public class LogEventEndPointDirectionEnumName
    {
        public int EndPointDirection { get; set; }
        public string EnumName { get; set; }
    }

    public class LogEventEventDirectionEnumName
    {
        /// <summary>
        /// Nullable so the Default entry can have no number.
        /// </summary>
        public int? EventDirection { get; set; }
        public string EnumName { get; set; }
    }
}
