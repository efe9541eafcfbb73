using CYNOVIK.Libraries.Contracts.RestApi.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Log event contract. Required on the value-type members (LogAgentValueId, EndPointDirection,
    /// EndPointTypeId, LogDateTime) never fails, because they cannot be null. So 0, Receive,
    /// Unknown and an undefined enum number such as 99 all pass. Required on strings rejects null,
    /// empty and whitespace-only text. StringLength counts characters: EndPointName 1024,
    /// EndPointUri 4000, OriginalMessageTypeName and the two ProcessingModule fields 512,
    /// ProcessingMachineName 255, ProcessingUser 128. LogText, ProcessName,
    /// ApplicationInterchangeId, Body, Bodies and Context have no limit.
    /// </summary>
    public class LogEvent
    {
        /// <summary>
        /// Please see EndPointName for description
        /// </summary>
        [Required]
        public int LogAgentValueId { get; set; }

        /// <summary>
        /// Specifies the name of the end-point for this event. It might be the URI but it's better to use the LocationIp (since it cannot change during runtime).
        /// If the EndPointName includes a ';', it will be split into one or multiple EndPointNameAlias
        /// </summary>
        [Required]
        [StringLength(1024)]
        public string EndPointName { get; set; }

        /// <summary>
        /// Specifies the URI for this event. It can be a network path on the IP or hostname form or the full path if it's a local file system.
        /// It can preferrably also be the LocationIp of the technical source, which is preferrable compared to the URI, since that can chage during runtime.
        /// If the EndPointUri includes a ';', it will be split into one or multiple EndPointUriAlias
        /// </summary>
        [Required]
        [StringLength(4000)]
        public string EndPointUri { get; set; }

        /// <summary>
        /// The EndPointDirection defines if this was a receive or send event
        /// -2 = None - This event is not suitable for an end point (it can be activity logging or children to a parent that is logged from a end point)
        /// -1 = Unknown - Not defined yet
        ///  0 = Receive - This end point is the source (origin) of the message
        ///  1 = Send - This end point is the destination (destination) of the message
        /// 10 = TwoWayReceive - This end point is the source (origin) of the two-way communication
        /// 11 = TwoWaySend - This end point is the destination (destination) of the two-way communication
        /// </summary>
        [Required]
        public LogEventEndPointDirection EndPointDirection { get; set; }

        /// <summary>
        /// The type of Source - Only used in the Subscriber API
        /// 
        /// 0: Unknown  
        /// 1: BizTalkReceive  
        /// 2: BizTalkSend  
        /// 3: BizTalkDynamicSend  
        /// 4: BizTalkLogicalReceive  
        /// 5: BizTalkLogicalSend  
        /// 9: Log4Net  
        /// 10: MSMQ  
        /// 11: ActiveMQ  
        /// 12: RabbitMQ  
        /// 13: AMQP  
        /// 14: AnypointMQ  
        /// 20: AppFabric  
        /// 25: Mule    
        /// 26: CloudHub  
        /// 30: AppFabricAzure  
        /// 40: IBM MQ (WMQ)  
        /// 41: IBM Integration Bus (Websphere Message Broker)
        /// 42: IBM Data Queue 
        /// 43: IBM API Connect
        /// 44: IBM DataPower
        /// 45: IBM Event Streams
        /// 46: IBM Watson IoT Platform 
        /// 47: IBM Cloud Functions 
        /// 50: WCF  
        /// 60: File  
        /// 61: Dropbox  
        /// 65: Smtp  
        /// 70: Microsoft Azure Service Bus
        /// 71: Microsoft Azure API Management
        /// 72: Microsoft Azure API Apps
        /// 73: Microsoft Azure Logic Apps
        /// 74: Microsoft Azure Log Audits
        /// 75: Microsoft Azure Functions
        /// 80: FTP  
        /// 81: FTPS  
        /// 82: SFTP  
        /// 83: ConnectDirect  
        /// 85: HTTP  
        /// 86: HTTPS  
        /// 87: RestAPI
        /// 88: WebAPI  
        /// 90: ODBC  
        /// 91: JDBC  
        /// 92: SQL
        /// 93: Database
        /// 94: SSIS
        /// 95: AmazonDynamoDB
        /// 96: AmazonS3
        /// 97: PostgreSQL
        /// 130: MLLP  
        /// 140: ApacheKafka
        /// </summary>
        [Required]
        public LogEventEndPointType EndPointTypeId { get; set; }

        /// <summary>
        /// The message type of the posted message.
        /// With or without namespace
        /// </summary>
        [Required]
        [StringLength(512)]
        public string OriginalMessageTypeName { get; set; }

        /// <summary>
        /// Can be used to describe the direction of 'information flow'. Use as simple as possible, but always together with EndPointDirection 
        /// None      (0) = Neither incoming nor outgoing (e.g. the activity does not describe an information exchange but something else)
        /// Incoming  (1) = Message originates from elsewhere to the current integration (e.g. logged on a receive-port)
        /// Outgoing  (2) = Message is sent to another system (e.g. logged on a send-port)
        /// 
        /// Request   (4) = Events describing messages arriving as part of a request (use with Incoming or Outgoing)
        /// Response  (8) = Events describing messages arriving as part of a response (use with Incoming or Outgoing)
        /// 
        /// External  (16) = Messages will (most probably) be/have been processed externally (use with Incoming or Outgoing). If circle/star/flower provider-system api is used - first location is external (no individual logs will be shown, instead the distance between systems will be shown differently depending on the dates)
        /// Internal  (32) = Messages will (most probably) be/have been processed internally (use with Incoming or Outgoing). If circle/star/flower provider-system api is used - first location is internal (individual logs will be shown)
        /// Process   (64) = Messages processing within one location (use with Incoming or Outgoing)
        /// </summary>
        public LogEventEventDirection? EventDirection { get; set; }

        /// <summary>
        /// The dateTimeOffset when the logged event occurred
        /// Format: yyyy-MM-ddTHH:mm:ss.fffZ (where "Z" = zero UTC offset = preferred)
        /// Format: yyyy-MM-ddTHH:mm:ss.fff+09:00 (where "+09:00" is the UTC offset)
        /// </summary>
        [Required]
        public DateTimeOffset LogDateTime { get; set; }

        /// <summary>
        /// This should describe the processing user.
        /// </summary>
        [StringLength(128)]
        public string ProcessingUser { get; set; }

        /// <summary>
        /// This is the sequence number of the file, e.g. "0001234567".
        /// Do not include possible file extension.
        /// </summary>
        public long SequenceNo { get; set; }

        /// <summary>
        /// An help to find in BizTalk in more ways/levels.
        /// </summary>
        public long EventNumber { get; set; }

        /// <summary>
        /// Only used to show a log messages in continued message at origin or in the Interchange Log Explorer.
        /// The log text may include very short links to e.g. different systems or "open in whatever is being monitored".
        /// It follows the text that must be on "one line" to show correct in the Interchange Log Explorer and you can insert links like
        /// ==&gt; Link text: LinkState="Link to something" $&lt;ID3&gt;$"1234"$&lt;/ID3&gt;$
        /// </summary>
        public string LogText { get; set; }

        /// <summary>
        /// The ApplicationInterchangeId is an external reference string that can be used to search for logs that must not use the document API
        /// </summary>
        public string ApplicationInterchangeId { get; set; }

        /// <summary>
        /// IMPORTANT: Do not set this member yourself - it is set in LogHandler as 'Guid' - This is an internal id used by the Logevents-SubAPI/-Repository
        /// </summary>
        public Guid? LocalInterchangeId { get; set; }

        /// <summary>
        /// IMPORTANT: Do not set this member yourself - it is set in LogHandler - This is the database id for LogStatus, which is unique at the same time as databaseName and insertDate
        /// </summary>
        public int LogStatus { get; set; }

        /// <summary>
        /// The name of the process or service (that posted this document) - usually used when the platform used is of type "2-Simple"
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// The machine name or process id - this is to be able to identify specific instances of a service or communication endpoint
        /// </summary>
        [StringLength(255)]
        public string ProcessingMachineName { get; set; }

        /// <summary>
        /// The name and description - if known - of the module/component of a process or service (that posted this document) - usually used when the platform used is of type "2-Simple" and that the process/service uses multiple modules/components
        /// </summary>
        [StringLength(512)]
        public string ProcessingModuleName { get; set; }

        /// <summary>
        /// The type of module that processed this document, e.g. Receive_port, Orchestration_service, Web_service, Web_api, Kafka_consumer, Kafka_producer, File_reader, File_writer, Http_client, Http_server, Sql_stored_procedure, Event_logging_api, Email_client etc.
        /// </summary>
        [StringLength(512)]
        public string ProcessingModuleType { get; set; }

        /// <summary>
        /// If processed within a service/service-instance, the identify should be passed with this member
        /// </summary>
        public Guid? ServiceInstanceActivityId { get; set; }

        /// <summary>
        /// If the end point handling is done within a specific time (like for a service instance) that time (in ms) should be passed with this member
        /// </summary>
        public int? ProcessingTime { get; set; }

        /// <summary>
        /// Add a body document to the log request
        /// </summary>
        public byte[] Body { get; set; }

        /// <summary>
        /// Add multiply body documents to the log request
        /// Note: Only in TransactionalInformation (not BodyPayload)
        /// </summary>
        public List<byte[]> Bodies { get; set; }

        /// <summary>
        /// Key - Documented context properties above 
        /// </summary>
        public IDictionary<string, string> Context { get; set; }

        /// <summary>
        /// Converts the LogEvent object to a JSON string representation
        /// </summary>
        /// <returns>A JSON string with the LogEvent</returns>
        public string ToJson()
        {
            // Uses default Json.NET settings. Enums are written as numbers, byte arrays as base64
            // strings, unset members as null, and no $type names are added.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Returns true only when errorMessages is empty, and errorMessages is never null.
        /// Attribute errors come first, then the date range error.
        /// </summary>
        public bool IsValid(out List<LogReceiptErrorMessage> errorMessages)
        {
            // this is never null here, so the list holds attribute errors only. It is a new list
            // that this method then extends.
            errorMessages = ValidationHelper.ValidateItem(this);

            // The range is checked here because Required cannot detect an unset DateTimeOffset.
            // default(DateTimeOffset) is 0001-01-01 and fails the lower bound. Both bounds are
            // inclusive and are compared as UTC instants. So 1990-01-01T01:00:00+01:00 equals the
            // lower bound and passes, while 1989-12-31T23:59:59Z fails. The upper bound is 12
            // December 9999, matching the message text.
            if (this.LogDateTime < new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero) ||
                this.LogDateTime > new DateTimeOffset(9999, 12, 12, 23, 59, 59, TimeSpan.Zero))
            {
                // This is the only source of a LogDateTime entry, because Required on that member
                // never adds one.
                errorMessages.Add(new LogReceiptErrorMessage
                {
                    Title = "LogDateTime",
                    Message = "The LogDateTime field is required and must be between 1990-01-01 00:00:00Z and 9999-12-12 23:59:59Z"
                });
            }

            if (errorMessages.Count > 0)
            {
                return false;
            }

            return true;
        }
    }
}
