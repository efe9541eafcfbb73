/*
 * Serves API actions for BizTalk monitoring: reading and saving port tracking settings, saving
 * suspended and active instance thresholds, and terminating, resuming or clearing orphaned service
 * instances. Each public action first checks the caller, either with ValidateArgsAndConnection or
 * with IsAuthenticated. It then builds a Collection and does its work through BtsCatalogExplorer,
 * an instance or health check helper, or the JSON settings file. Finally it returns Response_Ok
 * with a named template, or Response_InternalServerError on failure. The terminate and resume
 * actions put an ExecutedActionMessage into the collection before doing any work, let UpdateStatus
 * fill it in, and return Ok even when an exception was caught. The threshold actions follow a
 * read, modify, save cycle on SettingsModel through SaveSettingsAndClearCache.
 */
using System;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Model.Api.v2;
using Microsoft.BizTalk.ExplorerOM;
using Microsoft.BizTalk.Operations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;
using CYNOVIK.MonitorAgent.BizTalk.WorkerItems;
using CYNOVIK.MonitorAgent.BizTalk.Contracts;
using BizTalkHealthCheckWorkItem = CYNOVIK.MonitorAgent.BizTalk.WorkerItems.BizTalkHealthCheckWorkItem;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, EvsaVelTalkContract
    {
        /// <summary>
        /// Returns the tracking details of one send port or receive location, chosen by
        /// categoryName. Any category other than the two exact, case-sensitive strings below
        /// returns Ok with an empty item list and no template.
        /// </summary>
        public ApiCollection Tracking(string resourceName, string categoryName, string applicationName)
        {
            // A non-null result is itself the response to send back, so the method stops here
            // without touching BizTalk.
            var validation = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validation != null) return validation;

            var colJson = new Collection();
            colJson.Items = new List<Item>();

            var status = new ExecutedActionMessage { StatusOk = true };
            var tracking = new Models.Tracking();
            colJson.Items.Add(new Item { Data = tracking });

            var settings = _settings as IServiceSettings;
            try
            {
                var explorer = new BtsCatalogExplorer();
                explorer.ConnectionString = _settings.ConnectionString;
                // The using block disposes the explorer when the block exits, including when an
                // exception is thrown inside it.
                using (explorer)
                {
                    // HostHelper receives the settings by reference, so it works from the same
                    // settings object this class holds.
                    var hostHelper = new HostHelper(ref settings);
                    // The collection is rebuilt here, so the response holds only the details item
                    // added in the switch below.
                    colJson = new Collection { Items = new List<Item>() };
                    switch (categoryName)
                    {
                        case "Send Port":
                            colJson.Items.Add(new Item
                            {
                                Data =
                                    hostHelper.Action_SendPortDetails(applicationName, "Tracking",
                                        resourceName)
                            });
                            colJson.Template = GetTemplate("SendPortDetails");
                            break;
                        case "Receive Location":
                            colJson.Items.Add(new Item
                            {
                                Data =
                                    hostHelper.Action_ReceiveLocationDetails(applicationName, "Tracking",
                                        resourceName)
                            });
                            colJson.Template = GetTemplate("ReceiveLocationDetails");
                            break;
                    }
                    return Response_Ok(colJson);
                              
                }
            }
            catch (Exception ex)
            {
                // Null category or application names are logged as empty strings so that the
                // format call still produces a readable message.
                LogError(string.Format("Failed to edit tracking Resource: {0}, Category: {1} Application: {2}",
                    resourceName, categoryName ?? "", applicationName ?? ""), ex);
                status.Message = string.Format("Failed to edit tracking for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                status.StatusOk = false;
                return Response_InternalServerError("500", "Exception", status.Message);
            }
        }
        /// <summary>
        /// Writes tracking options from a JSON body onto a send port or onto the receive port
        /// behind a receive location, then commits them with SaveChanges. If no port matches,
        /// nothing is saved and an Ok response with the Tracking template is still returned.
        /// </summary>
        public ApiCollection SaveTracking(string resourceName, string categoryName, string applicationName, string data)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            // Rewrites the three names in place by reference, and must run before they are used as
            // catalog keys.
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);
            var colJson = new Collection();
            colJson.Items = new List<Item>();
            var status = new ExecutedActionMessage { StatusOk = true };
            // Deserialization runs outside the try block, so malformed JSON leaves the method as
            // an exception instead of becoming a 500 response.
            var tracking = JsonConvert.DeserializeObject<Models.Tracking>(data);
            try
            {
                var explorer = new BtsCatalogExplorer { ConnectionString = _settings.ConnectionString };
                using (explorer)
                {
                    switch (categoryName)
                    {
                        case "Send Port":
                            var sendPort = explorer.Applications[applicationName].SendPorts[resourceName];
                            if (sendPort != null)
                            {
                                // Marks the model as send-side before it is converted by
                                // PortHelper.GetTrackingTypes. The receive branch leaves IsSend as
                                // it came from the body.
                                tracking.IsSend = true;
                                sendPort.Tracking = PortHelper.GetTrackingTypes(tracking);
                                // Nothing is written to the BizTalk catalog until SaveChanges, so
                                // setting Tracking alone has no lasting effect.
                                explorer.SaveChanges();
                            }
                            break;
                        case "Receive Location":
                            // For a receive location the tracking is applied to its receive port.
                            // That port is looked up by tracking.PortName from the body, not by
                            // resourceName.
                            var restPort = explorer.Applications[applicationName].ReceivePorts[tracking.PortName];
                            if (restPort != null)
                            {
                                restPort.Tracking = PortHelper.GetTrackingTypes(tracking);
                                explorer.SaveChanges();
                            }

                            break;
                    }
                   
                }
            }
            catch (Exception ex)
            {
                status.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                status.StatusOk = false;
                return Response_InternalServerError("500", "Exception", status.Message);
            }

            colJson.Template = GetTemplate("Tracking");
            return Response_Ok(colJson);
        }
        /// <summary>
        /// Stores suspended-instance thresholds in the settings file. When
        /// SuspendedInstancesByService is off, they go on the application's entry. When it is on,
        /// they go on a per-port entry under that application. The port name and port type come
        /// from the category and resource name.
        /// </summary>
        public ApiCollection SaveSuspendedInstances(string resourceName, string categoryName, string applicationName, string data)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var colJson = new Collection();
            colJson.Items = new List<Item>();
            var status = new ExecutedActionMessage { StatusOk = true };

            try
            {
                // The body is read twice: once as a typed threshold for the counts and time spans,
                // and once as a JObject to pull out Description.
                var dataThreshold = JsonConvert.DeserializeObject<CountAndTimeSpanThreshold>(data);
                var dataJobject = JObject.Parse(data);
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                string portName = "";
                var portType = SuspendedInstansesPortType.Receive;

                SpecificSuspendedInstancesByServiceThreshold specThresholdbyService = null;
                // The entry for this application may not exist yet. In that case specThreshold
                // stays null and is created after the category switch.
                SpecificSuspendedInstancesThreshold specThreshold = 
                    settingsModel.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold
                        .FirstOrDefault(s => s.ApplicationName.Compare(applicationName, true));



                // The two plain categories leave portName empty and portType set to Receive.
                if (categoryName.Equals("Suspended instance(s) (not resumable)") || categoryName.Equals("Suspended instance(s) (resumable)"))
                {
                    // no need to do anything, the fields are enough
                }
                else if (categoryName.Equals("Suspended instance(s) (resumable) - Send Port"))
                {
                    // The port name is the resource name minus the category suffix and a
                    // three-character separator. Example: "MySendPort - Suspended instance(s)
                    // (resumable)" is 46 characters, and 46 - 33 - 3 = 10, which gives
                    // "MySendPort". A resource name shorter than the suffix plus 3 makes Substring
                    // throw, which ends in a 500 response.
                    portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (resumable)".Length - 3);
                    portType = SuspendedInstansesPortType.Send;
                    if (specThreshold != null)
                    {
                        // SingleOrDefault throws if two entries share the same port type and name,
                        // so duplicates surface as a 500 instead of one being picked silently.
                        specThresholdbyService = specThreshold.SpecificServicesThreshold
                            .SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Send && s.PortName == portName);
                    }
                }
                else if (categoryName.Equals("Suspended instance(s) (not resumable) - Send Port"))
                {
                    // The "(not resumable)" suffix is 37 characters, so "MySendPort - Suspended
                    // instance(s) (not resumable)" gives 50 - 37 - 3 = 10 characters,
                    // "MySendPort".
                    portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (not resumable)".Length - 3);
                    portType = SuspendedInstansesPortType.Send;
                    if (specThreshold != null)
                    {
                        specThresholdbyService = specThreshold.SpecificServicesThreshold
                            .SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Send && s.PortName == portName);
                    }
                }
                else if (categoryName.Equals("Suspended instance(s) (resumable) - Receive Port"))
                {
                    // portType keeps its initial Receive value on both receive-port branches.
                    portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (resumable)".Length - 3);
                    if (specThreshold != null)
                    {
                        specThresholdbyService = specThreshold.SpecificServicesThreshold
                            .SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Receive && s.PortName == portName);
                    }
                }
                else if (categoryName.Equals("Suspended instance(s) (not resumable) - Receive Port"))
                {
                    portName = resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (not resumable)".Length - 3);
                    if (specThreshold != null)
                    {
                        specThresholdbyService = specThreshold.SpecificServicesThreshold
                            .SingleOrDefault(s => s.PortType == SuspendedInstansesPortType.Receive && s.PortName == portName);
                    }
                }
                else
                {
                    // An unrecognised category is thrown inside the try block, so the caller gets
                    // a 500 and the settings file stays unchanged.
                    throw new Exception("No valid category for suspended instances");
                }

                if (specThreshold == null)
                {
                    // A new application entry copies the current SuspendedInstancesByService flag
                    // into UseGlobalThresholds. It is added to the model so that it is saved with
                    // the rest.
                    specThreshold = new SpecificSuspendedInstancesThreshold()
                    {
                        ApplicationName = applicationName,
                        SpecificServicesThreshold = new List<SpecificSuspendedInstancesByServiceThreshold>(),
                        UseGlobalThresholds = settingsModel.SuspendedInstancesByService,
                    };
                    settingsModel.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold.Add(specThreshold);
                }
                // The global mode decides where the values land. In by-service mode, the two plain
                // categories create or update an entry with an empty PortName and Receive type.
                if (!settingsModel.SuspendedInstancesByService)
                {
                    // The cast returns null when the body has no Description property, which
                    // clears any description stored before.
                    specThreshold.Description = (string)dataJobject["Description"];
                    specThreshold.ErrorThreshold = dataThreshold.ErrorThreshold;
                    specThreshold.WarningThreshold = dataThreshold.WarningThreshold;
                    specThreshold.ErrorTimeSpan = dataThreshold.ErrorTimeSpan;
                    specThreshold.WarningTimeSpan = dataThreshold.WarningTimeSpan;
                }
                else
                {
                    // The first save for a port creates its entry and attaches it to the
                    // application's list, so later saves find it through the SingleOrDefault
                    // lookups above.
                    if (specThresholdbyService == null)
                    {
                        specThresholdbyService = new SpecificSuspendedInstancesByServiceThreshold()
                        {
                            PortName = portName,
                            PortType = portType,
                        };
                        specThreshold.SpecificServicesThreshold.Add(specThresholdbyService);
                    }
                    specThresholdbyService.ErrorThreshold = dataThreshold.ErrorThreshold;
                    specThresholdbyService.WarningThreshold = dataThreshold.WarningThreshold;
                    specThresholdbyService.ErrorTimeSpan = dataThreshold.ErrorTimeSpan;
                    specThresholdbyService.WarningTimeSpan =dataThreshold.WarningTimeSpan;
                }

                // The settings change is persisted only here. An exception anywhere before this
                // line leaves the stored settings untouched.
                SaveSettingsAndClearCache(settingsModel);
            }
            catch (Exception ex)
            {
                status.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                status.StatusOk = false;
                return Response_InternalServerError("500", "Exception", status.Message);

            }

            colJson.Template = GetTemplate("Tracking");
            return Response_Ok(colJson);
        }
        /// <summary>
        /// Stores active-instance thresholds for one application only, and copies just Description
        /// and the two counts; the time spans in the body are not used. The lookup compares
        /// application names with ==, which is exact and case-sensitive.
        /// </summary>
        public ApiCollection SaveActiveInstances(string resourceName, string categoryName, string applicationName, string data)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);
            

            var colJson = new Collection();
            colJson.Items = new List<Item>();
            var status = new ExecutedActionMessage { StatusOk = true };

            try
            {
                var dataThreshold = JsonConvert.DeserializeObject<CountAndTimeSpanThreshold>(data);
                var dataJobject = JObject.Parse(data);
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var specThreshold = settingsModel.ActiveInstancesThreshold.SpecificActiveInstancesThreshold.FirstOrDefault(s => s.ApplicationName == applicationName);
                if (specThreshold == null)
                {
                    // A missing application entry is created and added, so the first save for an
                    // application and later ones follow the same path.
                    specThreshold = new SpecificActiveInstancesThreshold { ApplicationName = applicationName };
                    settingsModel.ActiveInstancesThreshold.SpecificActiveInstancesThreshold.Add(specThreshold);
                }

                specThreshold.Description = (string)dataJobject["Description"];
                specThreshold.ErrorThreshold = dataThreshold.ErrorThreshold;
                specThreshold.WarningThreshold = dataThreshold.WarningThreshold;

                SaveSettingsAndClearCache(settingsModel);
            }
            catch (Exception ex)
            {
                status.Message = string.Format("Action failed for resource '{0}'.\r\n{1}", resourceName, ex.Message);
                status.StatusOk = false;
                return Response_InternalServerError("500", "Exception", status.Message);

            }

            colJson.Template = GetTemplate("Tracking");
            return Response_Ok(colJson);
        }
        /// <summary>
        /// Terminates the service instances whose IDs arrive as a JSON array of GUIDs in the body.
        /// The result goes into the status message, and the response is always Ok with the Execute
        /// template.
        /// </summary>
        public ApiCollection TerminateInstances(string resourceName, string categoryName, string applicationName, string data)
        {
            var validation = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validation != null) return validation;
            // Any name containing the "Missing Application Name" marker is replaced by an empty
            // string before it is passed to the helper and used in messages.
            if (applicationName.IndexOf("Missing Application Name") > -1) applicationName = "";

            var colJson = new Collection();
            colJson.Items = new List<Item>();

            var status = new ExecutedActionMessage();
            // The status object is added to the collection now. Fields set later, including in the
            // catch block, appear in the response because the item holds this same instance.
            colJson.Items.Add(new Item { Data = status });
            status.StatusOk = true;

            try
            {
                var instances = JsonConvert.DeserializeObject<List<Guid>>(data);
                var serviceTypeId = GetServiceTypeId(resourceName, categoryName, applicationName);

                var settings = _settings as IServiceSettings;
                var instanceHelper = new InstanceHelper(ref settings);
                // The helper returns separate success and failure counts. UpdateStatus turns them
                // into the message and the final StatusOk value.
                var termCount = instanceHelper.TerminateInstances(applicationName, instances);
                UpdateStatus(applicationName, status, termCount, "terminate", "Terminated");
            }
            catch (Exception ex)
            {
                // The exception is recorded in the status message without being logged, and the
                // response is still Ok.
                status.Message = string.Format("Failed to terminate suspended instances in BizTalk application '{0}'.\r\n{1}",
                    applicationName, ex.Message);
                status.StatusOk = false;
            }

            colJson.Template = GetTemplate("Execute");
            return Response_Ok(colJson);
        }

        /// <summary>
        /// Turns success and failure counts into a message and an OK flag. The mixed, only-failed
        /// and nothing-found cases set StatusOk to false. The only-succeeded case leaves the
        /// caller's value. Example: 3 succeeded and 1 failed for "terminate" gives StatusOk false
        /// and "Failed to terminate 1 suspended instances, but succeeded to terminate 3 ...".
        /// </summary>
        private static void UpdateStatus(string applicationName, ExecutedActionMessage status, MultiActionCount count, string typeNameSingel, string typeNameMulti)
        {
            if (count.SucceedCount > 0 && count.FailCount > 0)
            {
                status.StatusOk = false;
                status.Message = string.Format("Failed to {0} {1} suspended instances, but succeeded to {0} {2} suspended instances in BizTalk application '{3}'",
                    typeNameSingel, count.FailCount, count.SucceedCount, applicationName);
            }
            else if (count.SucceedCount > 0)
            {
                status.Message = string.Format("{0} {1} suspended instances in BizTalk application '{2}'",
                typeNameMulti, count.SucceedCount, applicationName);
            }
            else if (count.FailCount > 0)
            {
                status.StatusOk = false;
                status.Message = string.Format("Failed to {0} {1} suspended instances in BizTalk application '{2}'",
                    typeNameSingel, count.FailCount, applicationName);
            }
            else
            {
                // Zero successes and zero failures means none of the requested IDs were acted on,
                // and that is reported as a failure.
                status.StatusOk = false;
                status.Message = string.Format("Did not find any of the suspended instances to {0} in BizTalk application '{1}'",
                    typeNameSingel, applicationName);
            }
        }

        /// <summary>
        /// Terminates every instance that the helper selects for the resource and category, instead
        /// of a list sent by the caller. Helper creation and GetServiceTypeId run outside the try
        /// block, so exceptions from them are not turned into a status message.
        /// </summary>
        public ApiCollection TerminateAllInstances(string resourceName, string categoryName, string applicationName)
        {
            var validation = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validation != null) return validation;
            if (applicationName.IndexOf("Missing Application Name") > -1) applicationName = "";

            var colJson = new Collection();
            colJson.Items = new List<Item>();

            var status = new ExecutedActionMessage();
            colJson.Items.Add(new Item { Data = status });
            status.StatusOk = true;

            var settingsSettings = _settings as IServiceSettings;
            var instanceHelper = new InstanceHelper(ref settingsSettings);
            Guid serviceTypeId = GetServiceTypeId(resourceName, categoryName, applicationName);
            // Starts as an empty string so the catch message stays well-formed if the helper
            // throws before assigning the out value.
            var showNotResumable = "";
            try
            {
                var instances = instanceHelper.GetAllInstancesToTerminateOrResume(resourceName, categoryName, applicationName,
                                                                        serviceTypeId, out showNotResumable);
                var termCount = instanceHelper.TerminateInstances(applicationName, instances);
                UpdateStatus(applicationName, status, termCount, "terminate", "Terminated");
                // Replaces the message written by UpdateStatus but keeps its StatusOk. With mixed
                // results, the message reports only the success count while StatusOk stays false.
                status.Message = string.Format("Terminated '{0}' suspended instances for '{1}' BizTalk application '{2}'.",
                    termCount.SucceedCount, showNotResumable, applicationName);
            }
            catch (Exception ex)
            {
                status.Message = string.Format("Failed to terminate instances for {0}BizTalk application '{1}'.\r\n{2}",
                    showNotResumable, applicationName, ex.Message);
                status.StatusOk = false;
                // Unlike the list-based terminate, this failure is also written to the log.
                LogError(status.Message, ex);
            }

            colJson.Template = GetTemplate("Execute");
            return Response_Ok(colJson);
        }

        /// <summary>
        /// Scans every service instance returned by BizTalkOperations and returns the first
        /// MessageBox instance in the given application with the given ID, or null. When
        /// resourceName is exactly "Suspended instance(s) (not resumable)", any service class
        /// matches. For other resource names, only Orchestration, Endpoint and RoutingFailure
        /// instances qualify.
        /// </summary>
        private MessageBoxServiceInstance GetServiceInstance(BizTalkOperations ops, string bizTalkApplicationName, Guid serviceInstanceId, string resourceName)
        {
            // This is a linear pass over all instances, so the cost grows with the size of the
            // MessageBox, not with the number of matches.
            var serviceInsts = ops.GetServiceInstances();
            foreach (var smInstance in serviceInsts)
            {
                var messageboxSmInstance = smInstance as MessageBoxServiceInstance;
                if (messageboxSmInstance != null)
                {
                    if (resourceName.Equals("Suspended instance(s) (not resumable)"))
                    {
                        if (messageboxSmInstance.Application == bizTalkApplicationName && messageboxSmInstance.ID == serviceInstanceId)
                        {
                            return messageboxSmInstance;
                        }
                    }
                    else
                    {

                        if ((
                               messageboxSmInstance.Class == ServiceClass.Orchestration ||
                               messageboxSmInstance.Class == ServiceClass.Endpoint ||
                               messageboxSmInstance.Class == ServiceClass.RoutingFailure)
                              &&
                              messageboxSmInstance.Application == bizTalkApplicationName
                           )
                        {
                            if (messageboxSmInstance.ID == serviceInstanceId)
                                return messageboxSmInstance;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resumes the instances whose GUIDs arrive in the JSON body. It counts and reports them
        /// through UpdateStatus exactly as TerminateInstances does, and returns Ok with the Execute
        /// template.
        /// </summary>
        public ApiCollection ResumeInstances(string resourceName, string categoryName, string applicationName, string data)
        {
            var validation = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validation != null) return validation;
            if (applicationName.IndexOf("Missing Application Name") > -1) applicationName = "";

            var colJson = new Collection();
            colJson.Items = new List<Item>();

            var status = new ExecutedActionMessage();
            colJson.Items.Add(new Item { Data = status });
            status.StatusOk = true;

            try
            {
                var settingsSettings = _settings as IServiceSettings;
                var instanceHelper = new InstanceHelper(ref settingsSettings);
                var instances = JsonConvert.DeserializeObject<List<Guid>>(data);
                Guid serviceTypeId = GetServiceTypeId(resourceName, categoryName, applicationName);

                var resumeCount = instanceHelper.ResumeInstances(applicationName, instances);
                UpdateStatus(applicationName, status, resumeCount, "resume", "Resumed");
            }
            catch (Exception ex)
            {
                // Deserialization and helper creation run inside the try block here, so a bad body
                // becomes a failed status instead of an exception.
                status.Message = string.Format("Failed to resume suspended instances in BizTalk application '{0}'.\r\n{1}",
                    applicationName, ex.Message);
                status.StatusOk = false;
            }

            colJson.Template = GetTemplate("Execute");
            return Response_Ok(colJson);

        }

        /// <summary>
        /// Resumes every instance the helper selects for the resource and category. The message
        /// written by UpdateStatus is kept as it is, and failures are neither logged nor given the
        /// selection text.
        /// </summary>
        public ApiCollection ResumeAllInstances(string resourceName, string categoryName, string applicationName)
        {
            var validation = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validation != null) return validation;
            if (applicationName.IndexOf("Missing Application Name") > -1) applicationName = "";

            var colJson = new Collection();
            colJson.Items = new List<Item>();

            var status = new ExecutedActionMessage();
            colJson.Items.Add(new Item { Data = status });
            status.StatusOk = true;
            int count = 0;
            try
            {
                var settingsSettings = _settings as IServiceSettings;
                var instanceHelper = new InstanceHelper(ref settingsSettings);
                Guid serviceTypeId = GetServiceTypeId(resourceName, categoryName, applicationName);
                string showResumable;
                var instances = instanceHelper.GetAllInstancesToTerminateOrResume(resourceName, categoryName, applicationName, serviceTypeId, out showResumable);
                var resumeCount = instanceHelper.ResumeInstances(applicationName, instances);

                UpdateStatus(applicationName, status, resumeCount, "resume", "Resumed");

            }
            catch (Exception ex)
            {
                status.Message = string.Format("Failed to resume instances for BizTalk application '{0}'.\r\n{1}",
                    applicationName, ex.Message);
                status.StatusOk = false;
            }

            colJson.Template = GetTemplate("Execute");
            return Response_Ok(colJson);
        }
        /// <summary>
        /// Removes orphaned instances through HealthCheckHelper, needing only authentication; the
        /// three name arguments are not used. When anything was removed, it triggers an immediate
        /// run of the health check work item so that the removal shows up in its results.
        /// </summary>
        public ApiCollection RemoveOrphanedInstances(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            var colJson = new Collection();
            colJson.Items = new List<Item>();

            var status = new ExecutedActionMessage();
            colJson.Items.Add(new Item { Data = status });
            status.Message = "";
            status.StatusOk = true;
            var settingsSettings = _settings as IServiceSettings;
            var helper = new HealthCheckHelper(ref settingsSettings);
            int orphansRemoved;
            try
            {
                orphansRemoved = helper.RemoveOrphanedInstances();
                if (orphansRemoved == 0)
                {
                    // With no format arguments, string.Format returns the text unchanged.
                    status.Message = string.Format("No orphaned instances found / removed");
                }
                else
                {
                    status.Message = string.Format("Remove {0} orphaned instances", orphansRemoved);
                    var wits = this._sourceManager.workItemController.GetWorkItems();
                    // The type comparison is exact, so a work item of a subclass of
                    // BizTalkHealthCheckWorkItem would not be found. If no such item is
                    // registered, nothing is triggered and the response is still Ok.
                    WorkItem hcWorkItem = wits.FirstOrDefault(wi => (wi.GetType() == typeof(BizTalkHealthCheckWorkItem)));
                    if (hcWorkItem != null)
                    {
                        hcWorkItem.RunNow();
                    }
                }
            }
            catch (Exception ex)
            {
                status.Message = string.Format("Remove orphaned instances failed, {0}", ex.Message);
                status.StatusOk = false;
            }
            colJson.Template = GetTemplate("Execute");
            ApiCollection apiColl = Response_Ok(colJson);
            return apiColl;
        }
    }
}
