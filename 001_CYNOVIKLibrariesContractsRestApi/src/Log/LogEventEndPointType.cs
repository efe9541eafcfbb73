/*
 * Numeric end point types for log events. The values match the EndPointTypeId list documented on
 * LogEvent. Numbers are grouped by family, with gaps left between the groups.
 */
namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Contains valid event logging connection types
    /// 
    /// In this file, "Type" = "EndPoints"
    /// </summary>
    public enum LogEventEndPointType
    {
        /// <summary>
        /// Unknown is 0, so a default or unset value reads as Unknown.
        /// </summary>
        Unknown = 0,
        BizTalkReceive = 1,
        BizTalkSend = 2,
        BizTalkDynamicSend = 3,
        BizTalkLogicalReceive = 4,
        BizTalkLogicalSend = 5,
        Log4Net = 9,
        MSMQ = 10,
        ActiveMQ = 11,
        RabbitMQ = 12,
        AMQP = 13,
        AnypointMQ = 14,
        AppFabric = 20,
        Mule = 25,
        CloudHub = 26,
        AppFabricAzure = 30,
        /// <summary>
        /// WMQ and IBMMQ share the value 40, so either name gives the same number. ToString on 40
        /// may return either name. The Obsolete attribute only warns code that uses WMQ by name.
        /// </summary>
        [System.Obsolete("Please use IBM MQ instead")]
        WMQ = 40,
        IBMMQ = 40,
        IBMIntegrationBus = 41,
        IBMDataQueue = 42,
        IBMAPIConnect = 43,
        IBMDataPowerGateway = 44,
        IBMEventStreams = 45,
        IBMWatsonIoTPlatform = 46,
        IBMCloudFunctions = 47,
        WCF = 50,
        File = 60,
        Dropbox = 61,
        Smtp = 65,
        MicrosoftAzureServiceBus = 70,
        MicrosoftAzureAPIManagement = 71,
        MicrosoftAzureAPIApps = 72,
        MicrosoftAzureLogicApps = 73,
        MicrosoftAzureLogAudits = 74,
        MicrosoftAzureFunctions = 75,
        FTP = 80,
        FTPS = 81,
        SFTP = 82,
        ConnectDirect = 83,
        HTTP = 85,
        HTTPS = 86,
        RestAPI = 87,
        WebAPI = 88,
        ODBC = 90,
        JDBC = 91,
        SQL = 92,            //MS SQL Server Database Platform
        Database = 93,
        SSIS = 94,
        AmazonDynamoDB = 95,
        AmazonS3 = 96,
        PostgreSQL = 97,     //PostgreSQL Database Platform
        MLLP = 130,
        ApacheKafka = 140
    }
}
