/*
 * Names every kind of configuration item, and each item class returns its own member from
 * GetConfigItemType; for example, TransportContract returns TransportContract.
 */
namespace CYNOVIK.Libraries.Model.Config.Types
{
    /// <summary>
    /// The kind of a configuration item, returned by each item's GetConfigItemType. The generic
    /// queries take the table from the name, e.g. Service gives [Services].
    /// </summary>
    public enum ConfigItemTypes
    {
        /// <summary>
        /// No values are given, so members count up from 0 in declaration order:
        /// ActiveDirectoryGroup is 0 and Agent is 1. Inserting a member anywhere but the end
        /// renumbers every member after it.
        /// </summary>
        ActiveDirectoryGroup,

        Agent,

        Alarm,

        Application,

        Article,

        ArticleTag,

        AutoHealing,

        BizTalkLogAgent,

        Category,

        Contract,

        CustomField,

        CustomFieldType,

        CustomMetaData,

        CustomValue,

        DisplayField,

        DisplayFieldConfiguration,

        EndPoint,

        EndPointType,

        ExternalInstance,

        Filter,

        FilterGroup,

        InboundMessageView,

        Integration,

        IntegrationLandscape,

        LogAgent,

        LogAgentCategory,

        LogDatabase,

        LogStatusCode,

        MessageEncoding,

        MessageType,

        MessageView,

        MonitorAgent,

        MonitorAgentConfigurationBackup,

        MonitorViews,

        OutboundMessageView,

        Permission,

        Port,

        QueuePair,

        RepositoryParameter,

        Resource,

        Role,

        SearchField,

        SearchFieldExpression,

        SearchFieldExpressionType,

        SearchFieldLink,

        Service,

        /// <summary>
        /// Source and MonitorAgent are separate members with different values, so a Source item
        /// never matches a MonitorAgent item by kind.
        /// </summary>
        Source,

        SourceConfigurationBackup,

        Stylesheet,

        System,

        SystemParameter,

        TimeInterval,

        TimeIntervalConfig,

        TransportContract,

        User,

        UserNotification,

        WcfTransportContract
    }
}
