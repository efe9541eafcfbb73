using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Update
{
    public class InstallationInput
    {
        /// <summary>
        /// Display name of customer
        /// </summary>
        [DisplayName("Customer Name")]
        public string CustomerName { get; set; }

        /// <summary>
        /// Product Key used for product registration
        /// </summary>
        [DisplayName("Product Key")]
        public string ProductKey { get; set; }

        /// <summary>
        /// Name of environment which is used to differentiate an Integration Manager from another.
        /// </summary>
        [DisplayName("Name of Environment")]
        public string EnvironmentName { get; set; }

        /// <summary>
        /// true = Use existing web config and other project settings
        /// false = Create them from new 
        /// </summary>
        [DisplayName("Use existing")]
        public bool UseExisting { get; set; }

        /// <summary>
        /// Integration Manager Database Server name
        /// </summary>
        [DisplayName("Database Server")]
        public string IMConfigTargetDatabaseServer { get; set; }

        /// <summary>
        /// Integration Manager Database name
        /// </summary>
        [DisplayName("Name of Database")]
        public string IMConfigTargetDatabaseName { get; set; }

        /// <summary>
        /// Logging Service Server name
        /// </summary>
        [DisplayName("Server")]
        public string LogApiTargetServer { get; set; }

        /// <summary>
        /// Logging Service installation path
        /// </summary>
        [DisplayName("Folder")]
        public string LogApiTargetFolder { get; set; }

        /// <summary>
        /// Logging Service target site in IIS
        /// </summary>
        [DisplayName("Site")]
        public string LogApiTargetSite { get; set; }

        /// <summary>
        /// Logging Service target appPool name in IIS
        /// </summary>
        [DisplayName("Application Pool")]
        public string LogApiTargetApplicationPoolName { get; set; }

        /// <summary>
        /// Logging Service applicatio path (see also TargetSite)
        /// </summary>
        [DisplayName("Virtual Path")]
        public string LogApiTargetVirtualRootPath { get; set; }

        /// <summary>
        /// Application pool account name. Logging service, web client and web api will run under this account in the IIS.
        /// </summary>
        [DisplayName("Application Pool Account Name")]
        public string ApplicationPoolAccount { get; set; }

        /// <summary>
        /// Application pool account password (for <see cref="ApplicationPoolAccount"/>)
        /// </summary>
        [DisplayName("Application Pool Account Password")]
        [DataType(DataType.Password)]
        public string ApplicationPoolPassword { get; set; }

        //***************************************************************
        // Web Api

        [DisplayName("Folder")]
        public string WebApiTargetFolder { get; set; }

        /// <summary>
        /// IIS site that hosts the web API; WebApiTargetVirtualRootPath is the application path
        /// under this site.
        /// </summary>
        [DisplayName("Site")]
        public string WebApiTargetSite { get; set; }

        /// <summary>
        /// Server the web API is installed on; it may differ from the logging API and web client
        /// servers because each component carries its own server field.
        /// </summary>
        [DisplayName("Server")]
        public string WebApiTargetServer { get; set; }

        /// <summary>
        /// Web API target appPool name in IIS
        /// </summary>
        [DisplayName("Application Pool")]
        public string WebApiTargetApplicationPoolName { get; set; }

        /// <summary>
        /// Web API applicatio path (see also TargetSite)
        /// </summary>
        [DisplayName("Virtual Path")]
        public string WebApiTargetVirtualRootPath { get; set; }

        /// <summary>
        /// Web API impersonation account name
        /// </summary>
        [DisplayName("Impersonate Account Name")]
        public string WebApiTargetImpersonationAccount { get; set; }

        /// <summary>
        /// Web API impersonation account password (for <see cref="WebApiTargetImpersonationAccount"/>)
        /// </summary>
        [DisplayName("Impersonate Account Password")]
        [DataType(DataType.Password)]
        public string WebApiTargetImpersonationPassword { get; set; }

        /// <summary>
        /// Web client installation path
        /// </summary>
        [DisplayName("Folder")]
        public string WebClientTargetFolder { get; set; }

        /// <summary>
        /// Web client target site in IIS
        /// </summary>
        [DisplayName("Site")]
        public string WebClientTargetSite { get; set; }

        /// <summary>
        /// Web client server name
        /// </summary>
        [DisplayName("Server")]
        public string WebClientTargetServer { get; set; }

        /// <summary>
        /// Web client target appPool name in IIS
        /// </summary>
        [DisplayName("Application Pool")]
        public string WebClientTargetApplicationPoolName { get; set; }

        /// <summary>
        /// Web client applicatio path (see also TargetSite)
        /// </summary>
        [DisplayName("Virtual Path")]
        public string WebClientTargetVirtualRootPath { get; set; }

        /// <summary>
        /// Server to install Logging Service under (which is a Windows Service)
        /// </summary>
        [DisplayName("Server")]
        public string LoggingServiceServer { get; set; }

        /// <summary>
        /// Installation path of Logging Service which is a Windows Service (see also <see cref="LoggingServiceServiceName"/>)
        /// </summary>
        [DisplayName("Folder")]
        public string LoggingServiceTargetPath { get; set; }

        /// <summary>
        /// Name of the service as it shows up in server services.
        /// </summary>
        [DisplayName("Service Name")]
        public string LoggingServiceServiceName { get; set; }

        /// <summary>
        /// Account name which Logging Service will run under.
        /// </summary>
        [DisplayName("Service Account Name")]
        public string LoggingServiceServiceAccountName { get; set; }

        /// <summary>
        /// Service account password for <see cref="LoggingServiceServiceAccountName"/>
        /// </summary>
        [DisplayName("Service Account Password")]
        [DataType(DataType.Password)]
        public string LoggingServiceServiceAccountPassword { get; set; }
        
        //***************************************************************
        // Monitoring Service

        /// <summary>
        /// Installation path of Monitoring Service which is a Windows Service (see also <see cref="MonitoringServiceServiceName"/>)
        /// </summary>
        [DisplayName("Folder")]
        public string MonitoringServiceTargetPath { get; set; }

        /// <summary>
        /// Server to install Monitoring Service under (which is a Windows Service)
        /// </summary>
        [DisplayName("Server")]
        public string MonitoringServiceServer { get; set; }

        /// <summary>
        /// Name of the service as it shows up in server services.
        /// </summary>
        [DisplayName("Service Name")]
        public string MonitoringServiceServiceName { get; set; }

        /// <summary>
        /// Account name which Monitoring Service will run under.
        /// </summary>
        [DisplayName("Service Account Name")]
        public string MonitoringServiceServiceAccountName { get; set; }

        /// <summary>
        /// Service account password for <see cref="MonitoringServiceServiceAccountName"/>
        /// </summary>
        [DisplayName("Service Account Password")]
        [DataType(DataType.Password)]
        public string MonitoringServiceServiceAccountPassword { get; set; }
    }
}
