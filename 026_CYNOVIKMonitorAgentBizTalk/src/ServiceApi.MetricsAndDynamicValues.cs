/*
 * Serves the agent's BizTalk group summary, dynamic values and metric charts.
 * BizTalkGroupInformation counts stopped artifacts from the connector's group information and
 * active suspended instances from the monitor agent database. DynamicValues lists the
 * SuspendedInstancesCount action for suspended-instance categories. LoadDynamicValues answers that
 * action: it collects the requested resources under their action name, groups them by category and
 * fills each one with its application's count from the database. Metrics lists one Metrics_Graph
 * action for each of three filters, and Metrics_Graph returns the matching chart descriptors built
 * by the private chart helpers.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.DynamicValues.Control;
using VALRITO.Models.Generic.DynamicValues.Response;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.BizTalk.DAL.Metrics;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service;
using ServicesModels = VALRITO.Models;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using FieldType = VALRITO.Models.Generic.Mustache.Fields.FieldType;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public partial class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase,
        CYNOVIK.MonitorAgent.BizTalk.Contracts.EvsaVelTalkContract,
        CYNOVIK.Libraries.Contracts.ServiceContracts.IMonitorAgentService_Metrics_DynamicValuess,
        CYNOVIK.Libraries.Contracts.ServiceContracts.IBaseContract,
        CYNOVIK.Libraries.Contracts.ServiceContracts.IMonitorAgentService,
        CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent.IMetrics,
        CYNOVIK.Libraries.Contracts.ServiceContracts.MonitorAgent.IDynamicValues
    {
        /// <summary>
        /// Builds one summary item for the GroupInformation template. Any exception from the
        /// connector, the host helper or the database becomes a 500 whose message names the
        /// resource.
        /// </summary>
        public CYNOVIK.Libraries.Model.Api.v2.ApiCollection BizTalkGroupInformation(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            try
            {
                // The interface-typed local is what gets passed by ref below, so anything
                // HostHelper assigns to that argument changes only this local and not _settings.
                VALRITO.Libraries.Service.Contracts.IServiceSettings serviceSettings = this._settings;
                var groupInformation = _sourceManager.Connector.GetGroupInformation();

                var hostHelper = new HostHelper(ref serviceSettings);
                // Runs for every host before the stopped-host count below reads IsRunning, so
                // whatever it records on these host objects is in place when they are counted.
                foreach (var host in groupInformation.ServiceHosts)
                {
                    hostHelper.GetHostRunningState(host);
                }

                // A receive location counts as stopped when it is disabled, whatever its other
                // state.
                int nrOfStoppedReceiveLocations = groupInformation.ReceiveLocations.Where(rl => !rl.Enabled).Count();
                // Any ExplorerOM ServiceState other than Started counts, so Stopped, Bound and
                // Unenlisted send ports are all reported as stopped.
                int nrOfStoppedSendPorts = groupInformation.SendPorts.Where(sp => sp.PortStatus != Microsoft.BizTalk.ExplorerOM.ServiceState.Started).Count();
                // Send port groups are judged by their numeric StatusCode, and any nonzero code
                // counts as stopped.
                int nrOfStoppedSendPortGroups = groupInformation.SendPortGroups.Where(spg => spg.StatusCode != 0).Count();
                // Orchestrations follow the same rule as send ports: anything not Started is
                // counted.
                int nrOfStoppedOrchestrations = groupInformation.Orchestrations.Where(o => o.Status != Microsoft.BizTalk.ExplorerOM.ServiceState.Started).Count();
                int nrOfStoppedHosts = groupInformation.ServiceHosts.Where(h => h.IsRunning == false).Count();


                //Suspended instances
                var suspendedInstancesDal = new SuspendedInstancesDataAccess(_settings.MonitorAgentConnectionString);
                // Stays 0 when the database cannot be reached, so the summary shows zero suspended
                // instances instead of failing the whole request.
                long nrOfSuspendedInstances = 0;
                if (suspendedInstancesDal.CanConnect)
                {
                    nrOfSuspendedInstances = suspendedInstancesDal.CountAllActive();
                }

                var collection = new Collection();
                collection.Items = new List<Item>()
                {
                    new Item()
                    {
                        // StoppedRulingItemStyle becomes "danger" only from the stopped receive
                        // location count. Stopped send ports, hosts, groups or orchestrations do
                        // not change it.
                        Data = new
                        {
                            groupName = groupInformation.Name,
                            nrApplications = groupInformation.Applications.Count,
                            nrStoppedReceiveLocations = nrOfStoppedReceiveLocations,
                            nrStoppedSendPorts = nrOfStoppedSendPorts,
                            nrStoppedHosts = nrOfStoppedHosts,
                            StoppedRulingItemStyle = nrOfStoppedReceiveLocations > 0 ? "danger" : "",
                            nrStoppedSendPortGroups = nrOfStoppedSendPortGroups,
                            nrStoppedOrchestrations = nrOfStoppedOrchestrations,
                            nrSuspendedInstances = nrOfSuspendedInstances,
                        }
                    }
                };
                collection.Template = GetTemplate("GroupInformation");

                return this.Response_Ok(collection);
            }
            catch (Exception ex)
            {
                var msg = new ExecutedActionMessage();

                msg.Message = string.Format("Failed to retrieve BizTalk Group information '{0}'.\r\n{1}",
                    resourceName,
                    ex.Message);
                msg.StatusOk = false;

                return this.Response_InternalServerError("500", "Exception", msg.Message);
            }
          
        }

        public ApiCollection DynamicValues(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // These arguments are URL-decoded here directly rather than through
            // StandardUrlEncoded. Null category and application names become empty strings, while
            // resourceName is decoded as given.
            resourceName = PCLWebUtility.WebUtility.UrlDecode(resourceName);
            categoryName = (categoryName == null) ? "" : PCLWebUtility.WebUtility.UrlDecode(categoryName);
            applicationName = (applicationName == null) ? "" : PCLWebUtility.WebUtility.UrlDecode(applicationName);

            // The resulting list depends only on categoryName and the database setting.
            // GetDynamicValues does not read resourceName or applicationName.
            var items = GetDynamicValues(resourceName, categoryName, applicationName, _settings);

            return Response_Ok_WithEtag(CreateCollection_MultipleOk(items));
        }

        /// <summary>
        /// Static, so it sees settings only through the passed ExtendedServiceSettings. It returns
        /// an empty list when the monitor agent database is off or when the category matches
        /// neither case group.
        /// </summary>
        public static List<Action> GetDynamicValues(string resourceName, string categoryName, string applicationName, ExtendedServiceSettings _settings)
        {
            var resourceNameField = new Field { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" };
            var categoryNameField = new Field { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" };
            var applicationNameField = new Field { Name = "applicationName", FieldType = FieldType.String, Description = "Name of the application" };

            var retVal = new List<Action>();

            if (_settings.UseMonitorAgentDatabase)
            {
                // Each case group adds the same single SuspendedInstancesCount action. The
                // orchestration suspended categories have no case here, so they yield an empty
                // list.
                switch (categoryName)
                {
                    case "Suspended instance(s) (not resumable) - Send Port":
                    case "Suspended instance(s) (not resumable) - Receive Port":
                    case "Suspended instance(s) (not resumable)":
                        // LoadDynamicValues later finds the requested resources by this Name, so
                        // the string must stay the same in both places.
                        retVal.Add(new Action()
                        {
                            ActionId = new Guid("2A4923CD-36D3-4AB1-9D30-7D8BFDE8D7CA"),
                            DisplayName = "Number of Suspended instances",
                            Name = "SuspendedInstancesCount",
                            Description = "Get the count of list of suspended messages for selected Resource",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                    case "Suspended instance(s) (resumable) - Send Port":
                    case "Suspended instance(s) (resumable) - Receive Port":
                    case "Suspended instance(s) (resumable)":
                        retVal.Add(new Action()
                        {
                            ActionId = new Guid("2A4923CD-36D3-4AB1-9D30-7D8BFDE8D7CA"),
                            DisplayName = "Number of Suspended instances",
                            Name = "SuspendedInstancesCount",
                            Description = "Get the count of list of suspended messages for selected Resource",
                            Method = "GET",
                            Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                        });
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Answers dynamic-value requests, but only for the SuspendedInstancesCount action.
        /// Resources sent for any other action are collected and then produce no values.
        /// </summary>
        public ApiCollection LoadDynamicValues(string dynamicValueActionJson)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // There is no try block in this method, so an exception from deserializing or from the
            // data access leaves the method unhandled. The JSON is parsed before the database
            // setting is checked.
            var dynamicValueAction = JsonConvert.DeserializeObject<DynamicValueAction>(dynamicValueActionJson);
            var serviceSettings = _settings;

            if (!_settings.UseMonitorAgentDatabase)
            {
                return Response_MonitorAgentDatabase_NotActivated();
            }

            var suspendedInstancesDal = new SuspendedInstancesDataAccess(_settings.MonitorAgentConnectionString);

            // Maps each action name to its resources, merged from three request shapes: plain
            // resources, categories and applications. A resource that arrives through more than
            // one shape is added once for each shape.
            var resourcesByAction = new Dictionary<string, List<ControlResource>>();
            if (dynamicValueAction.Resources != null)
            {
                // Plain resources are kept as sent, with their own CategoryName and
                // ApplicationName.
                foreach (var resource in dynamicValueAction.Resources)
                {
                    if (!resourcesByAction.ContainsKey(resource.Action))
                    {
                        resourcesByAction.Add(resource.Action, new List<ControlResource>());
                    }
                    resourcesByAction[resource.Action].Add(resource);
                }
            }
            if (dynamicValueAction.Categories != null)
            {
                foreach (var category in dynamicValueAction.Categories)
                {
                    if (!resourcesByAction.ContainsKey(category.Action))
                    {
                        resourcesByAction.Add(category.Action, new List<ControlResource>());
                    }
                    // Resources listed under a category take that category's name, and each keeps
                    // its own application name. category.Resources must not be null, because
                    // Select would throw on it.
                    resourcesByAction[category.Action].AddRange(category.Resources.Select(r => new ControlResource
                    {
                        ResourceId = r.ResourceId,
                        ApplicationName = r.ApplicationName,
                        Name = r.Name,
                        CategoryName = category.Name
                    }));
                }
            }
            if (dynamicValueAction.Applications != null)
            {
                foreach (var application in dynamicValueAction.Applications)
                {
                    if (!resourcesByAction.ContainsKey(application.Action))
                    {
                        resourcesByAction.Add(application.Action, new List<ControlResource>());
                    }
                    // Resources listed under an application take that application's name, and each
                    // keeps its own category name.
                    resourcesByAction[application.Action].AddRange(application.Resources.Select(r => new ControlResource
                    {
                        ResourceId = r.ResourceId,
                        ApplicationName = application.Name,
                        Name = r.Name,
                        CategoryName = r.CategoryName
                    }));
                }
            }

            var resources = new List<ResourceResponse>();
            if (resourcesByAction.ContainsKey("SuspendedInstancesCount"))
            {
                // Grouping by category lets each category make a single database query, however
                // many resources it contains.
                var resourcesByCategory = resourcesByAction["SuspendedInstancesCount"].GroupBy(r => r.CategoryName);

                // When the database cannot be reached the loop is skipped, and the response is OK
                // with an empty Resources list.
                if (suspendedInstancesDal.CanConnect)
                {
                    // The branch taken depends on SuspendedInstancesByService. With the flag off,
                    // only the two application-wide categories are answered. With it on, only the
                    // six per-port and per-orchestration categories are answered. Any other
                    // category gets no values, including an application-wide one while the flag is
                    // on.
                    foreach (var resourceByCategory in resourcesByCategory)
                    {
                        // Only the active resumable without per instance details
                        if (_settings.SuspendedInstancesByService == false && resourceByCategory.Key.Equals("Suspended instance(s) (resumable)"))
                        {
                            // The suspended state is passed as a short together with the
                            // per-service flag. The method returns rows carrying an Application
                            // and a Count.
                            var instancesByApplication = suspendedInstancesDal.GroupCountByApplication(
                                (short)SuspendedInstanceStates.Suspended_resumable, 
                                _settings.SuspendedInstancesByService
                                );

                            // Each resource takes the count rows whose Application exactly equals
                            // its own application name. A resource with no matching row gets no
                            // entry at all rather than a zero. Example: resources A (app X) and B
                            // (app Y) with rows X:3 return only A, with the value "3".
                            foreach (var controlResource in resourceByCategory)
                            {
                                foreach (var instanceCount in instancesByApplication)
                                {
                                    if (controlResource.ApplicationName == instanceCount.Application)
                                    {
                                        resources.Add(new ResourceResponse()
                                        {
                                            ResourceId = controlResource.ResourceId,
                                            Value = string.Format("{0}", instanceCount.Count)
                                        });
                                    }
                                }
                            }
                        }
                        
                        // non resumable suspended instances
                        else if (_settings.SuspendedInstancesByService == false && resourceByCategory.Key.Equals("Suspended instance(s) (not resumable)"))
                        {
                            var instancesByApplication = suspendedInstancesDal.GroupCountByApplication(
                                (short)SuspendedInstanceStates.Suspended_not_resumable,
                                _settings.SuspendedInstancesByService
                                );

                            foreach (var controlResource in resourceByCategory)
                            {
                                foreach (var instanceCount in instancesByApplication)
                                {
                                    if (controlResource.ApplicationName == instanceCount.Application)
                                    {
                                        resources.Add(new ResourceResponse()
                                        {
                                            ResourceId = controlResource.ResourceId,
                                            Value = string.Format("{0}", instanceCount.Count)
                                        });
                                    }
                                }
                            }
                        }

                        //per service instances
                        else if (_settings.SuspendedInstancesByService && 
                                (resourceByCategory.Key.Equals("Suspended instance(s) (resumable) - Send Port") || resourceByCategory.Key.Equals("Suspended instance(s) (resumable) - Receive Port") || resourceByCategory.Key.Equals("Suspended instance(s) (resumable) - Orchestration")))
                        {
                            // Per-service categories are also matched on application name only. If
                            // several rows share an application, each resource of that application
                            // gets one entry per row.
                            var instancesByApplication = suspendedInstancesDal.GroupCountByApplication(
                                (short)SuspendedInstanceStates.Suspended_resumable, 
                                _settings.SuspendedInstancesByService
                                );

                            foreach (var controlResource in resourceByCategory)
                            {
                                foreach (var instanceCount in instancesByApplication)
                                {
                                    if (controlResource.ApplicationName == instanceCount.Application)
                                    {
                                        resources.Add(new ResourceResponse()
                                        {
                                            ResourceId = controlResource.ResourceId,
                                            Value = string.Format("{0}", instanceCount.Count)
                                        });
                                    }
                                }
                            }
                        }
                        else if (_settings.SuspendedInstancesByService && 
                                (resourceByCategory.Key.Equals("Suspended instance(s) (not resumable) - Send Port") || resourceByCategory.Key.Equals("Suspended instance(s) (not resumable) - Receive Port") || resourceByCategory.Key.Equals("Suspended instance(s) (not resumable) - Orchestration"))
                                )
                        {
                            // This is the same as the resumable per-service branch, but queried
                            // with the not-resumable state.
                            var instancesByApplication = suspendedInstancesDal.GroupCountByApplication(
                                (short)SuspendedInstanceStates.Suspended_not_resumable, 
                                _settings.SuspendedInstancesByService
                                );

                            foreach (var controlResource in resourceByCategory)
                            {
                                foreach (var instanceCount in instancesByApplication)
                                {
                                    if (controlResource.ApplicationName == instanceCount.Application)
                                    {
                                        resources.Add(new ResourceResponse()
                                        {
                                            ResourceId = controlResource.ResourceId,
                                            Value = string.Format("{0}", instanceCount.Count)
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Entries come out in category-group order, and within each group in the order the
            // resources were collected.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(new DynamicValueResponse()
            {
                Resources = resources
            }));
        }

        private ResourceResponse GetSuspendedInstancesCountResponse(int resourceId, string resourceName, string categoryName, string applicationName)
        {
            var resource = new ResourceResponse() { ResourceId = resourceId };
            return resource;
        }

        /// <summary>
        /// The filter reaches GetMetrics without URL decoding. The default empty filter matches
        /// nothing and yields an empty list.
        /// </summary>
        public ApiCollection Metrics(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            var metrics = GetMetrics(filter);

            return Response_Ok_WithEtag(CreateCollection_MultipleOk(metrics));
        }

        /// <summary>
        /// Returns at most one action, because the first filter that matches ends the if/else
        /// chain.
        /// </summary>
        private static List<Action> GetMetrics(string filter = "")
        {
            var allMetrics = new List<Action>();

            var resourceNameField = new Field { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" };
            var categoryNameField = new Field { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" };
            var applicationNameField = new Field { Name = "applicationName", FieldType = FieldType.String, Description = "Name of the application" };
            var generalFields = new List<Field> { resourceNameField, categoryNameField, applicationNameField };

            // Return appropriate metrics
            // Host instance
            if (Strings.Compare(filter, "Host Instance", true))
            {
                // All three actions share the Name Metrics_Graph, matching the method below whose
                // category branches follow the same three filters. Only ActionId, DisplayName and
                // Description tell the actions apart.
                allMetrics.Add(new Action()
                {
                    ActionId = new Guid("2B4E9D56-1973-487B-92D2-E25D2658CD58"),
                    Name = "Metrics_Graph",
                    DisplayName = "Throttling chart",
                    Description = "Shows a chart of throttling info",
                    Method = "GET",
                    Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                });
            }
            // Health Check
            else if (Strings.Compare(filter, "Health Check", true))
            {
                allMetrics.Add(new Action()
                {
                    ActionId = new Guid("2B4E9D56-0920-487B-92D2-E25D2658CD58"),
                    Name = "Metrics_Graph",
                    DisplayName = "Metrics chart",
                    Description = "Shows a chart of metrics info",
                    Method = "GET",
                    Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                });
            }
            // Suspended instance(s) (resumable)
            else if (Strings.Compare(filter, "Suspended instance(s) (resumable)", true))
            {
                allMetrics.Add(new Action()
                {
                    ActionId = new Guid("358F787F-4F79-4960-BA53-C1E3D994574A"),
                    Name = "Metrics_Graph",
                    DisplayName = "Metrics chart",
                    Description = "Shows a chart of metrics info",
                    Method = "GET",
                    Fields = new List<Field> { resourceNameField, categoryNameField, applicationNameField }
                });
            }

            return allMetrics;
        }

        /// <summary>
        /// Chooses charts by categoryName. An unmatched category returns status "400" through the
        /// internal-server-error helper, and any exception returns a 500.
        /// </summary>
        public ApiCollection Metrics_Graph(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            try
            {
                var collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, "Host Instance", true))
                {
                    string hostName = string.Empty;
                    string platform = string.Empty;

                    if (resourceName != null)
                    {
                        // Host instance resources are named host@platform, so "Host1@Node1" gives
                        // hostName "Host1". Without an '@', hostName stays empty and both chart
                        // titles end in an empty host name.
                        var resNameSplit = resourceName.Split('@');
                        if (resNameSplit != null && resNameSplit.Length > 1)
                        {
                            hostName = resNameSplit[0];
                            platform = resNameSplit[1];
                        }
                    }

                    var items = new List<object>();

                    // Adds two charts, one per throttling state. The state text goes into each
                    // chart's name, and the host name goes into its title.
                    collection.Items.Add(GetChartItem("Message delivery throttling state", hostName));
                    collection.Items.Add(GetChartItem("Message publishing throttling state", hostName));

                    // The template carries only a data list holding one null entry, instead of a
                    // named template from GetTemplate.
                    items.Add(null);

                    collection.Template = new Template()
                    {
                        data = items
                    };

                    return Response_Ok_WithEtag(collection);
                }

                if (Strings.Compare(categoryName, "Health Check", true))
                {
                    // resourceName is compared here with plain Equals, so a null resourceName
                    // throws into the catch. Any other name returns OK with no chart items and no
                    // template set.
                    if (resourceName.Equals("Throttling"))
                    {
                        var items = new List<object>();

                        collection.Items.Add(GetThrottlingChart("Throttling"));

                        items.Add(null);

                        collection.Template = new Template()
                        {
                            data = items
                        };
                    }
                    else if (resourceName.Equals("Suspended Instances"))
                    {
                        var items = new List<object>();

                        // Adds two bar charts named Active and Aggregated. Both offer only the
                        // "today" interval.
                        collection.Items.Add(GetSuspendedInstancesChart("Active"));
                        collection.Items.Add(GetSuspendedInstancesChart("Aggregated"));

                        items.Add(null);

                        collection.Template = new Template()
                        {
                            data = items
                        };
                    }

                    return Response_Ok_WithEtag(collection);
                }

                // Adds the application-wide chart and the per-service chart for the resumable
                // category, both titled with the application name.
                if (Strings.Compare(categoryName, "Suspended instance(s) (resumable)", true))
                {
                    var items = new List<object>();

                    collection.Items.Add(GetInstancesChartItem("Suspended instance(s) (resumable)", applicationName));
                    collection.Items.Add(GetInstancesChartItem("Suspended instance(s) (resumable) - per service", applicationName));

                    items.Add(null);

                    collection.Template = new Template()
                    {
                        data = items
                    };

                    return Response_Ok_WithEtag(collection);
                }

                var msgEx = new ExecutedActionMessage();
                msgEx.Message = string.Format("The Category '{0}'. Did not match any of the Categories that have implemented Edit", categoryName);
                msgEx.StatusOk = false;
                return Response_InternalServerError("400", "Bad Category", msgEx.Message);
            }
            catch (Exception ex)
            {
                var msg = new ExecutedActionMessage();
                msg.Message = string.Format("Failed to Show Log Files '{0}'.\r\n{1}",
                    resourceName,
                    ex.Message);
                msg.StatusOk = false;
                return Response_InternalServerError("500", "Exception", msg.Message);
            }
        }

        /// <summary>
        /// Builds a line chart whose title joins the name and the application, for example
        /// "Suspended instance(s) (resumable) for Sales". It defaults to "this month" and offers
        /// only month intervals.
        /// </summary>
        private Item GetInstancesChartItem(string name, string applicationName)
        {
            var chartItem = new Item()
            {
                Data = new
                {
                    name = name,
                    type = "chart",
                    header = new
                    {
                        icon = "fa-heartbeat",
                        title = string.Format("{0} for {1}", name, applicationName)
                    },
                    settings = new
                    {
                        chartType = "line",
                        defaultInterval = "this month",
                        maxPoints = 10,
                        chart = new
                        {
                            height = "200px"
                        }
                    },
                    availableChart = new List<string>()
                    {
                        "line"
                    },
                    availableInterval = new List<string>()
                    {
                        "last month", "this month"
                    }
                }
            };

            return chartItem;
        }

        /// <summary>
        /// The title uses only the host instance name, while the name argument goes into the name
        /// field that tells the two throttling charts apart.
        /// </summary>
        private Item GetChartItem(string name, string hostInstanceName)
        {
            var chartItem = new Item()
            {
                Data = new
                {
                    name = name,
                    type = "chart",
                    header = new
                    {
                        icon = "fa-heartbeat",
                        title = string.Format("Throttling on host instance {0}", hostInstanceName)
                    },
                    settings = new
                    {
                        chartType = "line",
                        defaultInterval = "past hour",
                        maxPoints = 10,
                        chart = new
                        {
                            height = "200px"
                        }
                    },
                    availableChart = new List<string>()
                    {
                        "line"
                    },
                    availableInterval = new List<string>()
                    {
                        "past 15 min", "past hour", "past day", "past week", "last"
                    }
                }
            };

            return chartItem;
        }

        /// <summary>
        /// Same layout and intervals as GetChartItem, but titled for all host instances and 400px
        /// tall instead of 200px.
        /// </summary>
        private Item GetThrottlingChart(string name)
        {
            var chartItem = new Item()
            {
                Data = new
                {
                    name = name,
                    type = "chart",
                    header = new
                    {
                        icon = "fa-heartbeat",
                        title = string.Format("Throttling on all host instances")
                    },
                    settings = new
                    {
                        chartType = "line",
                        defaultInterval = "past hour",
                        maxPoints = 10,
                        chart = new
                        {
                            height = "400px"
                        }
                    },
                    availableChart = new List<string>()
                    {
                        "line"
                    },
                    availableInterval = new List<string>()
                    {
                        "past 15 min", "past hour", "past day", "past week", "last"
                    }
                }
            };

            return chartItem;
        }

        /// <summary>
        /// The title is fixed, so only the name field, Active or Aggregated from Metrics_Graph,
        /// tells the two charts apart.
        /// </summary>
        private Item GetSuspendedInstancesChart(string name)
        {
            var chartItem = new Item()
            {
                Data = new
                {
                    name = name,
                    type = "chart",
                    header = new
                    {
                        icon = "fa-heartbeat",
                        title = string.Format("Suspended Instances")
                    },
                    settings = new
                    {
                        chartType = "bar",
                        defaultInterval = "today",
                        maxPoints = 10,
                        chart = new
                        {
                            height = "200px"
                        }
                    },
                    availableChart = new List<string>()
                    {
                        "bar"
                    },
                    availableInterval = new List<string>()
                    {
                        "today"
                    }
                }
            };

            return chartItem;
        }
    }
}
