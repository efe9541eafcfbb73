using VALRITO.Libraries.Service.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        public List<WebService> WebServices { get; set; }

        public List<Libraries.Contracts.DataContracts.Application> Applications { get; set; }

        /// <summary>
        /// The services ConfigurationReader read from the settings file.
        /// </summary>
        public List<MonitoredService> MonitoredServices { get; set; }

        /// <summary>
        /// The source the configuration is reported into; set by the SourceManager itself.
        /// </summary>
        public SourceManager sourceManager;

        /// <summary>
        /// The settings file named by the app setting SettingsFile.
        /// </summary>
        public string GetFilePath()
        {
            return System.Configuration.ConfigurationManager.AppSettings["SettingsFile"];
        }

        /// <summary>
        /// Only WebServices is initialized here, so Applications stays null until it is assigned or
        /// deserialized.
        /// </summary>
        public ExtendedServiceSettings()
        {
            WebServices = new List<WebService>();
        }
    }
}
