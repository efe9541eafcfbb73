/*
 * Serves the agent's API actions for suspended service instances, message ref-count repair and the
 * port and orchestration tracking list. Each action returns a Collection with one Item, whose Data
 * is a view model or an ExecutedActionMessage, plus a named template. The instance actions first
 * call ValidateArgsAndConnection and normalise the application name. They then read live instances
 * through InstanceHelper or stored history through SuspendedInstancesDataAccess, 25 rows per page.
 * The List action fetches artifacts per resource kind through TrackingHelper, groups them by
 * application and turns their tracking flags into checkbox rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.Mustache.ViewModels;
using CYNOVIK.MonitorAgent.BizTalk.Contracts;
using CYNOVIK.MonitorAgent.BizTalk.DAL.Metrics;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Database;
using CYNOVIK.MonitorAgent.BizTalk.WorkerItems;
using Microsoft.BizTalk.ExplorerOM;
using Microsoft.BizTalk.Operations;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.ServiceApi.Models;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, EvsaVelTalkContract
    {
        #region API ACTION FUNCTION : public ApiCollection RepairRefCountsForAllMessages(string resourceName, string categoryName, string applicationName)

        /// <summary>
        /// Runs the ref-count repair through HealthCheckHelper and, once authenticated, always
        /// answers through Response_Ok with the Execute template. Success or failure is carried
        /// only in the message's StatusOk and text.
        /// </summary>
        public ApiCollection RepairRefCountsForAllMessages(string resourceName, string categoryName, string applicationName)
        {
            // Authentication is checked before any work, so an unauthenticated caller gets the
            // unauthorized response and nothing is repaired.
            if (!IsAuthenticated())
                return Response_Unauthorized();

            Collection collection = new Collection();
            collection.Items = new List<Item>();
            ExecutedActionMessage message = new ExecutedActionMessage();
            collection.Items.Add(new Item { Data = message });

            message.Message = "";
            
            // StatusOk starts true and only the catch block turns it false, so a run that repairs
            // zero messages still reports success.
            message.StatusOk = true;

            IServiceSettings serviceSettings = _settings as IServiceSettings;

            // The helper is built from the same settings object seen as IServiceSettings, passed
            // by ref because the constructor takes a ref parameter.
            HealthCheckHelper helper = new HealthCheckHelper(ref serviceSettings);

            try
            {
                // The returned count selects the text: 0 gives the nothing-found message. Any
                // other value, e.g. 3, gives "Remove 3 messages ..." and also triggers a health
                // check.
                int repairs = helper.RepairRefCountsForAllMessages();

                if (repairs == 0)
                {
                    message.Message =
                        string.Format("No messages with negative ref count or messages without ref count found / removed");
                }
                else
                {
                    message.Message =
                        string.Format("Remove {0} messages with negative ref count or messages without ref count",
                            repairs);
                    
                    //trigger a instant health check
                    var workItem =
                        _sourceManager.workItemController.GetWorkItems().FirstOrDefault(
                            wi => wi.GetType() == typeof (BizTalkHealthCheckWorkItem));
                    // The lookup compares exact runtime types, so a subclass of
                    // BizTalkHealthCheckWorkItem would not match. When no such work item is
                    // registered, the extra check is skipped and the response is unchanged.
                    if (workItem != null)
                    {
                        workItem.RunNow();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the repair or from triggering the health check lands here,
                // and its Message is appended so the caller sees the cause.
                message.Message =
                    string.Format("Repairing of messages with negative ref count or messages without ref count failed, {0}", e.Message);
                message.StatusOk = false;
            }

            // The Execute template is attached after the try, so success and failure render the
            // same way.
            collection.Template = GetTemplate("Execute");
            return Response_Ok(collection);
        }

        #endregion

        #region API ACTION FUNCTION : public ApiCollection SuspendedInstances(string resourceName, string categoryName, string applicationName, int page = 1)

        /// <summary>
        /// Returns one page of live suspended instances for a resource, with flags telling the
        /// template whether bodies, contexts and resume controls are shown. Validation runs before
        /// the try, so a non-null validation result is returned as is.
        /// </summary>
        public ApiCollection SuspendedInstances(string resourceName, string categoryName, string applicationName, int page = 1)
        {
            ApiCollection result = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (result != null) return result;

            //what if a resource in Send with no applicationName was found that had no applicationName for its Corresponding monitor

            if (applicationName.IndexOf("Missing Application Name") > -1)
            {
                // An application name containing the marker text is blanked before the service id
                // lookup. The empty name is also what reaches the helper query and the view model.
                applicationName = "";
            }

            // The service id is resolved from resource, category and the possibly blanked
            // application name, and it filters the instance query.
            Guid serviceId = GetServiceTypeId(resourceName, categoryName, applicationName);

            int totalCount;
            int page_size = 25;

            // Zero or negative pages are clamped to 1, e.g. page -2 returns the first 25 rows.
            // Larger page numbers are passed on unchanged.
            if (page <= 0)
            {
                page = 1;
            }
            
            try
            {
                IServiceSettings serviceSettings = _settings as IServiceSettings;
                
                InstanceHelper helper = new InstanceHelper(ref serviceSettings);

                // The helper returns at most page_size instances for the requested page and
                // reports the unpaged total through totalCount, which drives the pager below.
                List<ServiceInstance> serviceInstances = helper.ActionGetSuspendedInstances(resourceName, applicationName,
                    serviceId, page_size, page, out totalCount);

                SuspendedInstancesPagingListViewModel viewModel = new SuspendedInstancesPagingListViewModel();
                // Body and context visibility come straight from settings, and the template uses
                // them to show or hide message parts.
                viewModel.VisibleBody = _settings.SuspendedMessagesBodyVisibility;
                viewModel.VisibleContext = _settings.SuspendedMessagesContextVisibility;
                viewModel.ApplicationName = applicationName;

                viewModel.SuspendedInstances = serviceInstances;

                // Resumable is set only for resume-capable categories, and which names count
                // depends on SuspendedInstancesByService. When it is false, only the combined
                // resumable category matches. When it is true, only the send port, receive port
                // and orchestration variants do. Any other category leaves Resumable at its
                // default.
                if ( (_settings.SuspendedInstancesByService == false && categoryName.Equals("Suspended instance(s) (resumable)")) 
                    || 
                    (
                     _settings.SuspendedInstancesByService && 
                     (
                                  categoryName.Equals("Suspended instance(s) (resumable) - Send Port")   ||
                                  categoryName.Equals("Suspended instance(s) (resumable) - Receive Port")    ||
                                  categoryName.Equals("Suspended instance(s) (resumable) - Orchestration") ) 
                  ))
                {
                    viewModel.Resumable = true;
                }

                // The unpaged totalCount, not the number of rows returned, feeds the pager, and
                // GeneratePages is called before the model goes into the collection.
                viewModel.Pagination = new PaginationViewModel(totalCount, page, page_size);
                viewModel.Pagination.GeneratePages();

                // MessagesWithBodyFound is true only when body visibility is enabled and at least
                // one message of one instance has a body part. With visibility off it stays false
                // even if bodies exist, and an empty page also gives false.
                viewModel.MessagesWithBodyFound = _settings.SuspendedMessagesBodyVisibility && viewModel.SuspendedInstances.Any(l => l.Messages.Any(m => m.HasBodyPart));

                Collection collection = new Collection
                {
                    Items = new List<Item>()
                    {
                        new Item()
                        {
                            Data = viewModel
                        },
                    },
                    Template = GetTemplate("SuspendedInstances"),
                };

                return Response_Ok(collection);
            }
            catch (Exception e)
            {
                ExecutedActionMessage message = new ExecutedActionMessage();
                message.Message =
                    string.Format("Failed to retrieve suspended messages for '{0}' in BizTalk application '{1}'.\r\n{2}",
                        resourceName, applicationName,
                        e.Message);
                message.StatusOk = false;
                LogError(string.Format("Failed to retrieve suspended messages for '{0}' in BizTalk application '{1}'.",
                    resourceName,
                    applicationName), e);
                // Failures here become an internal server error carrying the formatted text, which
                // includes the exception message. The log entry gets the text without it, plus the
                // exception object.
                return this.Response_InternalServerError("500", "Exception", message.Message);
            }
        }

        #endregion

        #region API ACTION FUNCTION : public ApiCollection SuspendedInstancesCount(string resourceName, string categoryName, string applicationName)

        /// <summary>
        /// Returns only the number of suspended instances matching resource, category and
        /// application, as text in a single OK item.
        /// </summary>
        public ApiCollection SuspendedInstancesCount(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection result = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (result != null) return result;

            //what if a resource in Send with no applicationName was found that had no applicationName for its Corresponding monitor

            if (applicationName.IndexOf("Missing Application Name") > -1)
            {
                // This is the same blanking as in SuspendedInstances, so both actions resolve the
                // same service id for the same arguments.
                applicationName = "";
            }

            Guid serviceId = GetServiceTypeId(resourceName, categoryName, applicationName);

            try
            {
                IServiceSettings serviceSettings = _settings as IServiceSettings;
                InstanceHelper helper = new InstanceHelper(ref serviceSettings);

                List<ServiceInstance> serviceInstances;
                int totalCount;

                //Just select a single row, because the total count is the total amount of rows found by the query
                serviceInstances = helper.ActionGetSuspendedInstances(resourceName, applicationName, serviceId, 1, 1,
                    out totalCount);

                // The one-row instance list is not used further; only totalCount is formatted,
                // e.g. 42 becomes the string "42".
                return Response_Ok(CreateCollection_SingleOk(string.Format("{0}", totalCount)));
            }
            catch (Exception e)
            {
                ExecutedActionMessage message = new ExecutedActionMessage();
                message.Message =
                    string.Format("Failed to retrieve suspended messages for '{0}' in BizTalk application '{1}'.\r\n{2}",
                        resourceName, applicationName,
                        e.Message);
                message.StatusOk = false;
                LogError(string.Format("Failed to retrieve suspended messages for '{0}' in BizTalk application '{1}'.",
                    resourceName,
                    applicationName), e);
                return this.Response_InternalServerError("500", "Exception", message.Message);
            }
        }

        #endregion

        #region API ACTION FUNCTION : public ApiCollection SuspendedInstancesHistory(string resourceName, string categoryName, string applicationName, int page)

        /// <summary>
        /// Pages through suspended instances stored in the Monitor Agent database instead of
        /// querying BizTalk, so it needs UseMonitorAgentDatabase on and a reachable database.
        /// Validation runs inside the try here, so an exception thrown during validation also
        /// becomes the 500 response.
        /// </summary>
        public ApiCollection SuspendedInstancesHistory(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {

                ApiCollection result = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
                if (result != null) return result;

                //what if a resource in Send with no applicationName was found that had no applicationName for its Corresponding monitor

                if (applicationName.IndexOf("Missing Application Name") > -1)
                {
                    applicationName = "";
                }

                // History rows are filtered by service name, not by the service id used for live
                // instances.
                string serviceName = GetServiceName(resourceName, categoryName, applicationName);

                int page_size = 25;

                if (page <= 0)
                {
                    page = 1;
                }

                // The database switch is checked only after validation and the name lookup. When
                // it is off, the caller gets the not-activated message through an OK response
                // rather than an error.
                if (_settings.UseMonitorAgentDatabase == false)
                {
                    return Response_MonitorAgentDatabase_NotActivated();
                }

                IServiceSettings serviceSettings = _settings as IServiceSettings;
                SuspendedInstancesDataAccess dq =
                    new SuspendedInstancesDataAccess(_settings.MonitorAgentConnectionString);

                // The type value passed to both queries defaults to 32 and becomes 4 under the
                // same resumable-category rule used for the Resumable flag, so the two kinds of
                // category query with different values.
                int serviceType = 32;
                if ( (_settings.SuspendedInstancesByService == false && categoryName.Equals("Suspended instance(s) (resumable)")) 
                    || 
                    (
                     _settings.SuspendedInstancesByService && 
                     (
                                  categoryName.Equals("Suspended instance(s) (resumable) - Send Port")   ||
                                  categoryName.Equals("Suspended instance(s) (resumable) - Receive Port")    ||
                                  categoryName.Equals("Suspended instance(s) (resumable) - Orchestration") ) 
                  ))
                {
                    serviceType = 4;
                }


                // CanConnect is checked before any query, and on false the no-connection message
                // is returned instead.
                if (dq.CanConnect)
                {
                    // The count and the page come from two separate queries with the same type,
                    // application and service-name filters. The count feeds the pager, e.g. a
                    // count of 60 with 25 per page passes total 60, size 25.
                    int totalCount = dq.CountHistory(serviceType, applicationName, serviceName);
                    List<global::CYNOVIK.MonitorAgent.BizTalk.Models.Database.SuspendedInstance> history =
                        dq.SelectHistory(serviceType, applicationName, page_size, page, serviceName);

                    List<ServiceInstance> serviceInstances = new List<ServiceInstance>();
                    // instanceCountOff numbers the converted rows 0, 1, 2… within this page only
                    // and restarts at 0 on every request.
                    int instanceCountOff = 0;
                    foreach (global::CYNOVIK.MonitorAgent.BizTalk.Models.Database.SuspendedInstance dbsi in history)
                    {
                        serviceInstances.Add(InstanceHelper.ConvertDBServiceInstanceToIMServiceInstance(dbsi, applicationName,instanceCountOff++));
                    }

                    SuspendedInstancesPagingListViewModel viewModel = new SuspendedInstancesPagingListViewModel();
                    // History rows never show body or context, whatever the visibility settings
                    // say.
                    viewModel.VisibleBody = false;
                    viewModel.VisibleContext = false;
                    viewModel.ApplicationName = applicationName;

                    viewModel.SuspendedInstances = serviceInstances;

                    if ((_settings.SuspendedInstancesByService == false && categoryName.Equals("Suspended instance(s) (resumable)"))
                        ||
                        (
                            _settings.SuspendedInstancesByService &&
                            (
                                categoryName.Equals("Suspended instance(s) (resumable) - Send Port") ||
                                categoryName.Equals("Suspended instance(s) (resumable) - Receive Port") ||
                                categoryName.Equals("Suspended instance(s) (resumable) - Orchestration"))
                        ))
                    {
                        viewModel.Resumable = true;
                    }

                    viewModel.Pagination = new PaginationViewModel(totalCount, page, page_size);
                    viewModel.Pagination.GeneratePages();

                    // MessagesWithBodyFound still follows the body-visibility setting and the
                    // converted messages' HasBodyPart, even though VisibleBody is set to false
                    // above.
                    viewModel.MessagesWithBodyFound = _settings.SuspendedMessagesBodyVisibility && viewModel.SuspendedInstances.Any(l => l.Messages.Any(m => m.HasBodyPart));

                    Collection collection = new Collection
                    {
                        Items = new List<Item>()
                        {
                            new Item()
                            {
                                Data = viewModel
                            },
                        },
                        Template = GetTemplate("SuspendedInstancesHistory"),
                    };

                    return Response_Ok(collection);
                }
                else
                {
                    return Response_MonitorAgentDatabase_NoConnection();
                }
            }
            catch (Exception e)
            {
                ExecutedActionMessage message = new ExecutedActionMessage();
                message.Message =
                    string.Format("Failed to retrieve suspended messages for '{0}' in BizTalk application '{1}'.\r\n{2}",
                        resourceName, applicationName,
                        e.Message);
                message.StatusOk = false;
                LogError(string.Format("Failed to retrieve suspended messages for '{0}' in BizTalk application '{1}'.",
                    resourceName,
                    applicationName), e);
                return this.Response_InternalServerError("500", "Exception", message.Message);
            }
        }

        #endregion

        #region PRIVATE HELPER FUNCTION : ApiCollection Response_MonitorAgentDatabase_NoConnection()

        /// <summary>
        /// Response_MonitorAgentDatabase_NoConnection - To show when a MonitorAgnetConnecrtionString is not setup for service correctly
        /// </summary>
        /// <returns></returns>
        private ApiCollection Response_MonitorAgentDatabase_NoConnection()
        {
            return Response_MonitorAgentDatabase("Could not connect to the Monitor Agent database please check with an Administrator and verify connection string / service account user rights to the SQL database");
        }

        /// <summary>
        /// Response_MonitorAgentDatabase_NotActivated - To show that UseMonitorAgentDatabase = false but this API call was used
        /// </summary>
        /// <returns></returns>
        private ApiCollection Response_MonitorAgentDatabase_NotActivated()
        {
            return Response_MonitorAgentDatabase("This function can not be use when a Monitor Agent database is not Configured for the Monotor Agent");
        }

        /// <summary>
        /// Response_MonitorAgentDatabase
        /// </summary>
        /// <returns></returns>
        private ApiCollection Response_MonitorAgentDatabase(string message)
        {
            // Wraps the given text in an ExecutedActionMessage shown with the Exception template.
            // It is returned through Response_Ok, so callers get an OK response whose content
            // reports the failure.
            CYNOVIK.Libraries.ServiceApi.Models.ExecutedActionMessage result = new ExecutedActionMessage();
            
            Collection collection = new Collection();
            collection.Items = new List<Item>();
            collection.Items.Add(new Item { Data = result });
            
            result.Message = "";
            result.StatusOk = true;
            result.Message = message;
            // These later assignments replace the defaults set just above, leaving the given text
            // with StatusOk false.
            result.StatusOk = false;

            collection.Template = GetTemplate("Exception");
            return Response_Ok(collection);
        }

        #endregion

        #region API ACTION FUNCTION : public ApiCollection List(string resourceName, string categoryName, string applicationName)

        /// <summary>
        /// Builds the tracking-settings list for one resource kind: artifacts grouped by
        /// application, with checkbox state for each tracking flag. The group name, resource name
        /// and total port count come along for the template.
        /// </summary>
        public ApiCollection List(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection result = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (result != null) return result;

            try
            {
                // numOfPorts receives the total number of artifacts across all applications,
                // counted while the rows are built.
                List<object> list = GetBizTalkTrackingForListAction(resourceName, out int numOfPorts);
                
                var viewModel = new
                {
                    BizTalkGroupName = _sourceManager.BizTalkGroupName,
                    ResourceName = resourceName,
                    NumberOfPorts = numOfPorts,
                    Applications = list,
                };

                Collection collection = new Collection
                {
                    Items = new List<Item>()
                    {
                        new Item()
                        {
                            Data = viewModel
                        },
                    },
                };

                // The template depends on the resource name: the four port kinds put
                // TrackingList_Scripts ahead of their own table template, and orchestrations use a
                // single template. An unrecognised name leaves Template unset but still returns
                // OK, with an empty application list because no artifacts are fetched for it.
                switch (resourceName)
                {
                    case "Receive Ports":
                        collection.Template = GetTemplates(new List<string>()
                    {
                        "TrackingList_Scripts",
                        "TrackingListReceivePorts"
                    });
                        break;
                    case "Receive Ports Request/Response":
                        collection.Template = GetTemplates(new List<string>()
                    {
                        "TrackingList_Scripts",
                        "TrackingListReceivePortsReqResp"
                    });
                        break;
                    case "Send Ports":
                        collection.Template = GetTemplates(new List<string>()
                    {
                        "TrackingList_Scripts",
                        "TrackingListSendPorts"
                    });
                        break;
                    case "Send Ports Solicit/Response":
                        collection.Template = GetTemplates(new List<string>()
                    {
                        "TrackingList_Scripts",
                        "TrackingListSendPortsReqResp"
                    });
                        break;
                    case "Orchestrations":
                        collection.Template = GetTemplate("TrackingListOrchestrations");
                        break;
                }

                return Response_Ok(collection);
            }
            catch (Exception e)
            {
                ExecutedActionMessage message = new ExecutedActionMessage();
                message.Message =
                    string.Format("Could not list tracking for '{0}' from BizTalk\r\n{1}", resourceName,
                        e.Message);
                message.StatusOk = false;
                LogError(string.Format("Could not list tracking for '{0}' from BizTalk", resourceName), e);
                // Errors from fetching artifacts or building rows become a 500 with the exception
                // text appended.
                return this.Response_InternalServerError("500", "Exception", message.Message);
            }
        }

        #endregion

        #region PRIVATE HELPER FUNCTION : List<object> GetBizTalkTrackingForListAction(string resourceName, out int numberOfPorts)

        /// <summary>
        /// Groups artifacts by ApplicationId into anonymous row objects. It then returns one entry
        /// per application, sorted by display name, each with its rows and an odd flag for
        /// alternate shading. The out parameter receives the number of rows created.
        /// </summary>
        private List<object> GetBizTalkTrackingForListAction(string resourceName, out int numberOfPorts)
        {
            // Both dictionaries are keyed by application id, one holding the rows and the other
            // the display name. They are filled together on the first artifact seen for each
            // application.
            Dictionary<int, List<object>> dictionary = new Dictionary<int, List<object>>();
            Dictionary<int, string> dictionaryNames = new Dictionary<int, string>();

            List<BizTalkArtifact> bizTalkGenericExplorerOMObjects = GetBizTalkArtifacts(resourceName);

            int count = 0;

            // Artifacts are walked in name order, so the rows inside each application are
            // alphabetical.
            foreach (BizTalkArtifact o in bizTalkGenericExplorerOMObjects.OrderBy(ba => ba.Name))
            {
                int appId = o.ApplicationId;

                if (dictionary.ContainsKey(appId) == false)
                {
                    dictionary.Add(appId, new List<object>());

                    // the key is the application id
                    string name = "";
                    // Applications missing from the source manager's application cache still get a
                    // group, labelled with their id, e.g. id 7 becomes "[NOT Application 7]".
                    if (_sourceManager._applications.ContainsKey(o.ApplicationId))
                    {
                        name = _sourceManager._applications[o.ApplicationId].Name;
                    }
                    else
                    {
                        name = string.Format("[NOT Application {0}]", o.ApplicationId);
                    }

                    dictionaryNames.Add(appId, name);
                }


                // Orchestrations read the Tracking integer as OrchestrationTrackingTypes, and
                // every other resource kind reads it as TrackingTypes.
                if (resourceName == "Orchestrations")
                {
                    //Create Row
                    OrchestrationTrackingTypes t = (OrchestrationTrackingTypes)o.Tracking;

                    // TDisabled and MDisabled hold "disabled" or an empty string for dependent
                    // checkboxes. With ServiceStartEnd off, both are "disabled". With
                    // ServiceStartEnd on but MessageSendReceive off, only MDisabled is. With both
                    // on, neither is.
                    string TDisabled = "";
                    string MDisabled = "";

                    //if T is not check then disable all other options
                    if (!t.HasFlag(OrchestrationTrackingTypes.ServiceStartEnd))//Tracking = 0x01
                    {
                        TDisabled = "disabled";
                        MDisabled = "disabled";
                    }
                    else
                    {
                        if (!t.HasFlag(OrchestrationTrackingTypes.MessageSendReceive))//Tracking = 0x02
                        {
                            // disable msg dump options
                            MDisabled = "disabled";
                        }
                    }

                    // count is shared across all applications, so each row gets a unique index in
                    // walk order, e.g. the fifth artifact walked gets 4 whatever its application.
                    // Each checkbox pairs an enum value with "checked" when that flag is set in t.
                    // TAfter and TStart take TDisabled, the four message options take MDisabled,
                    // and TBefore has no disabled field.
                    dictionary[appId].Add(new
                    {
                        count   = count++,
                        
                        Id      = o.Id,
                        Tracking= o.Tracking,
                        Name    = o.Name,
                        AppName = dictionaryNames[appId],
                        TBefore = new { value = OrchestrationTrackingTypes.ServiceStartEnd,checkd=t.HasFlag(OrchestrationTrackingTypes.ServiceStartEnd) ? "checked":"" },
                        TAfter  = new { value = OrchestrationTrackingTypes.MessageSendReceive ,checkd=t.HasFlag(OrchestrationTrackingTypes.MessageSendReceive) ? "checked":"", MDesabled= TDisabled },
                        TStart  = new { value = OrchestrationTrackingTypes.TrackPropertiesForOutgoingMessages ,checkd=t.HasFlag(OrchestrationTrackingTypes.TrackPropertiesForOutgoingMessages) ? "checked":"", MDesabled= TDisabled },
                        MSend   = new { value = OrchestrationTrackingTypes.OrchestrationEvents,checkd=t.HasFlag(OrchestrationTrackingTypes.OrchestrationEvents) ? "checked":"", MDesabled= MDisabled },
                        MBefore = new { value = OrchestrationTrackingTypes.TrackPropertiesForIncomingMessages    ,checkd=t.HasFlag(OrchestrationTrackingTypes.TrackPropertiesForIncomingMessages) ? "checked":"", MDesabled= MDisabled },
                        MAfter  = new { value = OrchestrationTrackingTypes.InboundMessageBody     ,checkd=t.HasFlag(OrchestrationTrackingTypes.InboundMessageBody) ? "checked":"", MDesabled= MDisabled },
                        MReceive= new { value = OrchestrationTrackingTypes.OutboundMessageBody ,checkd=t.HasFlag(OrchestrationTrackingTypes.OutboundMessageBody) ? "checked":"", MDesabled= MDisabled },
                    });

                }
                else
                {
                    //Create Row
                    TrackingTypes t = (TrackingTypes)o.Tracking;

                    // Port rows carry eight checkboxes, one per TrackingTypes flag, each holding
                    // the enum value and "checked" when the flag is set in t. None of them carries
                    // a disabled field.
                    dictionary[appId].Add(new
                    {
                        count = count++,

                        Id          = o.Id,
                        Tracking    = o.Tracking,
                        Name        = o.Name,
                        AppName     = dictionaryNames[appId],
                        RQ          = new { value = TrackingTypes.AfterReceivePipeline                , checkd = t.HasFlag(TrackingTypes.AfterReceivePipeline) ? "checked":"" },
                        RS          = new { value = TrackingTypes.AfterSendPipeline                    , checkd = t.HasFlag(TrackingTypes.AfterSendPipeline) ? "checked":"" },
                        IN          = new
                        {
                                                            value = TrackingTypes.BeforeReceivePipeline,
                                                            checkd = t.HasFlag(TrackingTypes.BeforeReceivePipeline) ? "checked" : "",
                                                        }, 
                        OUT         = new
                        {
                                                            value = TrackingTypes.BeforeSendPipeline,
                                                            checkd = t.HasFlag(TrackingTypes.BeforeSendPipeline) ? "checked" : "",
                                                        },
                        Private1D   = new
                        {
                                                            value = TrackingTypes.TrackPropertiesAfterReceivePipeline,
                                                            checkd = t.HasFlag(TrackingTypes.TrackPropertiesAfterReceivePipeline) ? "checked" : "",
                                                        },
                        Private2M   = new
                        {
                                                            value = TrackingTypes.TrackPropertiesAfterSendPipeline,
                                                            checkd = t.HasFlag(TrackingTypes.TrackPropertiesAfterSendPipeline) ? "checked" : "",
                                                        },
                        Private3P   = new
                        {
                                                            value = TrackingTypes.TrackPropertiesBeforeReceivePipeline,
                                                            checkd = t.HasFlag(TrackingTypes.TrackPropertiesBeforeReceivePipeline) ? "checked" : "",
                                                        },
                        Private4E   = new
                        {
                                                            value = TrackingTypes.TrackPropertiesBeforeSendPipeline,
                                                            checkd = t.HasFlag(TrackingTypes.TrackPropertiesBeforeSendPipeline) ? "checked" : "",
                                                        },
                    });

                }
            }

            List<object> listOfApplications = new List<object>();
            // rowDetected is the 1-based running index of each application's first row, and odd is
            // its parity. E.g. applications with 3, 2 and 4 ports get odd values 1, 0, 0 as
            // rowDetected goes 1, 4, 6, 10.
            int rowDetected = 1;
            int count2 = 0;

            // Applications are ordered by display name, and two applications with the same name
            // stay separate entries because grouping is by id.
            foreach (var entry in dictionaryNames.OrderBy(v => v.Value))
            {
                listOfApplications.Add(new
                {
                    count       = count2++,

                    odd         = (rowDetected % 2),

                    Name        = entry.Value,
                    Ports       = dictionary[entry.Key],
                });
                rowDetected += dictionary[entry.Key].Count;
            }

            // count was incremented once per row, so it equals the number of artifacts processed.
            numberOfPorts = count;

            return listOfApplications;
        }
        #endregion

        #region PRIVATE HELPER FUNCTION : List<BizTalkArtifact> GetBizTalkArtifacts(string resourceName)

        /// <summary>
        /// Maps a resource name to a TrackingHelper query and returns the artifacts sorted by name.
        /// The Solicit/Response and Request/Response names pass true to the port queries, the plain
        /// port names pass false, and any unrecognised name yields an empty list.
        /// </summary>
        private List<BizTalkArtifact> GetBizTalkArtifacts(string resourceName)
        {
            IServiceSettings serviceSettings = _settings as IServiceSettings;
            List<BizTalkArtifact> objectList = new List<BizTalkArtifact>();
            
            switch (resourceName)
            {
                case "Send Ports Solicit/Response":
                    objectList = TrackingHelper.GetSendPorts(true, serviceSettings).Cast<BizTalkArtifact>().ToList();
                    break;
                case "Send Ports":
                    objectList = TrackingHelper.GetSendPorts(false, serviceSettings).Cast<BizTalkArtifact>().ToList();
                    break;
                case "Receive Ports Request/Response":
                    objectList = TrackingHelper.GetReceivePorts(true, serviceSettings).Cast<BizTalkArtifact>().ToList();
                    break;
                case "Receive Ports":
                    objectList = TrackingHelper.GetReceivePorts(false, serviceSettings).Cast<BizTalkArtifact>().ToList();
                    break;
                case "Orchestrations":
                    objectList = TrackingHelper.GetOrchestrations(serviceSettings).Cast<BizTalkArtifact>().ToList();
                    break;
            }

            return objectList.OrderBy(x => x.Name).ToList();
        }
        #endregion
    }
}
