/*
 * Extends the base service settings with the list of monitored subscriptions, which starts empty,
 * and a slot for the web-job work item so components sharing these settings can reach it.
 */
using VALRITO.Libraries.Service.Models;
using CYNOVIK.MonitorAgent.AzureAppServices.WorkerItems;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        public ExtendedServiceSettings() : base()
        {
            Subscriptions = new List<Subscription>();
        }

        public List<Subscription> Subscriptions { get; set; }

        public AzureAppServicesMonitorWorkItem WorkItemWebJobs { get; set; }
    }
}
