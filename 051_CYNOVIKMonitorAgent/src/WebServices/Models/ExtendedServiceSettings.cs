using VALRITO.Libraries.Service.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        public List<WebService> WebServices { get; set; }

        public List<Libraries.Contracts.DataContracts.Application> Applications { get; set; }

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
