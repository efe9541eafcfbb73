namespace CYNOVIK.Libraries.Azure.Utils.Constants
{
    /// <summary>
    /// Endpoints and api-versions of the management calls. The two endpoints are only fallbacks:
    /// AzureConnectionManager first reads the appSettings keys named here, so a host can point the
    /// managers at another (or a local) endpoint.
    /// </summary>
    public static class AzureConstants
    {
        public const string ManagementEndpoint = "https://management.azure.com/";
        public const string LoginEndpoint = "https://login.microsoftonline.com/";

        public const string ManagementEndpointSettingKey = "AzureManagementEndpoint";
        public const string LoginEndpointSettingKey = "AzureLoginEndpoint";

        public const string SubscriptionsApiVersion = "2016-06-01";
        public const string WebSitesApiVersion = "2016-08-01";
        public const string LogicAppsApiVersion = "2016-06-01";
        public const string ServiceBusApiVersion = "2015-08-01";
    }
}
