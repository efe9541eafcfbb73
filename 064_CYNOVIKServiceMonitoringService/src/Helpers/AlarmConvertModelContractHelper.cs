/*
 * Builds the AlarmObject that alarm plugins receive from monitor views and the resources whose
 * status changed. CreateAlarmObject makes one LightMonitorView per view, and the helper methods
 * copy resources, integrations, custom fields and status codes into their Light types. Along the
 * way, null ids become 0 and null lists become empty lists.
 */
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Service.MonitoringService.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Service.MonitoringService.Helpers
{
    /// <summary>
    /// Turns the monitor views and changed resources of an alarm into the plugins' AlarmObject:
    /// each view with its status, integrations (with custom fields) and those of the changed
    /// resources that belong to it.
    /// </summary>
    internal static class AlarmConvertModelContractHelper
    {
        internal static AlarmObject CreateAlarmObject(List<MonitorView> monitorViews, List<Resource> changedResources, string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            // With no views there is nothing to report, so callers get null instead of an empty
            // object and must check for it.
            if (monitorViews == null || monitorViews.Count == 0)
            {
                return null;
            }

            // Created is the time the object is built, in UTC, not the time any resource changed.
            var alarmObject = new AlarmObject
            {
                Environment = environment,
                Customer = customer,
                Version = version,
                Created = DateTime.UtcNow,
                MonitorViews = new List<LightMonitorView>()
            };

            foreach (MonitorView mv in monitorViews)
            {
                // A view with null Resources counts zero monitored resources and receives no
                // changed resources.
                var viewResources = mv.Resources ?? new List<Resource>();
                // A changed resource is listed under every view holding the same ResourceId. For
                // example, with changed ids {3, 7} and a view holding {7, 9}, only 7 is listed
                // there, and 3 appears under no view that lacks it.
                alarmObject.MonitorViews.Add(new LightMonitorView
                {
                    MonitorViewId = mv.MonitorViewId ?? 0,
                    Name = mv.Name,
                    Description = mv.Description,
                    WebSite = mv.WebSite,
                    StatusCode = StatusCode(mv.StatusCode ?? MonitorStatusCode.NotSet),
                    NumberOfMonitoredResources = viewResources.Count,
                    Integrations = (mv.Integrations ?? new List<Integration>()).Select(LightIntegration).ToList(),
                    ChangedResources = changedResources.Where(r => viewResources.Any(vr => vr.ResourceId == r.ResourceId)).Select(LightResource).ToList()
                });
            }

            return alarmObject;
        }

        /// <summary>
        /// Name is the enum member's name. A value with no defined member, such as
        /// (MonitorStatusCode)99, gets the number as text, "99".
        /// </summary>
        internal static LightMonitorStatusCode StatusCode(MonitorStatusCode statusCode)
        {
            return new LightMonitorStatusCode { StatusCode = (int)statusCode, Name = statusCode.ToString() };
        }

        /// <summary>
        /// The resource's monitor agent becomes its Source, and the agent id becomes SourceId. Each
        /// of Source, Category and Application stays null when the resource has none, so
        /// XmlSerializer leaves that element out.
        /// </summary>
        internal static LightResource LightResource(Resource resource)
        {
            return new LightResource
            {
                ResourceId = resource.ResourceId ?? 0,
                Name = resource.Name,
                Description = resource.Description,
                WebSite = resource.WebSite,
                LogText = resource.LogText,
                StatusCode = StatusCode(resource.StatusCode),
                Source = resource.MonitorAgent == null ? null : new LightSource { SourceId = resource.MonitorAgent.MonitorAgentId ?? 0, Name = resource.MonitorAgent.Name, Description = resource.MonitorAgent.Description, WebSite = resource.MonitorAgent.WebSite },
                Category = resource.Category == null ? null : new LightCategory { CategoryId = resource.Category.CategoryId ?? 0, Name = resource.Category.Name, Description = resource.Category.Description, WebSite = resource.Category.WebSite },
                Application = resource.Application == null ? null : new LightApplication { ApplicationId = resource.Application.ApplicationId ?? 0, Name = resource.Application.Name, Description = resource.Application.Description, WebSite = resource.Application.WebSite }
            };
        }

        /// <summary>
        /// Null CustomFields and CustomValues become empty lists and null ids become 0, while a
        /// missing ValueType stays null, so stylesheets find no ValueType element for it.
        /// </summary>
        private static LightIntegration LightIntegration(Integration integration)
        {
            return new LightIntegration
            {
                IntegrationId = integration.IntegrationId ?? 0,
                Name = integration.Name,
                Description = integration.Description,
                WebSite = integration.WebSite,
                CustomFields = (integration.CustomFields ?? new List<CustomField>()).Select(cf => new LightCustomField
                {
                    CustomFieldId = cf.CustomFieldId ?? 0,
                    Name = cf.Name,
                    Description = cf.Description,
                    WebSite = cf.WebSite,
                    ValueType = cf.ValueType == null ? null : new LightCustomFieldType { CustomFieldTypeId = cf.ValueType.CustomFieldTypeId ?? 0, Name = cf.ValueType.Name },
                    CustomValues = (cf.CustomValues ?? new List<CustomValue>()).Select(cv => new LightCustomValue
                    {
                        CustomValueId = cv.CustomValueId ?? 0,
                        Value = cv.Value,
                        Description = cv.Description,
                        WebSite = cv.WebSite,
                        ValueType = cv.ValueType == null ? null : new LightCustomFieldType { CustomFieldTypeId = cv.ValueType.CustomFieldTypeId ?? 0, Name = cv.ValueType.Name }
                    }).ToList()
                }).ToList()
            };
        }
    }
}
