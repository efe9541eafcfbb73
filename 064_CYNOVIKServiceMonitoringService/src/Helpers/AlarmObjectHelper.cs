/*
 * Builds sample alarms for trying a plugin. Each of the five internal methods picks a status and a
 * log text and passes them to GetAlarm. GetAlarm builds one resource and one monitor view with
 * that same status, and the view holds the resource. Both go with the caller's environment,
 * customer, version and settings to AlarmConvertModelContractHelper.CreateAlarmObject, which makes
 * the AlarmObject. No state is kept between calls, and each call builds new objects.
 */
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Service.MonitoringService.Models;
using System.Collections.Generic;

namespace CYNOVIK.Service.MonitoringService.Helpers
{
    /// <summary>
    /// Sample alarms for trying a plugin: one monitor view with one resource in the chosen status.
    /// </summary>
    internal static class AlarmObjectHelper
    {
        internal static AlarmObject GetOkAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            return GetAlarm(MonitorStatusCode.OK, "The resource is OK.", environment, customer, version, settings);
        }

        internal static AlarmObject GetWarningAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            return GetAlarm(MonitorStatusCode.WARNING, "The resource has a warning.", environment, customer, version, settings);
        }

        internal static AlarmObject GetErrorAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            return GetAlarm(MonitorStatusCode.ERROR, "The resource is in error.", environment, customer, version, settings);
        }

        internal static AlarmObject GetUnavailableAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            return GetAlarm(MonitorStatusCode.UNAVAILABLE, "The resource is unavailable.", environment, customer, version, settings);
        }

        /// <summary>
        /// The source error sample uses CONNECTION_ERROR, which is not the same status as ERROR or
        /// UNAVAILABLE. Its log text reports that the agent could not be reached, not the resource.
        /// </summary>
        internal static AlarmObject GetSourceErrorAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            return GetAlarm(MonitorStatusCode.CONNECTION_ERROR, "The monitor agent could not be reached.", environment, customer, version, settings);
        }

        /// <summary>
        /// Every sample uses id 1 for the resource, its agent, category, application and view. So
        /// two samples differ only in status and log text, never in identity.
        /// </summary>
        private static AlarmObject GetAlarm(MonitorStatusCode status, string logText, string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            // The resource carries the chosen status and log text. Its agent, category and
            // application get only an id and a name.
            var resource = new Resource
            {
                ResourceId = 1,
                Name = "Test Resource",
                Description = "Resource of a plugin test",
                StatusCode = status,
                LogText = logText,
                MonitorAgent = new MonitorAgent { MonitorAgentId = 1, Name = "Test Monitor Agent" },
                Category = new Category { CategoryId = 1, Name = "Test Category" },
                Application = new Application { ApplicationId = 1, Name = "Test Application" }
            };
            // The view's status matches its one resource's status, and Integrations is set to an
            // empty list.
            var monitorView = new MonitorView
            {
                MonitorViewId = 1,
                Name = "Test Monitor View",
                Description = "Monitor view of a plugin test",
                StatusCode = status,
                Resources = new List<Resource> { resource },
                Integrations = new List<Integration>()
            };

            // The same resource object goes in twice: inside the view, and again as the list of
            // changed resources. This is the shape AlarmGroup holds, with the views whose status
            // changed and the changed resources in them.
            return AlarmConvertModelContractHelper.CreateAlarmObject(new List<MonitorView> { monitorView }, new List<Resource> { resource }, environment, customer, version, settings);
        }
    }
}
