/*
 * Extends ServiceSettings with what the monitoring work items share: a work item controller, a
 * maintenance flag, and the alarm and custom field plugin lists.
 */
using VALRITO.Libraries.Service.WorkItems;
using VALRITO.Libraries.Service.Models;
using System.Collections.Generic;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces;

namespace CYNOVIK.Service.MonitoringService.Models
{
    public class ExtendedServiceSettings: ServiceSettings
    {

        public WorkItemController WorkItemController { get; set; }

        public bool InMaintenanceMode { get; set; }

        public List<IAlarmPluginBase> AlarmPlugins { get; set; }

        public List<ICustomFieldPluginBase> CustomFieldPlugins { get; set; }

    }
}
