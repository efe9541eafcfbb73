/*
 * Exposes two authenticated service endpoints: one writes tracking settings back to BizTalk ports
 * and orchestrations, and one returns threshold settings for an edit template. SaveBizTalkTracking
 * compares the caller's JSON against live artifacts from GetBizTalkArtifacts and refuses to save
 * if any live value differs. Otherwise it applies the remaining differences through one
 * BtsCatalogExplorer session. Edit reads the settings file anew on each call, picks
 * application-level or per-service suspended-instance thresholds or active-instance thresholds,
 * and fills in global defaults where no specific entry exists. GetServiceType resolves a
 * per-service suspended-instance resource name to its service through _sourceManager, and
 * GetServiceTypeId and GetServiceName return one field of that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using Error = CYNOVIK.Libraries.Model.Api.v2.Error;
using Item = CYNOVIK.Libraries.Model.Api.v2.Item;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Actions;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;
using CYNOVIK.MonitorAgent.BizTalk.Contracts;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using Microsoft.BizTalk.ExplorerOM;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, EvsaVelTalkContract, IMonitorAgentService_Metrics_DynamicValuess, IBaseContract, IMonitorAgentService, IMetrics, IDynamicValues
    {
        public ApiCollection SaveBizTalkTracking(string resourceName, string categoryName, string applicationName, string data)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            try
            {
                // The three names are passed by ref, so everything below, including the switch on
                // resourceName and every message, uses the values as StandardUrlEncoded leaves
                // them.
                StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

                var response = new Collection();
                response.Items = new List<Item>();

                // The response item holds a reference to this object, so later changes to Message
                // and StatusOk appear in the response returned at the end. If nothing needs
                // changing, the default text is what the caller gets.
                var executedAction = new ExecutedActionMessage { StatusOk = true, Message = "No changes was made" };
                response.Items.Add(new Item { Data = executedAction });

                // Malformed JSON throws here and is caught by the outer handler, which logs it and
                // answers through Response_Exception.
                var newTrackingSettings = JsonConvert.DeserializeObject<List<TrackingSettings>>(data);

                var bizTalkArtifacts = GetBizTalkArtifacts(resourceName);

                // Each live artifact becomes a setting whose current and new tracking both equal
                // the value BizTalk holds now, limited to the ids the caller sent. The query is
                // deferred, so it runs again each time it is enumerated below.
                var allCurrentTrackingSettings = bizTalkArtifacts.Select(b => new TrackingSettings { Id = b.Id, CurrentTracking = b.Tracking, NewTracking = b.Tracking }).Where(t => newTrackingSettings.Any(nt => nt.Id == t.Id));
                // Any live entry with no match in the caller's list under
                // TrackingSettings_Current_Comparer counts as out of sync. The whole save is
                // rejected before the catalog is opened, so no artifact is modified.
                var outOfSyncTracking = allCurrentTrackingSettings.Except(newTrackingSettings, new TrackingSettings_Current_Comparer());
                if (outOfSyncTracking.Count() > 0)
                {
                    executedAction.Message = $"No tracking settings saved for resource '{resourceName}' since changes has been made in BizTalk";
                    executedAction.StatusOk = false;
                    return Response_InternalServerError("500", "Exception", executedAction.Message);
                }

                // Only the caller's entries with no live match under TrackingSettings_New_Comparer
                // are kept. Because Except has set semantics, duplicate caller entries for the
                // same artifact collapse into one.
                var trackingSettingsToChange = newTrackingSettings.Except(allCurrentTrackingSettings, new TrackingSettings_New_Comparer());

                var changedTracking = 0;
                if (trackingSettingsToChange.Count() > 0)
                {
                    try
                    {
                        var catalog = new BtsCatalogExplorer();
                        // The catalog is connected with the connection string from the agent's
                        // loaded settings, not from the per-request settings file.
                        catalog.ConnectionString = _settings.ConnectionString;

                        using (catalog)
                        {
                            // Edits only accumulate on catalog objects inside this loop. An
                            // exception anywhere in it skips the single SaveChanges call and goes
                            // to the inner catch.
                            foreach (var trackingSetting in trackingSettingsToChange)
                            {
                                // SingleOrDefault throws if two artifacts share an id, and the
                                // inner catch then reports a 500. An id not found among the
                                // artifacts is skipped silently.
                                var bizTalkArtifact = bizTalkArtifacts.SingleOrDefault(s => s.Id == trackingSetting.Id);
                                if (bizTalkArtifact != null)
                                {
                                    // The counter goes up as soon as the id matches, before the
                                    // port or orchestration lookup below.
                                    changedTracking++;
                                    var application = _sourceManager._applications[bizTalkArtifact.ApplicationId];
                                    // Only these five resource names reach the catalog. Any other
                                    // resourceName matches no case and sets nothing.
                                    switch (resourceName)
                                    {
                                        case "Send Ports":
                                        case "Send Ports Solicit/Response":
                                            var sendPort = catalog.Applications[application.Name].SendPorts[bizTalkArtifact.Name];
                                            if (sendPort != null)
                                            {
                                                // The tracking value goes through an int, so the
                                                // caller's numeric value must line up with the
                                                // TrackingTypes flag values.
                                                sendPort.Tracking = (TrackingTypes)(int)trackingSetting.NewTracking;
                                            }
                                            break;
                                        case "Receive Ports":
                                        case "Receive Ports Request/Response":
                                            var receivePort = catalog.Applications[application.Name].ReceivePorts[bizTalkArtifact.Name];
                                            if (receivePort != null)
                                            {
                                                receivePort.Tracking = (TrackingTypes)(int)trackingSetting.NewTracking;
                                            }
                                            break;
                                        case "Orchestrations":
                                            var orchestration = catalog.Applications[application.Name].Orchestrations[bizTalkArtifact.Name];
                                            if (orchestration != null)
                                            {
                                                // Orchestrations use a different enum,
                                                // OrchestrationTrackingTypes, for the same integer
                                                // cast.
                                                orchestration.Tracking = (OrchestrationTrackingTypes)(int)trackingSetting.NewTracking;
                                            }
                                            break;
                                    }
                                }
                            }
                            catalog.SaveChanges();
                        }

                        // If no id matched, the message keeps its default "No changes was made"
                        // text even though SaveChanges ran.
                        if (changedTracking > 0)
                        {
                            executedAction.Message = $"Successfully changed tracking for {changedTracking} {resourceName}";
                        }
                    }
                    catch (Exception ex)
                    {
                        // This handler does not call LogError. The exception text reaches the
                        // caller only inside the 500 message.
                        executedAction.Message = $"Failed to save tracking settings for resource '{resourceName}'.\r\n{ex.Message}";
                        executedAction.StatusOk = false;
                        return Response_InternalServerError("500", "Exception", executedAction.Message);
                    }
                }
                return Response_Ok(response);
            }
            catch (Exception ex)
            {
                LogError("Failed To save tracking", ex);
                return Response_Exception(ex, "Failed to save tracking", "500");
            }
        }

        private BizTalkService GetServiceType(string resourceName, string categoryName, string applicationName)
        {
            // Service resolution only applies when per-service suspended-instance thresholds are
            // enabled and the category is one of the six port or orchestration variants. Every
            // other case falls through and returns null.
            if (_settings.SuspendedInstancesByService && (categoryName.Equals("Suspended instance(s) (resumable) - Send Port") || categoryName.Equals("Suspended instance(s) (not resumable) - Send Port") || categoryName.Equals("Suspended instance(s) (resumable) - Receive Port") || categoryName.Equals("Suspended instance(s) (not resumable) - Receive Port") || categoryName.Equals("Suspended instance(s) (resumable) - Orchestration") || categoryName.Equals("Suspended instance(s) (not resumable) - Orchestration")))
            {
                var serviceTypes = _sourceManager.Connector.GetServices();
                // First() throws InvalidOperationException when no application has this name, so
                // the null check below only catches an entry whose Value is null.
                var application = _sourceManager._applications.Where(a => a.Value.Name == applicationName).First().Value;
                if (application != null)
                {
                    var applicationServiceTypes = serviceTypes.Where(s => s.ApplicationId == application.ApplicationId).ToList();

                    // handle send and receive ports with same name
                    if (applicationServiceTypes.GroupBy(s => s.Name).Any(a => a.Count() > 1))
                    {
                        // If any name repeats within the application, every service in the list is
                        // renamed with its type appended. For example, "OrderIn" becomes "OrderIn
                        // - " followed by GetServiceTypeName(), which keeps the lookup below
                        // unambiguous.
                        applicationServiceTypes.ForEach(s => s.Name = $"{s.Name} - {s.GetServiceTypeName()}");
                    }

                    if (categoryName.Equals("Suspended instance(s) (resumable) - Send Port") || categoryName.Equals("Suspended instance(s) (resumable) - Receive Port") || categoryName.Equals("Suspended instance(s) (resumable) - Orchestration"))
                    {
                        // The resource name is expected to be the service name plus " - " plus the
                        // status text, for example "OrderIn - Suspended instance(s) (resumable)".
                        // First() throws if no service matches.
                        var serviceType = applicationServiceTypes.Where(s => resourceName == $"{s.Name} - {"Suspended instance(s) (resumable)"}").First();
                        return serviceType;
                    }
                    else
                    {
                        var serviceType = applicationServiceTypes.Where(s => resourceName == $"{s.Name} - {"Suspended instance(s) (not resumable)"}").First();
                        return serviceType;
                    }
                }
            }
            return null;
        }

        private Guid GetServiceTypeId(string resourceName, string categoryName, string applicationName)
        {
            // Guid.Empty stands for "no service", either because per-service mode is off or
            // because the category is not a per-service one.
            var serviceTypeId = Guid.Empty;
            var serviceType = GetServiceType(resourceName, categoryName, applicationName);
            if (serviceType != null)
            {
                serviceTypeId = serviceType.Id;
            }
            return serviceTypeId;
        }

        private string GetServiceName(string resourceName, string categoryName, string applicationName)
        {
            // Null here means the same as Guid.Empty in GetServiceTypeId.
            string serviceName = null;
            var serviceType = GetServiceType(resourceName, categoryName, applicationName);
            if (serviceType != null)
            {
                serviceName = serviceType.Name;
            }
            return serviceName;
        }

        public ApiCollection Edit(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            // This call sits outside the try, so an exception from it is not turned into the 500
            // response below.
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);
            try
            {
                var response = new Collection();
                response.Items = new List<Item>();

                // Only application-wide and Send/Receive Port suspended categories are editable
                // here. Orchestration variants fall to the "Bad Category" branch.
                if (categoryName.Equals("Suspended instance(s) (not resumable)") ||
                    categoryName.Equals("Suspended instance(s) (resumable)") ||
                    categoryName.Equals("Suspended instance(s) (resumable) - Send Port") ||
                    categoryName.Equals("Suspended instance(s) (not resumable) - Send Port") ||
                    categoryName.Equals("Suspended instance(s) (resumable) - Receive Port") ||
                    categoryName.Equals("Suspended instance(s) (not resumable) - Receive Port"))
                {
                    // The settings file is read again on every call, so edits saved to the file
                    // show up without a restart.
                    var settings = LoadSettings(ReadFromSettingsFile());

                    string portName = "";
                    SuspendedInstansesPortType portType = SuspendedInstansesPortType.Receive;
                    SpecificSuspendedInstancesThreshold specificTreshold = null;
                    SpecificSuspendedInstancesByServiceThreshold specificServiceTreshold = null;

                    // find the specific thresholds for application
                    specificTreshold = settings.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold.FirstOrDefault(s => Strings.Compare(s.ApplicationName, applicationName, true));

                    // find service
                    if (categoryName.Equals("Suspended instance(s) (not resumable)") || categoryName.Equals("Suspended instance(s) (resumable)"))
                    {
                        // The application-wide categories have no port, so an empty name and
                        // Receive act as the default values sent to the template.
                        portName = ""; // application name wide
                        portType = SuspendedInstansesPortType.Receive;
                    }
                    else if (categoryName.Equals("Suspended instance(s) (resumable) - Send Port"))
                    {
                        // This strips the status suffix plus 3 characters for " - ". For "OrderIn
                        // - Suspended instance(s) (resumable)" (43 characters), 43 - 33 - 3 = 7
                        // gives "OrderIn". A resource name shorter than suffix plus 3 makes
                        // Substring throw, which the catch turns into a 500.
                        portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (resumable)".Length - 3);
                        portType = SuspendedInstansesPortType.Send;
                        if (specificTreshold != null)
                        {
                            // SingleOrDefault throws if two service entries share port type and
                            // name, which also ends in the 500 handler.
                            specificServiceTreshold = specificTreshold.SpecificServicesThreshold.SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Send && s.PortName == portName);
                        }
                    }
                    else if (categoryName.Equals("Suspended instance(s) (not resumable) - Send Port"))
                    {
                        portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (not resumable)".Length - 3);
                        portType = SuspendedInstansesPortType.Send;
                        if (specificTreshold != null)
                        {
                            specificServiceTreshold = specificTreshold.SpecificServicesThreshold.SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Send && s.PortName == portName);
                        }
                    }
                    else if (categoryName.Equals("Suspended instance(s) (resumable) - Receive Port"))
                    {
                        portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (resumable)".Length - 3);
                        portType = SuspendedInstansesPortType.Receive;
                        if (specificTreshold != null)
                        {
                            specificServiceTreshold = specificTreshold.SpecificServicesThreshold.SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Receive && s.PortName == portName);
                        }
                    }
                    else if (categoryName.Equals("Suspended instance(s) (not resumable) - Receive Port"))
                    {
                        portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (not resumable)".Length - 3);
                        portType = SuspendedInstansesPortType.Receive;
                        if (specificTreshold != null)
                        {
                            specificServiceTreshold = specificTreshold.SpecificServicesThreshold.SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Receive && s.PortName == portName);
                        }
                    }

                    // This flag is sent to the template as usingSpecificThresholds. It becomes
                    // true when either the application entry or the service entry below had to be
                    // built from global values.
                    var usingSpecificApplicationThresholds = false;
                    if (specificTreshold == null)
                    {
                        specificTreshold = new SpecificSuspendedInstancesThreshold
                        {
                            ApplicationName = applicationName,
                            WarningThreshold = settings.SuspendedInstancesThreshold.WarningThreshold,
                            ErrorThreshold = settings.SuspendedInstancesThreshold.ErrorThreshold,
                            WarningTimeSpan = settings.SuspendedInstancesThreshold.WarningTimeSpan,
                            ErrorTimeSpan = settings.SuspendedInstancesThreshold.ErrorTimeSpan,
                            Description = "",
                            SpecificServicesThreshold = new List<SpecificSuspendedInstancesByServiceThreshold>(),
                            UseGlobalThresholds = settings.SuspendedInstancesByService
                        };
                        usingSpecificApplicationThresholds = true;
                    }

                    // when thresholds are kept per service, fall back to the global thresholds for this service
                    if (settings.SuspendedInstancesByService && specificServiceTreshold == null)
                    {
                        // For application-wide categories, this fallback carries the empty port
                        // name and Receive type set above.
                        specificServiceTreshold = new SpecificSuspendedInstancesByServiceThreshold
                        {
                            PortName = portName,
                            PortType = portType,
                            WarningThreshold = settings.SuspendedInstancesThreshold.WarningThreshold,
                            ErrorThreshold = settings.SuspendedInstancesThreshold.ErrorThreshold,
                            WarningTimeSpan = settings.SuspendedInstancesThreshold.WarningTimeSpan,
                            ErrorTimeSpan = settings.SuspendedInstancesThreshold.ErrorTimeSpan
                        };
                        usingSpecificApplicationThresholds = true;
                    }

                    // The service entry is read only when SuspendedInstancesByService is true, and
                    // the fallback above guarantees it is non-null in that case. When the setting
                    // is false, a null service entry is never dereferenced.
                    response.Items.Add(new Item
                    {
                        Data = new
                        {
                            applicationName = applicationName,
                            portName = portName,
                            portType = portType == SuspendedInstansesPortType.Receive ? "Receive" : "Send",
                            thresholds = new
                            {
                                description = specificTreshold.Description,
                                warningThreshold = (settings.SuspendedInstancesByService ? specificServiceTreshold.WarningThreshold : specificTreshold.WarningThreshold),
                                errorThreshold = (settings.SuspendedInstancesByService ? specificServiceTreshold.ErrorThreshold : specificTreshold.ErrorThreshold),
                                warningTimeSpan = (settings.SuspendedInstancesByService ? specificServiceTreshold.WarningTimeSpan : specificTreshold.WarningTimeSpan),
                                errorTimeSpan = (settings.SuspendedInstancesByService ? specificServiceTreshold.ErrorTimeSpan : specificTreshold.ErrorTimeSpan)
                            },
                            usingSpecificThresholds = usingSpecificApplicationThresholds,
                            usingSpecificServiceThresholds = settings.SuspendedInstancesByService,
                            disabled = " disabled=\"disabled\""
                        }
                    });
                    // The SuspendedInstancesEdit template renders this data, and the fixed
                    // disabled attribute string is inserted into it.
                    response.Template = GetTemplate("SuspendedInstancesEdit");
                    return Response_Ok_WithEtag(response);
                }
                else if (resourceName.Equals("Active instance(s)"))
                {
                    var settings = LoadSettings(ReadFromSettingsFile());

                    // Exact, case-sensitive Equals is used here. SingleOrDefault throws on
                    // duplicate application entries, and an entry with a null ApplicationName
                    // throws as well, both caught as a 500.
                    var specificTreshold = settings.ActiveInstancesThreshold.SpecificActiveInstancesThreshold.SingleOrDefault(s => s.ApplicationName.Equals(applicationName));

                    var usingSpecificThresholds = false;
                    // With no application entry, the global warning and error thresholds are shown
                    // and usingSpecificThresholds is reported as true.
                    if (specificTreshold == null)
                    {
                        specificTreshold = new SpecificActiveInstancesThreshold
                        {
                            ApplicationName = applicationName,
                            WarningThreshold = settings.ActiveInstancesThreshold.WarningThreshold,
                            ErrorThreshold = settings.ActiveInstancesThreshold.ErrorThreshold,
                            Description = ""
                        };
                        usingSpecificThresholds = true;
                    }

                    response.Items.Add(new Item
                    {
                        Data = new
                        {
                            applicationName = applicationName,
                            thresholds = new
                            {
                                description = specificTreshold.Description,
                                warningThreshold = specificTreshold.WarningThreshold,
                                errorThreshold = specificTreshold.ErrorThreshold
                            },
                            usingSpecificThresholds = usingSpecificThresholds
                        }
                    });
                    response.Template = GetTemplate("ActiveInstancesEdit");
                    return Response_Ok_WithEtag(response);
                }
                else
                {
                    var executedAction = new ExecutedActionMessage();
                    executedAction.Message = $"The Category '{categoryName}'. Did not match any of the Categories that have implemented Edit";
                    executedAction.StatusOk = false;
                    // A category with no edit form is reported as a "400" code, but through the
                    // InternalServerError response helper.
                    return Response_InternalServerError("400", "Bad Category", executedAction.Message);
                }
            }
            catch (Exception ex)
            {
                var executedAction = new ExecutedActionMessage();
                // Any failure in the branches above, including Substring, SingleOrDefault or
                // settings-loading errors, reaches the caller as a 500 containing the exception
                // message.
                executedAction.Message = $"Failed to Edit '{resourceName}'.\r\n{ex.Message}";
                executedAction.StatusOk = false;
                return Response_InternalServerError("500", "Exception", executedAction.Message);
            }
        }
    }
}
