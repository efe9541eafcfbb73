/*
 * Holds the service settings extended with a culture name and the list of monitored Windows server
 * objects, created empty so callers can add servers without a null check.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using VALRITO.Libraries.Service.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        public ExtendedServiceSettings()
        {
            WindowsServers = new List<WindowsServerObject>();
        }

        public string CultureInfo { get; internal set; }

        public List<WindowsServerObject> WindowsServers { get; set; }
    }
}
