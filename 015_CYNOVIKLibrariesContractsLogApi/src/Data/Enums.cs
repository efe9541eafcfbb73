/*
 * Defines three data-contract enums for the log contract: an endpoint's direction, the technology
 * behind the endpoint, and the outcome of a logging call. Each contract member carries EnumMember,
 * so DataContractSerializer writes it by name. Values are set explicitly and grouped in numeric
 * ranges by technology family, such as 10–14 for queues and 90–97 for data stores. A new member
 * should take a free number in its range so existing values stay unchanged.
 */
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.LogApi.Data
{
    [DataContract]
    public enum EndPointDirection
    {
        [EnumMember]
        None = -2,
        [EnumMember]
        Unknown = -1,
        [EnumMember]
        Receive = 0,
        [EnumMember]
        Send = 1,
        [EnumMember]
        TwoWayReceive = 10,
        [EnumMember]
        TwoWaySend = 11
    }

    [DataContract]
    public enum EndPointType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        BizTalkReceive = 1,
        [EnumMember]
        BizTalkSend = 2,
        [EnumMember]
        BizTalkDynamicSend = 3,
        [EnumMember]
        BizTalkLogicalReceive = 4,
        [EnumMember]
        BizTalkLogicalSend = 5,


        [EnumMember]
        Log4Net = 9,


        [EnumMember]
        MSMQ = 10,
        [EnumMember]
        ActiveMQ = 11,
        [EnumMember]
        RabbitMQ = 12,
        [EnumMember]
        AMQP = 13,
        [EnumMember]
        AnypointMQ = 14,

        [EnumMember]
        AppFabric = 20,
        [EnumMember]
        Mule = 25,
        [EnumMember]
        CloudHub = 26,
        [EnumMember]
        AppFabricAzure = 30,

        /// <summary>
        /// WMQ and IBMMQ both equal 40, so they compare as equal. A switch with a case label for
        /// each does not compile, and any use of WMQ raises an obsolete warning.
        /// </summary>
        [EnumMember]
        [System.Obsolete("Please use IBM MQ instead")]
        WMQ = 40,
        [EnumMember]
        IBMMQ = 40,
        [EnumMember]
        IBMIntegrationBus = 41,
        [EnumMember]
        IBMDataQueue = 42,
        [EnumMember]
        IBMAPIConnect = 43,
        [EnumMember]
        IBMDataPowerGateway = 44,
        [EnumMember]
        IBMEventStreams = 45,
        [EnumMember]
        IBMWatsonIoTPlatform = 46,
        /// <summary>
        /// Carries the EnumMember attribute, so with a DataContract enum this member can be serialized
        /// and sent.
        /// </summary>
        [EnumMember]
        IBMCloudFunctions = 47,

        [EnumMember]
        WCF = 50,

        /// <summary>
        /// File, Dropbox and Smtp share the 60s range, leaving 62–64 free.
        /// </summary>
        [EnumMember]
        File = 60,
        [EnumMember]
        Dropbox = 61,
        [EnumMember]
        Smtp = 65,



        [EnumMember]
        MicrosoftAzureServiceBus = 70,
        [EnumMember]
        MicrosoftAzureAPIManagement = 71,
        [EnumMember]
        MicrosoftAzureAPIApps = 72,
        [EnumMember]
        MicrosoftAzureLogicApps = 73,
        [EnumMember]
        MicrosoftAzureLogAudits = 74,
        [EnumMember]
        MicrosoftAzureFunctions = 75,
 
        [EnumMember]
        FTP = 80,
        [EnumMember]
        FTPS = 81,
        [EnumMember]
        SFTP = 82,


        [EnumMember]
        ConnectDirect = 83,
        
        [EnumMember]
        HTTP = 85,
        [EnumMember]
        HTTPS = 86,
        [EnumMember]
        RestAPI = 87,
        [EnumMember]
        WebAPI = 88,

        [EnumMember]
        ODBC = 90,
        [EnumMember]
        JDBC = 91,
        [EnumMember]
        SQL = 92,
        [EnumMember]
        Database = 93,
        [EnumMember]
        SSIS = 94,
        [EnumMember]
        AmazonDynamoDB = 95,
        [EnumMember]
        AmazonS3 = 96,
        [EnumMember]
        PostgreSQL = 97,

        /// <summary>
        /// MLLP and ApacheKafka sit far above the rest, at 130 and 140.
        /// </summary>
        [EnumMember]
        MLLP = 130,

        [EnumMember]
        ApacheKafka = 140
    }

    [DataContract]
    public enum LogStatus
    {
        [EnumMember]
        Ok = 0,
        [EnumMember]
        Error = 1,

        // The names the Log API services use for the same two statuses; not part of the contract.
        Success = Ok,
        Fail = Error
    }
}
