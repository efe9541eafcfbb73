/*
 * Exposes a monitoring agent's message-queue operations as web API endpoints for three queue
 * technologies: ActiveMQ brokers, MSMQ servers and Azure Service Bus namespaces. Most endpoints
 * URL-decode their route arguments and load the JSON settings file through LoadSettings, which
 * migrates it to the latest settings version. They then branch on the category name to a
 * technology-specific helper and wrap the result in a Collection rendered by an embedded HTML
 * template. Source builds and caches the resource tree that the other endpoints later address by
 * category, application and resource name. Configuration and the save paths share a second cache
 * entry, which SaveConfigToFile clears after every write.
 */
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.File;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.ViewModels;
using CYNOVIK.MonitorAgent.MessageQueue.Contracts;
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.Models;
using CYNOVIK.MonitorAgent.MessageQueue.Models.Data;
using CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Actions;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using ActiveMQOption = CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings.ActiveMQOption;
using EvaluationType = CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings.EvaluationType;
using MsmqOption = CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings.MsmqOption;
using ServiceBusOption = CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings.ServiceBusOption;

namespace CYNOVIK.MonitorAgent.MessageQueue
{
    /// <summary>
    /// With a single instance context, WCF routes every request to one ServiceApi object, so
    /// _settings and the static cache keys are shared by all concurrent calls. The category names
    /// compared throughout ("ActiveMQ Queue", "MSMQ Private Queue", "Service Bus Queue" and so on)
    /// are the routing keys for every endpoint, and they are compared case-insensitively except
    /// where noted.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceApi : ServiceApiBase, IMessageQueueContract, IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// Cache key for the RemoteConfiguration built by GetCollectionConfiguration.
        /// SaveConfigToFile removes this entry, so the next Configuration call re-reads the file.
        /// </summary>
        static string _configurationCacheKey = "configurationCacheKey";
        /// <summary>
        /// Cache key for the Source tree. It is added only after a full rebuild, and nothing in
        /// this class removes it, so it lives for _settings.DefaultCacheTime.
        /// </summary>
        static string _sourceCacheKey = "sourceCacheKey";
        /// <summary>
        /// Host-supplied service settings. They are read for DefaultCacheTime when caching, and
        /// SaveConfiguration writes new debug and environment values into them.
        /// </summary>
        private IServiceSettings _settings;

        /// <summary>
        /// Passes the connection and settings to the base class by reference and keeps its own
        /// reference to the settings for caching and for SaveConfiguration.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser,
            ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = settings;
        }

        /// <summary>
        /// Builds the action menu for one category. The filter is compared case-insensitively
        /// against each category name, and every matching block appends its actions. Each action's
        /// Name matches a public endpoint on this class, and Fields lists the route arguments that
        /// endpoint takes. For example, "MSMQ Public Queue" matches two blocks and yields
        /// ActionQueueDetails, ListMessages, Edit and Purge. "MSMQ System Queue" matches only the
        /// second block and yields the last three.
        /// </summary>
        public static List<Action> GetActions(string filter = "")
        {
            var actions = new List<Action>();

            // These Field objects are created once and the same instances go into several actions'
            // Fields lists, so changing one here changes it for every action that uses it.
            var resourceNameField = new Field
            {
                Name = "resourceName",
                FieldType = FieldType.String,
                Description = "Name of the resource"
            };
            var categoryNameField = new Field
            {
                Name = "categoryName",
                FieldType = FieldType.String,
                Description = "Name of the category"
            };
            var applicationNameField = new Field
            {
                Name = "applicationName",
                FieldType = FieldType.String,
                Description = "Name of the application"
            };
            // Only the ActiveMQ and MSMQ ListMessages actions carry this field. ListMessages
            // treats a zero or negative page as page 1.
            var pageOptionalField = new Field
            {
                Name = "page",
                FieldType = FieldType.Integer,
                Description = "Page to show"
            };

            // ActiveMQ queues offer listing and threshold editing only; there is no details or
            // purge action for them.
            if (Strings.Compare(filter, "ActiveMQ Queue", true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("338404AC-46AD-4270-B977-4B70B60EE22B"),
                    Name = "ListMessages",
                    DisplayName = "List Messages",
                    Description = "Shows a list of the messages on the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField,
                        pageOptionalField
                    }
                });

                actions.Add(new Action
                {
                    ActionId = new Guid("C3BA390E-DF0C-4CAB-9102-5F1A8E2FADE7"),
                    Name = "Edit",
                    DisplayName = "Edit",
                    Description = "Edit settings of the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });
            }

            // "Service Bus" is the namespace-level category. Its single action reuses the
            // ActionQueueDetails endpoint, which selects the ServiceBusDetails template for this
            // category.
            if (Strings.Compare(filter, "Service Bus", true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("{9D859B21-6B2F-4BD4-8C79-4F420049E6CD}"),
                    Name = "ActionQueueDetails",
                    DisplayName = "Service Bus Details",
                    Description = "View details for Service Bus",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });
            }

            // Queue-level Service Bus actions. Unlike the ActiveMQ and MSMQ variants, ListMessages
            // here takes no page field, so the endpoint receives page 0 and treats it as page 1.
            if (Strings.Compare(filter, "Service Bus Queue", true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("53E50193-C325-402D-9B42-30BE33861F16"),
                    Name = "Edit",
                    DisplayName = "Edit",
                    Description = "Edit settings of the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });

                actions.Add(new Action
                {
                    ActionId = new Guid("D75BECC6-F996-407C-922F-FEA99CC7588B"),
                    Name = "ListMessages",
                    DisplayName = "List Messages",
                    Description = "Shows a list of the messages on the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });

                actions.Add(new Action
                {
                    ActionId = new Guid("7DEA1151-4DD4-4781-9DAF-21F92BE80B20"),
                    Name = "ActionQueueDetails",
                    DisplayName = "Queue Details",
                    Description = "View details for Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });
            }

            // "MSMQ" is the server-level category. Its Details action is served by the Details
            // endpoint, which calls MSMQHelper.Details for this category.
            if (Strings.Compare(filter, "MSMQ", true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("F09B82CB-E889-481F-9C37-337701819C30"),
                    Name = "Details",
                    DisplayName = "Details",
                    Description = "Shows Message Queuing Details",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });
            }

            // Private and public MSMQ queues get a details action. System queues fall outside this
            // block but share the list, edit and purge actions below.
            if (Strings.Compare(filter, "MSMQ Private Queue", true) || Strings.Compare(filter, "MSMQ Public Queue", true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("F09B82CB-E889-481F-9C37-337701819C30"),
                    Name = "ActionQueueDetails",
                    DisplayName = "Details",
                    Description = "Shows Message Queue Details",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });
            }

            if (Strings.Compare(filter, "MSMQ Private Queue", true) || Strings.Compare(filter, "MSMQ Public Queue", true) ||
                Strings.Compare(filter, "MSMQ System Queue", true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("16A6F3AC-12C3-4C7E-BDEE-5A54E76DBEEE"),
                    Name = "ListMessages",
                    DisplayName = "List Messages",
                    Description = "Shows a list of the messages on the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField,
                        pageOptionalField
                    }
                });

                actions.Add(new Action
                {
                    ActionId = new Guid("C412BC63-6B05-49E3-85CF-3F854FFB82E3"),
                    Name = "Edit",
                    DisplayName = "Edit",
                    Description = "Edit settings of the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });

                // Purge is the only POST action in the menu. It removes every message on the queue
                // through MSMQHelper.Purge.
                actions.Add(new Action
                {
                    ActionId = new Guid("0A642D85-BEF1-4F63-B4E3-FC154584B11A"),
                    Name = "Purge",
                    DisplayName = "Purge",
                    Description = "Removes all messages on the queue",
                    Method = "POST",
                    Fields = new List<Field>
                    {
                        resourceNameField,
                        categoryNameField,
                        applicationNameField
                    }
                });
            }

            return actions;
        }

        /// <summary>
        /// Returns the detail view for a queue or namespace, choosing both the helper and the
        /// template by category. The ActiveMQ branch adds nothing, so that category returns an
        /// empty collection with no template. Any category not listed does the same rather than
        /// returning an error. Exceptions, including a failed settings load, become a 500 response
        /// whose message names the resource.
        /// </summary>
        public ApiCollection ActionQueueDetails(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

                var collection = new Collection();
                collection.Items = new List<Item>();

                var settingsModel = LoadSettings(ReadFromSettingsFile());

                if (Strings.Compare(categoryName, "ActiveMQ Queue", true))
                {
                }
                else if (Strings.Compare(categoryName, "MSMQ Private Queue", true) ||
                         Strings.Compare(categoryName, "MSMQ Public Queue", true))
                {
                    // The MSMQ option is matched by exact, case-sensitive application name. When
                    // none matches, FirstOrDefault hands null to the helper.
                    collection.Items.AddRange(MSMQHelper.ActionQueueDetails(
                        settingsModel.MSMQs.Where(x => x.Name == applicationName).FirstOrDefault(),
                        applicationName, resourceName, categoryName, settingsModel.CultureInfo));

                    collection.Template = GetTemplate("MSMQQueueDetails");
                }
                else if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    // Both Service Bus branches pass the first configured Service Bus option
                    // together with applicationName. The queue and namespace categories differ
                    // only in the template they use.
                    collection.Items.AddRange(ServiceBusHelper.ActionQueueDetails(settingsModel.ServiceBuses.FirstOrDefault(), applicationName,
                        resourceName, categoryName, settingsModel.CultureInfo));

                    collection.Template = GetTemplate("Details");
                }
                else if (Strings.Compare(categoryName, "Service Bus", true))
                {
                    collection.Items.AddRange(ServiceBusHelper.ActionQueueDetails(settingsModel.ServiceBuses.FirstOrDefault(), applicationName,
                        resourceName, categoryName, settingsModel.CultureInfo));

                    collection.Template = GetTemplate("ServiceBusDetails");
                }

                // Response_Ok_WithEtag is used for read-only views like this one, while the action
                // endpoints below reply with plain Response_Ok.
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                var action = new ExecutedActionMessage();
                action.Message = $"Failed to get Details for Queue '{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as ActionQueueDetails but always uses the Details template. For
        /// "MSMQ" it shows server-level details. For "Service Bus Queue" it resolves the option
        /// from applicationName through GetServiceBusQueueOption instead of taking the first
        /// option.
        /// </summary>
        public ApiCollection Details(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

                var collection = new Collection { Items = new List<Item>() };

                var settingsModel = LoadSettings(ReadFromSettingsFile());

                if (Strings.Compare(categoryName, "MSMQ", true))
                {
                    collection.Items.AddRange(MSMQHelper.Details(
                        settingsModel.MSMQs.Where(x => x.Name == applicationName).FirstOrDefault(),
                        applicationName, resourceName, categoryName, settingsModel.CultureInfo));
                }
                else if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    collection.Items.AddRange(ServiceBusHelper.ActionQueueDetails(ServiceBusHelper.GetServiceBusQueueOption(settingsModel.ServiceBuses, applicationName), applicationName,
                        resourceName, categoryName, settingsModel.CultureInfo));
                }

                // The template is set even when no branch matched, so an unknown category renders
                // the Details template over an empty item list.
                collection.Template = GetTemplate("Details");

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                var action = new ExecutedActionMessage();
                action.Message = $"Failed to get Details for Queue '{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action.Message);
            }
        }

        /// <summary>
        /// Returns an error response on the first failed check, or null when every check passes, so
        /// callers test the result for null before doing any work. The decoded names exist only
        /// inside this method and are used only for the checks. Argument checks run before
        /// authentication, so a missing argument produces a bad-request response even for an
        /// unauthenticated caller. A null applicationName is turned into "" first and therefore
        /// fails the application check.
        /// </summary>
        private ApiCollection ValidateArgsAndConnection(string resourceName, string categoryName, string applicationName)
        {
            resourceName = WebUtility.UrlDecode(resourceName);
            categoryName = WebUtility.UrlDecode(categoryName);
            applicationName = applicationName == null ? "" : WebUtility.UrlDecode(applicationName);

            if (string.IsNullOrEmpty(resourceName))
            {
                return Response_BadRequest("-1", "Argument for 'resourceName' is missing.",
                    $"The name of the resource must be provided.");
            }

            if (string.IsNullOrEmpty(categoryName))
            {
                return Response_BadRequest("-1", "Argument for 'categoryName' is missing.",
                    $"The name of the category must be provided.");
            }

            if (string.IsNullOrEmpty(applicationName) && !string.IsNullOrEmpty(categoryName))
            {
                return Response_BadRequest("-1", "Argument for 'applicationName' is missing.",
                    $"The name of the application must be provided.");
            }

            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            return null;
        }

        /// <summary>
        /// Purges a queue through MSMQHelper whatever the category, after ValidateArgsAndConnection
        /// has passed. The outcome always comes back as an OK response. StatusOk and Message tell
        /// success from failure, and the template follows them.
        /// </summary>
        public ApiCollection Purge(string resourceName, string categoryName, string applicationName)
        {
            var err = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            // A non-null result is already a complete error response and is returned as is.
            if (err != null)
            {
                return err;
            }

            // A fresh id per call lets the start, timing and error log entries of one purge be
            // matched up in the log.
            var corrationId = Guid.NewGuid();

            this.LogInformation(
                $"CorrelationId: {corrationId}, Purge MSMQ queue '{resourceName}' of Category '{categoryName}' on server (Application) '{applicationName}'.");

            var applicationStopWatch = new Stopwatch();
            applicationStopWatch.Start();

            var action = new ExecutedActionMessage();

            try
            {
                MSMQHelper.Purge(applicationName, resourceName);

                action.Message = $"Successfully purged queue '{resourceName}'";
                action.StatusOk = true;

                this.LogDebug(
                    $"CorrelationId: {corrationId}, Time to Execute {applicationStopWatch.Elapsed.TotalMilliseconds} ms");
            }
            catch (Exception ex)
            {
                action.Message = $"Action failed for resource '{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;

                this.LogError(
                    $"CorrelationId: {corrationId}, {action.Message}, Time to Execute {applicationStopWatch.Elapsed.TotalMilliseconds} ms",
                    ex);
            }


            applicationStopWatch.Stop();

            var collection = new Collection();
            collection.Items = new List<Item>();
            collection.Items.Add(new Item { Data = action });

            // A failure still returns OK at the HTTP level. The Exception template and StatusOk
            // false are what show the error to the user.
            if (action.StatusOk)
            {
                collection.Template = GetTemplate("ExecuteAction");
            }
            else
            {
                collection.Template = GetTemplate("Exception");
            }

            return Response_Ok(collection);
        }

        /// <summary>
        /// Creates or updates the per-queue threshold override for ActiveMQ or MSMQ, then writes
        /// the whole settings file back. Empty time spans are normalised to zero before parsing,
        /// and any parse failure is caught and returned as a 500 response. Queue names are matched
        /// case-sensitively, so "Orders" and "orders" produce two separate overrides. Unknown
        /// categories return an error carrying code "400". "Service Bus Queue" returns OK without
        /// saving; that category has its own endpoint, SaveServiceBusQueue.
        /// </summary>
        public ApiCollection SaveSpecificQueue(string resourceName, string categoryName, string applicationName,
            string description,
            EvaluationType evaluationType,
            string warningTimeSpan, string errorTimeSpan, int warningLimit, int errorLimit, int warningQuota,
            int errorQuota)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            description = UrlEncodedToString(description);

            // Example: a null or blank warning time span becomes "0.00:00:00", which
            // TimeSpan.Parse reads as zero days, hours, minutes and seconds.
            warningTimeSpan = UrlEncodedToTimeSpan(warningTimeSpan);

            errorTimeSpan = UrlEncodedToTimeSpan(errorTimeSpan);

            try
            {
                var collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, "ActiveMQ Queue", true))
                {
                    var settingsModel = LoadSettings(ReadFromSettingsFile());

                    // ActiveMQ overrides store only the description, time spans and limits. The
                    // quota and evaluation type arguments are not used on this path.
                    var activeMqOption = settingsModel.GetActiveMQOption(applicationName);
                    if (activeMqOption != null)
                    {
                        // If a matching override exists, it is edited in place and the file is
                        // saved. Otherwise a new override is appended.
                        var specificQueue = activeMqOption.SpecificQueues.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);

                        if (specificQueue != null)
                        {
                            specificQueue.Description = description;
                            specificQueue.WarningTimeSpan = TimeSpan.Parse(warningTimeSpan);
                            specificQueue.ErrorTimeSpan = TimeSpan.Parse(errorTimeSpan);
                            specificQueue.WarningLimit = warningLimit;
                            specificQueue.ErrorLimit = errorLimit;
                            SaveConfigToFile(settingsModel);
                        }
                        else
                        {
                            activeMqOption.SpecificQueues.Add(new SpecificQueue
                            {
                                Name = resourceName,
                                Description = description,
                                WarningTimeSpan = TimeSpan.Parse(warningTimeSpan),
                                ErrorTimeSpan = TimeSpan.Parse(errorTimeSpan),
                                WarningLimit = warningLimit,
                                ErrorLimit = errorLimit
                            });

                            // New entries are re-sorted by name so the file keeps its overrides in
                            // name order. An updated entry keeps its position.
                            activeMqOption.SpecificQueues = activeMqOption.SpecificQueues.OrderBy(sq => sq.Name).ToList();

                            SaveConfigToFile(settingsModel);
                        }

                        var action = new ExecutedActionMessage { StatusOk = true };
                        collection.Items.Add(new Item { Data = action });

                        return Response_Ok(collection);
                    }

                    // Reached when no broker carries applicationName. The response uses code "400"
                    // but goes through Response_InternalServerError.
                    var action1 = new ExecutedActionMessage();
                    action1.Message = $"Could not find broker named '{applicationName}'.";
                    action1.StatusOk = false;
                    return Response_InternalServerError("400", "Bad Category", action1.Message);
                }

                if (Strings.Compare(categoryName, "MSMQ Private Queue", true) ||
                    Strings.Compare(categoryName, "MSMQ Public Queue", true) ||
                    Strings.Compare(categoryName, "MSMQ System Queue", true))
                {
                    var settingsModel = LoadSettings(ReadFromSettingsFile());

                    // MSMQ options are found here by exact application name, whereas ActiveMQ goes
                    // through GetActiveMQOption. MSMQ overrides also store quotas and the
                    // evaluation type.
                    var msmqOption = settingsModel.MSMQs.FirstOrDefault(q => q.Name == applicationName);
                    if (msmqOption != null)
                    {
                        var specificQueue1 = msmqOption.SpecificQueues.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);

                        if (specificQueue1 != null)
                        {
                            specificQueue1.Description = description;
                            specificQueue1.WarningTimeSpan = TimeSpan.Parse(warningTimeSpan);
                            specificQueue1.ErrorTimeSpan = TimeSpan.Parse(errorTimeSpan);
                            specificQueue1.WarningLimit = warningLimit;
                            specificQueue1.ErrorLimit = errorLimit;
                            specificQueue1.WarningQuota = warningQuota;
                            specificQueue1.ErrorQuota = errorQuota;
                            specificQueue1.EvaluationType = evaluationType;
                            SaveConfigToFile(settingsModel);
                        }
                        else
                        {
                            msmqOption.SpecificQueues.Add(new SpecificQueue
                            {
                                Name = resourceName,
                                Description = description,
                                WarningTimeSpan = TimeSpan.Parse(warningTimeSpan),
                                ErrorTimeSpan = TimeSpan.Parse(errorTimeSpan),
                                WarningLimit = warningLimit,
                                ErrorLimit = errorLimit,
                                WarningQuota = warningQuota,
                                ErrorQuota = errorQuota,
                                EvaluationType = evaluationType
                            });

                            msmqOption.SpecificQueues =
                                msmqOption.SpecificQueues.OrderBy(sq => sq.Name).ToList();

                            SaveConfigToFile(settingsModel);
                        }

                        var action = new ExecutedActionMessage { StatusOk = true };
                        collection.Items.Add(new Item { Data = action });

                        return Response_Ok(collection);
                    }

                    var action1 = new ExecutedActionMessage();
                    action1.Message = $"Could not find MSMQ Broker named '{applicationName}'.";
                    action1.StatusOk = false;
                    return Response_InternalServerError("400", "Bad Category", action1.Message);
                }

                if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    return Response_Ok(collection);
                }


                // Any category not handled above ends here, inside the try, so it returns an error
                // response rather than throwing.
                var action3 = new ExecutedActionMessage();
                action3.Message =
                    $"The Category '{categoryName}' did not match any of the Categories that have implemented Edit Queue Thresholds";

                action3.StatusOk = false;
                return Response_InternalServerError("400", "Bad Category", action3.Message);
            }
            catch (Exception ex)
            {
                var action2 = new ExecutedActionMessage();
                action2.Message = $"Failed to save '{categoryName}' configuration '{resourceName}'.\r\n{ex.Message}";
                action2.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action2.Message);
            }
        }

        /// <summary>
        /// Creates or updates a Service Bus queue override. applicationName is the path that Source
        /// builds, "subscription/resourceGroup/namespace", so parts[1] is the resource group and
        /// parts[2] the namespace. A name with fewer than three segments throws, and the catch
        /// turns that into a 500 response. An override is identified by queue name plus namespace,
        /// both compared case-sensitively. The option that gets changed is the first one whose
        /// subscription id matches subscriptionId case-insensitively and whose resource groups
        /// include parts[1].
        /// </summary>
        public ApiCollection SaveServiceBusQueue(string resourceName, string categoryName, string applicationName, string description,
            EvaluationType evaluationType,
            string warningTimeSpan, string errorTimeSpan, int warningLimit, int errorLimit, int warningQuota,
            int errorQuota, string subscriptionId)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            description = UrlEncodedToString(description);

            warningTimeSpan = UrlEncodedToTimeSpan(warningTimeSpan);

            errorTimeSpan = UrlEncodedToTimeSpan(errorTimeSpan);

            subscriptionId = UrlEncodedToString(subscriptionId);

            try
            {
                var collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    var settingsModel = LoadSettings(ReadFromSettingsFile());

                    // Example: "Prod/rg-queues/ns1" splits into ["Prod", "rg-queues", "ns1"]. The
                    // resource group "rg-queues" selects the option, and "ns1" is stored as
                    // ServiceBusName.
                    var parts = applicationName.Split('/');
                    var serviceBusOption = ServiceBusHelper.GetServiceBusQueueOption(settingsModel.ServiceBuses, applicationName);

                    // This lookup only decides between update and insert. The edit itself is made
                    // through the option matched below by subscription and resource group.
                    var specificServiceBusQueue =
                        serviceBusOption.SpecificQueues.FirstOrDefault(
                            q => string.Compare(q.QueueName, resourceName, false) == 0
                                 && string.Compare(q.ServiceBusName, parts[2], false) == 0);

                    if (specificServiceBusQueue != null)
                    {
                        foreach (var so in settingsModel.ServiceBuses)
                        {
                            if (Strings.Compare(so.SubscriptionId, subscriptionId, true) && so.ResourceGroups.Any(rg => rg.Name == parts[1]))
                            {
                                // The entry is selected by reference, so it is the object found
                                // above only when both lookups resolve to the same
                                // ServiceBusOption.
                                foreach (var specificQueue in so.SpecificQueues.Where(q => q == specificServiceBusQueue))
                                {
                                    specificQueue.Description = description;
                                    specificQueue.WarningTimeSpan = TimeSpan.Parse(warningTimeSpan);
                                    specificQueue.ErrorTimeSpan = TimeSpan.Parse(errorTimeSpan);
                                    specificQueue.WarningLimit = warningLimit;
                                    specificQueue.ErrorLimit = errorLimit;
                                    specificQueue.WarningQuota = warningQuota;
                                    specificQueue.ErrorQuota = errorQuota;
                                    specificQueue.EvaluationType = evaluationType;
                                }

                                SaveConfigToFile(settingsModel);

                                break;
                            }
                        }
                    }
                    else
                    {
                        // For an insert, the new override goes into the first option matching the
                        // subscription id and resource group, and the loop stops after that save.
                        foreach (var so in settingsModel.ServiceBuses)
                        {
                            if (Strings.Compare(so.SubscriptionId, subscriptionId, true) && so.ResourceGroups.Any(rg => rg.Name == parts[1]))
                            {
                                so.SpecificQueues.Add(new SpecificServiceBusQueues
                                {
                                    QueueName = resourceName,
                                    ServiceBusName = parts[2],
                                    Description = description,
                                    WarningTimeSpan = TimeSpan.Parse(warningTimeSpan),
                                    ErrorTimeSpan = TimeSpan.Parse(errorTimeSpan),
                                    WarningLimit = warningLimit,
                                    ErrorLimit = errorLimit,
                                    WarningQuota = warningQuota,
                                    ErrorQuota = errorQuota,
                                    EvaluationType = evaluationType
                                });

                                // Example: entries (nsB, q1), (nsA, q2), (nsA, q1) are re-ordered
                                // to (nsA, q1), (nsA, q2), (nsB, q1).
                                so.SpecificQueues = so.SpecificQueues.OrderBy(sq => sq.ServiceBusName).ThenBy(sq => sq.QueueName).ToList();

                                SaveConfigToFile(settingsModel);

                                break;
                            }
                        }
                    }

                    // Success is reported once the category matched, whichever of the branches
                    // above ran.
                    var action = new ExecutedActionMessage { StatusOk = true };
                    collection.Items.Add(new Item { Data = action });

                    return Response_Ok(collection);
                }

                var action1 = new ExecutedActionMessage();
                action1.Message =
                    $"The Category '{categoryName}'. Did not match any of the Categories that have implemented Edit Queue Thresholds";

                action1.StatusOk = false;
                return Response_InternalServerError("400", "Bad Category", action1.Message);
            }
            catch (Exception ex)
            {
                var action2 = new ExecutedActionMessage();
                action2.Message = $"Failed to Save Service Bus Configuration '{resourceName}'.\r\n{ex.Message}";
                action2.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action2.Message);
            }
        }

        /// <summary>
        /// Posts a message to an MSMQ private queue. data is JSON deserialized into
        /// MSMQPostMessage, and only that object reaches the helper; the route names serve just to
        /// select the category. Other categories get an error carrying code "400".
        /// </summary>
        public ApiCollection PostMessage(string resourceName, string categoryName, string applicationName, string data)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            var msmqPostMessage = JsonConvert.DeserializeObject<MSMQPostMessage>(data);

            try
            {
                var collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, "MSMQ Private Queue", true))
                {
                    MSMQHelper.ActionPostMessage(msmqPostMessage);
                    var action = new ExecutedActionMessage { StatusOk = true };
                    action.Message = $"Successfully posted message to queue";
                    collection.Items.Add(new Item { Data = action });
                    return Response_Ok(collection);
                }

                var action1 = new ExecutedActionMessage();
                action1.Message =
                    $"The Category '{categoryName}'. Did not match any of the Categories that have implemented Post Message";

                action1.StatusOk = false;
                return Response_InternalServerError("400", "Bad Category", action1.Message);
            }
            catch (Exception ex)
            {
                var action2 = new ExecutedActionMessage();
                action2.Message = $"Failed to Post Message to queue '{resourceName}'.\r\n{ex.Message}";
                action2.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action2.Message);
            }
        }


        /// <summary>
        /// Decodes the three route names in place. A null name becomes "" through
        /// UrlEncodedToString, so later comparisons and splits receive non-null strings.
        /// </summary>
        private void StandardUrlEncoded(ref string resourceName, ref string categoryName, ref string applicationName)
        {
            resourceName = UrlEncodedToString(resourceName);
            categoryName = UrlEncodedToString(categoryName);
            applicationName = UrlEncodedToString(applicationName);
        }


        /// <summary>
        /// Dispatches to the edit-form builder for the category. Each builder reloads the settings
        /// itself, then fills and returns the collection it is given. Exceptions thrown by the
        /// builders are turned into a 500 response naming the resource.
        /// </summary>
        public ApiCollection Edit(string resourceName, string categoryName, string applicationName)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            try
            {
                var collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, "ActiveMQ Queue", true))
                {
                    return EditActiveMQ(resourceName, applicationName, collection);
                }

                if (Strings.Compare(categoryName, "MSMQ Private Queue", true) ||
                    Strings.Compare(categoryName, "MSMQ Public Queue", true) ||
                    Strings.Compare(categoryName, "MSMQ System Queue", true))
                {
                    return EditMSMQQueue(resourceName, applicationName, collection);
                }

                if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    return EditServiceBus(resourceName, applicationName, collection);
                }

                var action = new ExecutedActionMessage();
                action.Message =
                    $"The Category '{categoryName}'. Did not match any of the Categories that have implemented Edit thresholds";
                action.StatusOk = false;
                return Response_InternalServerError("400", "Bad Category", action.Message);
            }
            catch (Exception ex)
            {
                var action = new ExecutedActionMessage();
                action.Message = $"Failed to Edit Queue settings for '{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action.Message);
            }
        }

        /// <summary>
        /// Builds the Service Bus edit form. For every configured option it signs in to Azure with
        /// that option's tenant and client credentials and lists the subscriptions. When a
        /// subscription's display name equals the first segment of applicationName, it resolves the
        /// queue option and any override for this queue. The override wins when present; otherwise
        /// the option's defaults are shown, and useDefault says which. Queue length is sent in
        /// megabytes: SizeInBytes 5,242,880 gives 5,242,880 / 1024 / 1024 = 5.
        /// </summary>
        private ApiCollection EditServiceBus(string resourceName, string applicationName, Collection collection)
        {
            var settings = LoadSettings(ReadFromSettingsFile());
            ServiceBusOption serviceBusOption = null;
            SpecificServiceBusQueues specificServiceBusQueue = null;

            string subscriptionName = string.Empty;
            string resourceGroup = string.Empty;
            string subscriptionId = string.Empty;

            foreach (ServiceBusOption cso in settings.ServiceBuses)
            {
                var parts = applicationName.Split('/');
                var connectionManager = new AzureConnectionManager(cso.TenantId, cso.ClientId, cso.ClientSecret);
                var subscriptionManager = new SubscriptionsManager(ref connectionManager);
                var subscriptions = subscriptionManager.GetSubscriptions();
                var exists = subscriptions.FirstOrDefault(t => t.displayName == parts[0]);
                if (exists != null)
                {
                    serviceBusOption = ServiceBusHelper.GetServiceBusQueueOption(settings.ServiceBuses, applicationName);

                    // A null option means applicationName does not resolve to any configured
                    // Service Bus. The ArgumentException reaches the catch in Edit and becomes a
                    // 500 response naming the resource.
                    if (serviceBusOption == null)
                    {
                        throw new ArgumentException(
                            string.Format(
                                "Failed to match Resource '{0}' with current configuration.",
                                resourceName));
                    }

                    specificServiceBusQueue =
                        serviceBusOption.SpecificQueues.FirstOrDefault(
                            q => string.Compare(q.QueueName, resourceName, false) == 0
                                 && string.Compare(q.ServiceBusName, parts[2], false) == 0);
                    subscriptionId = serviceBusOption.SubscriptionId;
                    subscriptionName = exists.displayName;
                    resourceGroup = parts[2];
                }
            }

            // The live queue description is read through the first configured option's connection,
            // using the full application path and the queue name.
            var queueDesc = ServiceBusHelper.GetQueueDescription(settings.ServiceBuses.FirstOrDefault(), applicationName, resourceName, settings.CultureInfo);

            // Both ServiceBusOption and SpecificServiceBusQueues are assignable to QuotaTimeLimit,
            // so the form reads the same threshold fields from whichever one applies.
            QuotaTimeLimit timeLimit = serviceBusOption;
            var useDefault = true;
            var desc = string.Empty;
            if (specificServiceBusQueue != null)
            {
                useDefault = false;
                timeLimit = specificServiceBusQueue;
                desc = specificServiceBusQueue.Description;
            }

            // This anonymous object is the template model. common holds namespace-level values and
            // individual holds the per-queue thresholds. evaluationType is sent as an integer so
            // it matches the value fields in evaluationTypes.
            collection.Items.Add(new Item
            {
                Data = new
                {
                    useDefault,
                    common = new
                    {
                        serviceBusOption.Name,
                        resourceGroups = serviceBusOption.ResourceGroups,
                        subscriptionName,
                        resourceGroup,
                        subscriptionId,
                        queueLength = queueDesc?.SizeInBytes / 1024f / 1024f,
                        queueMaxSize = queueDesc.MaxSizeInMegabytes
                    },
                    individual = new
                    {
                        resourceName,
                        desc,
                        warningTimeSpan = timeLimit.WarningTimeSpan,
                        errorTimeSpan = timeLimit.ErrorTimeSpan,
                        warningLimit = timeLimit.WarningLimit,
                        errorLimit = timeLimit.ErrorLimit,
                        warningQuota = timeLimit.WarningQuota,
                        errorQuota = timeLimit.ErrorQuota,
                        evaluationTypes = GetEvaluationTypes(new List<EvaluationType>
                        {
                            EvaluationType.Time,
                            EvaluationType.Quota,
                            EvaluationType.Quota_and_Time,
                            EvaluationType.Quota_or_Time
                        }, timeLimit.EvaluationType),
                        evaluationType = (int)timeLimit.EvaluationType
                    }
                }
            });

            collection.Template = GetTemplate("ServiceBusEdit");

            var result = Response_Ok_WithEtag(collection);
            return result;
        }

        /// <summary>
        /// Turns enum values into select options for the templates. Each option carries its integer
        /// value, and "selected" marks the one equal to the current type. Example: with current
        /// type Quota, the list Time, Quota, Quota_and_Time, Quota_or_Time gives selected values
        /// "", "selected", "", "". title is always empty.
        /// </summary>
        private List<object> GetEvaluationTypes(List<EvaluationType> evaluationTypes, EvaluationType evaluationType)
        {
            var result = new List<object>();
            evaluationTypes.ForEach(e => result.Add(new
            {
                displayName = GetDisplayValues(e),
                value = (int)e,
                title = "",
                selected = evaluationType == e ? "selected" : ""
            }));
            return result;
        }

        /// <summary>
        /// Quota_or_Time is shown as "Comes First". Every other value uses its enum name, for
        /// example "Quota_and_Time".
        /// </summary>
        private static string GetDisplayValues(EvaluationType e)
        {
            if (e == EvaluationType.Quota_or_Time)
            {
                return "Comes First";
            }

            return e.ToString();
        }

        /// <summary>
        /// Builds the ActiveMQ edit form from the option returned by GetActiveMQOption. Only time
        /// spans and limits appear, because the fallback is a TimeLimit rather than a
        /// QuotaTimeLimit; this matches SaveSpecificQueue storing no quotas for ActiveMQ.
        /// </summary>
        private ApiCollection EditActiveMQ(string resourceName, string applicationName, Collection collection)
        {
            var settingsModel = LoadSettings(ReadFromSettingsFile());

            var activeMqOption = settingsModel.GetActiveMQOption(applicationName);

            // Case-sensitive name match, the same rule SaveSpecificQueue uses, so the form shows
            // the override that the save endpoint would update.
            var specificQueue = activeMqOption.SpecificQueues.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);

            TimeLimit timeLimit = activeMqOption;
            var useDefault = true;
            var desc = string.Empty;
            if (specificQueue != null)
            {
                useDefault = false;
                timeLimit = specificQueue;
                desc = specificQueue.Description;
            }

            collection.Items.Add(new Item
            {
                Data = new
                {
                    useDefault,
                    common = new
                    {
                        activeMqOption.Name,
                        activeMqOption.ConnectionString,
                    },
                    individual = new
                    {
                        resourceName,
                        desc,
                        warningTimeSpan = timeLimit.WarningTimeSpan,
                        errorTimeSpan = timeLimit.ErrorTimeSpan,
                        warningLimit = timeLimit.WarningLimit,
                        errorLimit = timeLimit.ErrorLimit,
                    }
                }
            });

            collection.Template = GetTemplate("ActiveMqEdit");

            var result = Response_Ok_WithEtag(collection);
            return result;
        }

        /// <summary>
        /// Builds the MSMQ edit form with the same structure as the Service Bus one, including
        /// quotas and evaluation types. The option is found by exact application name, and common
        /// shows its name and connection string.
        /// </summary>
        private ApiCollection EditMSMQQueue(string resourceName, string applicationName, Collection collection)
        {
            var settingsModel = LoadSettings(ReadFromSettingsFile());

            var msmqOption = settingsModel.MSMQs.FirstOrDefault(q => q.Name == applicationName);
            var specificQueue = msmqOption.SpecificQueues.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);

            QuotaTimeLimit timeLimit = msmqOption;
            var useDefault = true;
            var desc = string.Empty;
            if (specificQueue != null)
            {
                useDefault = false;
                timeLimit = specificQueue;
                desc = specificQueue.Description;
            }

            collection.Items.Add(new Item
            {
                Data = new
                {
                    useDefault,
                    common = new
                    {
                        msmqOption.Name,
                        msmqOption.ConnectionString,
                    },
                    individual = new
                    {
                        resourceName,
                        desc,
                        warningTimeSpan = timeLimit.WarningTimeSpan,
                        errorTimeSpan = timeLimit.ErrorTimeSpan,
                        warningLimit = timeLimit.WarningLimit,
                        errorLimit = timeLimit.ErrorLimit,
                        warningQuota = timeLimit.WarningQuota,
                        errorQuota = timeLimit.ErrorQuota,
                        evaluationTypes = GetEvaluationTypes(new List<EvaluationType>
                        {
                            EvaluationType.Time,
                            EvaluationType.Quota,
                            EvaluationType.Quota_and_Time,
                            EvaluationType.Quota_or_Time
                        }, timeLimit.EvaluationType),
                        evaluationType = (int)timeLimit.EvaluationType
                    }
                }
            });

            collection.Template = GetTemplate("MSMQEdit");

            var result = Response_Ok_WithEtag(collection);
            return result;
        }


        /// <summary>
        /// Returns one page of messages, using the category's helper and the matching list
        /// template, with a fixed page size of 25 passed to every helper. Each branch loads the
        /// settings itself, so an unknown category returns its "400"-coded error without reading
        /// the file.
        /// </summary>
        public ApiCollection ListMessages(string resourceName, string categoryName, string applicationName, int page)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            try
            {
                // Example: page 0 or -3 is raised to 1. The Service Bus ListMessages action
                // supplies no page at all, so its calls always start here at 0.
                if (page <= 0)
                {
                    page = 1;
                }

                var collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, "ActiveMQ Queue", true))
                {
                    var settingsModel = LoadSettings(ReadFromSettingsFile());
                    collection.Items.Add(new Item
                    {
                        Data = ActiveMQHelper.ActionListMessages(
                            settingsModel,
                            resourceName,
                            applicationName,
                            25, page)
                    });
                    collection.Template = GetTemplate("ActiveMqListMessages");
                    return Response_Ok_WithEtag(collection);
                }

                if (Strings.Compare(categoryName, "MSMQ Private Queue", true) ||
                    Strings.Compare(categoryName, "MSMQ Public Queue", true) ||
                    Strings.Compare(categoryName, "MSMQ System Queue", true))
                {
                    var settingsModel = LoadSettings(ReadFromSettingsFile());
                    collection.Items.Add(new Item
                    {
                        Data = MSMQHelper.ActionListMessages(settingsModel.MSMQs.FirstOrDefault(l => l.Name == applicationName),
                            settingsModel.CultureInfo, resourceName, applicationName, 25, page)
                    });

                    collection.Template = GetTemplate("MSMQListMessages");
                    return Response_Ok_WithEtag(collection);
                }

                if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    var settingsModel = LoadSettings(ReadFromSettingsFile());
                    collection.Items.Add(new Item
                    {
                        Data = ServiceBusHelper.ActionListMessages(settingsModel.ServiceBuses,
                            resourceName, applicationName, 25, page, settingsModel.CultureInfo)
                    });

                    collection.Template = GetTemplate("ServiceBusListMessages");
                    return Response_Ok_WithEtag(collection);
                }

                // Reached only when no category branch returned. Exceptions from the helpers go to
                // the catch instead and produce a 500 response.
                var action = new ExecutedActionMessage();
                action.Message =
                    $"The Category '{categoryName}'. Did not match any of the Categories that have implemented ListMessages";

                action.StatusOk = false;
                return Response_InternalServerError("400", "Bad Category", action.Message);
            }
            catch (Exception ex)
            {
                var action = new ExecutedActionMessage();
                action.Message = $"Failed to list messages in queue: '{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;
                return Response_InternalServerError("500", "Exception", action.Message);
            }
        }

        /// <summary>
        /// Deletes one Service Bus message by identifier; every other category reports "Not
        /// implemented". Like Purge, the response is always OK, StatusOk carries the outcome, and
        /// the ExecuteAction template shows it.
        /// </summary>
        public ApiCollection DeleteMessage(string resourceName, string categoryName, string applicationName, string identifier)
        {
            var action = new ExecutedActionMessage();

            try
            {
                StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

                var settingsModel = LoadSettings(ReadFromSettingsFile());

                if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    // parts[2] is the namespace segment of the application path. DownloadMessage
                    // calls the same helper with true as its last argument; this call passes
                    // false.
                    var parts = applicationName.Split(new char[] { '/' });
                    var serviceBusOption = ServiceBusHelper.GetServiceBusQueueOption(settingsModel.ServiceBuses, applicationName);
                    ServiceBusHelper.GetQueueMessagesOnQueue(serviceBusOption, resourceName, parts[2], identifier, false);
                    action.StatusOk = true;
                    action.Message = $"Deleted message '{identifier}'";
                }
                else
                {
                    action.Message = $"Not implemented. Failed to find Delete operation for category '{categoryName}'.";
                    action.StatusOk = false;
                }
            }
            catch (Exception ex)
            {
                action.Message = $"Delete Message '{identifier}' failed on queue'{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;
            }

            var collection = new Collection();
            collection.Items = new List<Item>();
            collection.Items.Add(new Item { Data = action });
            collection.Template = GetTemplate("ExecuteAction");

            return Response_Ok(collection);
        }

        /// <summary>
        /// Deletes several MSMQ messages. data is a JSON array of URL-encoded message identifiers,
        /// and each one is decoded before use. Deletion runs in order and stops at the first
        /// failure, leaving earlier deletions in place. Example: ["a","b"] that both succeed
        /// produce "Deleted '2' message(s)".
        /// </summary>
        public ApiCollection DeleteMessages(string resourceName, string categoryName, string applicationName, string data)
        {
            var action = new ExecutedActionMessage();

            try
            {
                StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

                var settingsModel = LoadSettings(ReadFromSettingsFile());

                if (Strings.Compare(categoryName, "MSMQ Private Queue", true) || Strings.Compare(categoryName, "MSMQ Public Queue", true) || Strings.Compare(categoryName, "MSMQ System Queue"))
                {
                    // The identifiers are decoded individually below because they arrive
                    // URL-encoded inside the already decoded JSON body.
                    var identifiers = JsonConvert.DeserializeObject<List<string>>(data);

                    foreach (var identifier in identifiers)
                    {
                        MSMQHelper.DeleteMessageFromQueue(applicationName, resourceName, false, UrlEncodedToString(identifier));
                    }

                    action.StatusOk = true;
                    action.Message = $"Deleted '{identifiers?.Count ?? 0}' message(s)";
                }
                else
                {
                    action.Message = $"Not implemented. Failed to find Delete operation for category '{categoryName}'.";
                    action.StatusOk = false;
                }
            }
            catch (Exception ex)
            {
                action.Message = $"Failed to delete 1 or more messages from queue'{resourceName}'.\r\n{ex.Message}";
                action.StatusOk = false;
            }

            var collection = new Collection();
            collection.Items = new List<Item>();
            collection.Items.Add(new Item { Data = action });
            collection.Template = GetTemplate("ExecuteAction");

            return Response_Ok(collection);
        }

        /// <summary>
        /// Downloads one message, or all messages as a zip when the identifier inside the request
        /// is empty. The identifier argument is URL-encoded JSON for DownloadProperties, carrying
        /// the message id, the encoding and the formatter name. Backslashes are doubled before
        /// decoding so that a literal backslash, as in a\b, survives JSON parsing as a\b instead of
        /// starting an escape sequence. A failure after parsing becomes a Response_Exception that
        /// names the decoded id.
        /// </summary>
        public ApiCollection DownloadMessage(string resourceName, string categoryName, string applicationName, string identifier)
        {
            identifier = identifier.Replace("\\", "\\\\");

            var properties = JsonConvert.DeserializeObject<DownloadProperties>(UrlEncodedToString(identifier));

            var encoding = properties.encoding;
            var formatterName = properties.formatterName;
            identifier = properties.identifier;

            try
            {
                StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

                var settingsModel = LoadSettings(ReadFromSettingsFile());

                // Stays null for categories that match no branch, so those return a collection
                // holding a null item.
                Transfer file = null;
                if (Strings.Compare(categoryName, "ActiveMQ Queue", true))
                {
                    if (string.IsNullOrWhiteSpace(identifier))
                    {
                        file = ActiveMQHelper.ActionGetAllFilesAsZip(settingsModel, resourceName, applicationName, identifier);
                    }
                    else
                    {
                        file = ActiveMQHelper.ActionGetFile(settingsModel, resourceName, applicationName, identifier);
                    }
                }
                else if (Strings.Compare(categoryName, "MSMQ Private Queue", true) ||
                         Strings.Compare(categoryName, "MSMQ Public Queue", true) ||
                         Strings.Compare(categoryName, "MSMQ System Queue", true))
                {
                    // The display names of the two dead-letter system queues are mapped to the
                    // queue paths the MSMQ helper uses. Every other name passes through unchanged.
                    switch (resourceName)
                    {
                        case "Transactional dead-letter":
                            resourceName = @"system$;DEADXACT";
                            break;
                        case "Dead-letter":
                            resourceName = @"system$;DEADLETTER";
                            break;
                    }

                    if (string.IsNullOrWhiteSpace(identifier))
                    {
                        file = MSMQHelper.ActionGetAllFilesAsZip(settingsModel.MSMQs.FirstOrDefault(l => l.Name == applicationName),
                            resourceName, applicationName, identifier, encoding, formatterName);
                    }
                    else
                    {
                        file = MSMQHelper.ActionGetFile(settingsModel.MSMQs.FirstOrDefault(l => l.Name == applicationName), resourceName,
                            applicationName, identifier, encoding, formatterName);
                    }
                }
                else if (Strings.Compare(categoryName, "Service Bus Queue", true))
                {
                    // For Service Bus the messages are fetched first. An empty identifier zips all
                    // of them; otherwise only those whose MessageId equals the identifier are
                    // zipped. A null or empty result throws "No messages on queue", which the
                    // catch turns into the error response.
                    var parts = applicationName.Split(new char[] { '/' });
                    var serviceBusOption = ServiceBusHelper.GetServiceBusQueueOption(settingsModel.ServiceBuses, applicationName);
                    var messages = ServiceBusHelper.GetQueueMessagesOnQueue(serviceBusOption, resourceName, parts[2], identifier, true);
                    if (messages != null && messages.Count > 0 && string.IsNullOrWhiteSpace(identifier))
                    {
                        file = ServiceBusHelper.ActionGetMessageForDownloadAsZip(messages);
                    }
                    else if (messages != null && messages.Count > 0)
                    {
                        file = ServiceBusHelper.ActionGetMessageForDownloadAsZip(messages.Where(m => m.MessageId == identifier).ToList());
                    }
                    else throw new Exception("No messages on queue");

                }

                var collection = new Collection();
                collection.Items = new List<Item>();
                collection.Items.Add(new Item { Data = file });

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                return Response_Exception(ex, $"Failed to download message '{identifier}'");
            }
        }

        /// <summary>
        /// A null input becomes "" and anything else is URL-decoded, so "%2F" becomes "/" and "+"
        /// becomes a space.
        /// </summary>
        internal static string UrlEncodedToString(string encodedString)
        {
            if (encodedString == null)
            {
                return string.Empty;
            }

            return WebUtility.UrlDecode(encodedString);
        }

        /// <summary>
        /// Blank input gives a zero time-span string that TimeSpan.Parse accepts. Any other input
        /// is URL-decoded like UrlEncodedToString.
        /// </summary>
        internal static string UrlEncodedToTimeSpan(string encodedString)
        {
            if (string.IsNullOrWhiteSpace(encodedString))
            {
                return "0.00:00:00";
            }

            return WebUtility.UrlDecode(encodedString);
        }

        /// <summary>
        /// Loads an embedded HTML template from this assembly by a name built from a fixed prefix
        /// plus Templates.{name}.html. For example, "MSMQEdit" needs an embedded resource ending in
        /// Templates.MSMQEdit.html, and renaming such a file breaks the lookup for every endpoint
        /// that uses it.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            return EmbeddedResources.GetTemplate(
                $"IM.MonitorAgent.MessageQueue.Templates.{name}.html",
                Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// Builds select options for an application picker. Only the optional "- No Application -"
        /// entry is ever added, marked selected when applicationId is 0, so the list is empty when
        /// allowNoApplication is false.
        /// </summary>
        private List<FormSelectValue> CreateViewModelApplicationsList(SettingsModel settingsModel, int applicationId,
            bool allowNoApplication)
        {
            var viewModelList = new List<FormSelectValue>();

            if (allowNoApplication)
            {
                viewModelList.Add(new FormSelectValue()
                {
                    DisplayValue = "- No Application -",
                    Value = "0",
                    Title = "",
                    Attributes = applicationId == 0 ? "selected" : ""
                });
            }

            return viewModelList;
        }

        /// <summary>
        /// Returns an empty OK collection for any filter; no metrics are produced.
        /// </summary>
        public ApiCollection Metrics(string filter = "")
        {
            return Response_Ok(new Collection());
        }

        /// <summary>
        /// Builds the monitored resource tree. It holds categories for each technology that has at
        /// least one enabled entry, an application per broker, server or namespace, and resources
        /// for the queues plus one connection-status resource per application. The tree is cached
        /// under _sourceCacheKey for DefaultCacheTime, so repeated calls within that window skip
        /// all network enumeration. Settings saved in the meantime appear only after the entry
        /// expires. Connection failures are logged and turned into Warning resources rather than
        /// failing the request.
        /// </summary>
        public Libraries.Contracts.DataContracts.Source Source()
        {
            LogDebug("Request for /Source", null);

            if (!IsAuthenticated())
            {
                LogDebug($"Request for /Source return Unauthorized", null);
                return Source_Unauthorized();
            }

            // A cache hit skips the whole rebuild, including the settings load, and returns the
            // stored tree as is.
            var cache = new Cache();
            var source = (Source)cache.Get(_sourceCacheKey);

            if (source == null)
            {
                var settings = LoadSettings(ReadFromSettingsFile());
                source = new Source();
                source.Extensions = SourceExtensions.None;
                source.Categories = new List<Category>();

                var sourceHelper = new SourceHelper();
                // A running counter carried from the ActiveMQ block through MSMQ into the Service
                // Bus loop. GetOrCreateApplication returns the value to continue from, and the
                // Service Bus loop increments it directly.
                var applicationId = 0;

                if (settings.ActiveMQs.Where(amq => amq.Enabled).Count() > 0)
                {
                    source.Categories.Add(CategoriesMQHelper.CreateCategoryActiveMqBroker());
                    source.Categories.Add(CategoriesMQHelper.CreateCategoryActiveMqQueue());

                    foreach (var amqSetting in (settings.ActiveMQs))
                    {
                        applicationId = GetOrCreateApplication(source, applicationId, amqSetting.Name, amqSetting.Description);

                        var amqResource = new Resource
                        {
                            ApplicationId = applicationId,
                            CategoryId = MessageQueueCategories.ActiveMqBroker,
                            Name = amqSetting.Name,
                            StatusCode = ResourceStatusCode.Ok
                        };

                        try
                        {
                            // Queues whose names match any exclude filter's regular expression are
                            // dropped. IsMatch is unanchored, so a filter "tmp" hides "a.tmp.b" as
                            // well as "tmp1", while "^tmp" hides only names that start with it.
                            var amqOptions = amqSetting
                                .EnumerateQueues()
                                .Where(x => !amqSetting.ExcludeFilters.Any(e => Regex.IsMatch(x.Name, e.Filter))).ToList();

                            source.Resources.AddRange(amqSetting.ConvertQueuesToResources(amqOptions, applicationId));
                        }
                        catch (Exception ex)
                        {
                            // An enumeration failure marks the broker resource Warning with the
                            // exception text, and its queues are simply absent from the tree.
                            LogError(message: "Could not connect to the Active MQ server", exception: ex);
                            amqResource.StatusCode = ResourceStatusCode.Warning;
                            amqResource.LogText =
                                $"Could not connect to the Active MQ server, see Monitor Agent diagnostic log for more information : '{ex.Message}'";
                        }

                        source.Resources.Add(amqResource);
                    }
                }

                // Only enabled MSMQ entries are enumerated, and each adds four categories' worth
                // of queue resources through MSMQHelper.
                if (settings.MSMQs.Where(msmq => msmq.Enabled).Count() > 0)
                {
                    source.Categories.Add(CategoriesMSMQHelper.CreateMSMQCategory());
                    source.Categories.Add(CategoriesMSMQHelper.CreateMSMQPrivateQueuesCategory());
                    source.Categories.Add(CategoriesMSMQHelper.CreateMSMQPublicQueuesCategory());
                    source.Categories.Add(CategoriesMSMQHelper.CreateMSMQSystemQueuesCategory());

                    foreach (var msmq in settings.MSMQs.Where(q => q.Enabled))
                    {
                        applicationId = GetOrCreateApplication(source, applicationId, msmq.Name, msmq.Description);

                        // The MSMQ resource starts as Warning with a generic message. It is
                        // switched to Ok only after enumeration and conversion both succeed, so an
                        // exception at either step leaves the warning in place with the exception
                        // text appended.
                        var msmqResource = new Resource
                        {
                            ApplicationId = applicationId,
                            CategoryId = MessageQueueCategories.MSMQ,
                            Name = msmq.Name,
                            StatusCode = ResourceStatusCode.Warning
                        };

                        msmqResource.StatusCode = ResourceStatusCode.Warning;
                        msmqResource.LogText =
                            $"Could not connect to the MSMQ server '{msmq.ConnectionString}', see Monitor Agent diagnostic log for more information";


                        try
                        {
                            var msmqOptions = MSMQHelper.EnumerateQueues(msmq);
                            source.Resources.AddRange(MSMQHelper.ConvertQueuesToResources(msmq, msmqOptions, applicationId));
                            msmqResource.StatusCode = ResourceStatusCode.Ok;
                            msmqResource.LogText = string.Empty;
                        }
                        catch (Exception ex)
                        {
                            msmqResource.LogText =
                                $"Could not connect to the MSMQ server '{msmq.ConnectionString}', see Monitor Agent diagnostic log for more information. '{ex.Message}'";

                            LogError($"Could not connect to the MSMQ server '{msmq.ConnectionString}, Exception Message: {ex.Message}'");
                        }

                        source.Resources.Add(msmqResource);
                    }
                }

                // Each Service Bus option expands to resource group × namespace applications, so
                // one option can produce many applications in the tree.
                if (settings.ServiceBuses.Where(sb => sb.Enabled).Count() > 0)
                {
                    source.Categories.Add(CategoriesSBHelper.CreateServiceBusCategory());
                    source.Categories.Add(CategoriesSBHelper.CreateServiceBusQueuesCategory());

                    foreach (var sbOption in settings.ServiceBuses)
                    {
                        var azureConnectionManager = new AzureConnectionManager(
                            sbOption.TenantId,
                            sbOption.ClientId,
                            sbOption.ClientSecret);

                        var subscriptionManager = new SubscriptionsManager(ref azureConnectionManager);

                        string errorMessages = null;

                        try
                        {
                            // Failing to list subscriptions logs a specific message, stores it in
                            // errorMessages and rethrows. The outer catch then sees errorMessages
                            // already set and does not log a second time.
                            List<Libraries.Azure.Utils.Models.Subscriptions.Subscription> subscriptions = null;

                            try
                            {
                                subscriptions = subscriptionManager.GetSubscriptions();
                            }
                            catch (Exception ex)
                            {
                                errorMessages =
                                    $"Failed to get Subscriptions. Fatal Monitoring Error for ServiceBus '{sbOption.Name}', Subscription Id='{sbOption.SubscriptionId}, TenantID='{sbOption.TenantId}'";
                                LogError(errorMessages, ex);
                                throw;
                            }

                            // The configured subscription is looked up by id, and its display name
                            // becomes the first segment of every application path below.
                            var subscription = subscriptions.FirstOrDefault(t => t.subscriptionId == sbOption.SubscriptionId);

                            foreach (var resourceGroup in sbOption.ResourceGroups)
                            {
                                var serviceBusManager = new CYNOVIK.Libraries.Azure.Utils.Managers.ServiceBusManager(
                                    ref azureConnectionManager,
                                    sbOption.SubscriptionId,
                                    resourceGroup.Name,
                                    subscription.displayName);

                                var serviceBusNames = serviceBusManager.GetAllNamespaces();

                                // Each namespace gets its own application, named
                                // "subscriptionDisplayName/resourceGroup/namespace", for example
                                // "Prod/rg-queues/ns1". Edit, SaveServiceBusQueue, DeleteMessage
                                // and DownloadMessage later split this path on '/'.
                                foreach (var sbName in serviceBusNames)
                                {
                                    applicationId++;
                                    source.Applications.Add(new Application
                                    {
                                        ApplicationId = applicationId,
                                        Name = string.Format("{0}/{1}/{2}", subscription.displayName, resourceGroup.Name, sbName.name),
                                        Description = $"Name: {sbOption.Name}\r\nDescription: {sbOption.Description}"
                                    });

                                    var sbResource = new Resource
                                    {
                                        ApplicationId = applicationId,
                                        CategoryId = MessageQueueCategories.ServiceBus,
                                        Name = sbName.name,
                                        StatusCode = ResourceStatusCode.Ok,
                                        Description = $"Name: {sbOption.Name}\r\nDescription: {sbOption.Description}"
                                    };

                                    try
                                    {
                                        // isConnected is cleared only after a policy has been
                                        // found and the queue resources added. If it is still true
                                        // afterwards, the namespace resource is marked Warning.
                                        var isConnected = true;

                                        var sentry = serviceBusManager.GetServiceBusPolicies(sbName.name);

                                        if (sentry != null)
                                        {

                                            // Only the first authorization policy is used. Its key
                                            // list is passed to ServiceBusHelper.GetResources, and
                                            // the returned queues are filtered by the exclude
                                            // patterns as for ActiveMQ.
                                            var f = sentry.FirstOrDefault();

                                            if (f != null)
                                            {
                                                var serviceBusKey = serviceBusManager.GetServiceBusPolicyKeyList(sbName.name, f);

                                                source.Resources.AddRange(
                                                    ServiceBusHelper.GetResources(sbOption, applicationId, serviceBusManager, sbName.name, serviceBusKey, settings.CultureInfo)
                                                     .Where(x => !sbOption.ExcludeFilters.Any(e => Regex.IsMatch(x.Name, e.Filter))).ToList());

                                                isConnected = false;
                                            }
                                        }

                                        if (isConnected)
                                        {
                                            sbResource.StatusCode = ResourceStatusCode.Warning;
                                            sbResource.LogText =
                                                $"Could not connect to the Azure Service Bus for configuration '{sbOption.Name}', see diagnostic log file for Monitor Agent for more information";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogError(
                                            $"Fatal Monitoring Error for ServiceBus '{sbOption.Name}', Subscription Id='{sbOption.SubscriptionId}, TenantID='{sbOption.TenantId}'",
                                            ex);

                                        sbResource.StatusCode = ResourceStatusCode.Warning;
                                        sbResource.LogText =
                                            $"Could not connect to the Azure Service Bus for configuration '{sbOption.Name}', see diagnostic log file for Monitor Agent for more information: '{ex.Message}'";
                                    }

                                    source.Resources.Add(sbResource);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the failure came from a later step rather than from listing
                            // subscriptions, it is logged here. Either way a single Warning
                            // resource with ErrorCode 500 and no ApplicationId is added, named
                            // after the configuration.
                            if (errorMessages == null)
                            {
                                errorMessages = ex.Message;
                                LogError($"Fatal Monitoring Error for ServiceBus '{sbOption.Name}', Subscription Id='{sbOption.SubscriptionId}, TenantID='{sbOption.TenantId}'", ex);
                            }

                            source.Resources.Add(
                            new Resource
                            {
                                CategoryId = MessageQueueCategories.ServiceBus,
                                ErrorCode = 500,
                                LogText = errorMessages,
                                Name = sbOption.Name,
                                StatusCode = ResourceStatusCode.Warning,
                            });
                        }
                    }
                }

                // Only reached after a full rebuild. The whole tree is cached, Warning resources
                // included, so a transient connection failure stays visible until the entry
                // expires.
                cache.Add(_sourceCacheKey, source, CachePriority.Default, _settings.DefaultCacheTime);
            }

            LogDebug("Return Source", null);
            return Source_Ok_WithEtag(source);
        }

        /// <summary>
        /// Returns the id of an existing application whose name matches case-insensitively;
        /// otherwise it adds a new application with id + 1. Example: with id 3 and no match for
        /// "BrokerA", "BrokerA" gets id 4, and a later call with "brokera" returns 4 without adding
        /// anything. Callers store the return value as their counter.
        /// </summary>
        private static int GetOrCreateApplication(Source source, int id, string name, string description)
        {
            var existingApplication = source.Applications.FirstOrDefault(a => Strings.Compare(a.Name, name, true));

            if (existingApplication != null) return existingApplication.ApplicationId;

            id++;
            source.Applications.Add(new Application
            {
                ApplicationId = id,
                Name = name,
                Description = description
            });

            return id;
        }

        /// <summary>
        /// After authentication, wraps each action from GetActions in its own item and stamps the
        /// collection with the API version from the base class.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated()) return Response_Unauthorized();

            var collection = new Collection();
            collection.Version = _version;
            collection.Items = new List<Item>();

            foreach (var action in GetActions(filter))
            {
                var item = new Item();
                item.Data = action;
                collection.Items.Add(item);
            }

            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Returns the current settings and their schema, served from cache when available. Any
        /// exception becomes a 500 response with empty code detail and message.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch
            {
                return Response_InternalServerError("500", "", "");
            }

        }

        /// <summary>
        /// Parses and migrates the posted JSON, copies its debug and environment values into the
        /// live service settings, then writes the file and clears the configuration cache. The
        /// in-memory values are changed before the write, so they are already updated if the write
        /// then fails and a 500 carrying the full exception text is returned.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // Going through LoadSettings means the saved file is always in the latest settings
                // version, whatever version the client posted.
                var newSettings = LoadSettings(settings);
                _settings.EnableDebugOutput = newSettings.Debug;
                _settings.Environment = newSettings.Environment;

                SaveConfigToFile(newSettings);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while saving settings", ex.ToString());
            }
        }

        /// <summary>
        /// Writes the JSON settings file and removes the cached configuration so Configuration
        /// rebuilds from the new file. The Source cache entry is left as it is.
        /// </summary>
        private static void SaveConfigToFile(SettingsModel settingsModel)
        {
            WriteToSettingsFileJson(settingsModel);
            var cache = new Cache();
            cache.Remove(_configurationCacheKey);
        }

        /// <summary>
        /// All settings reads pass through here, so every endpoint sees a migrated model with
        /// non-null lists, even for an old or partial file.
        /// </summary>
        public static SettingsModel LoadSettings(string jsonSettings)
        {
            var settings = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
            return RefreshToLatestVersion(settings);
        }

        /// <summary>
        /// Upgrades a settings model step by step. The checks run in sequence, so a version 1.0
        /// model passes through every step up to 1.5. Example: a 1.3 model first gets every entry
        /// enabled and becomes 1.4, then gets Quota evaluation with warning 75 and error 90 and
        /// becomes 1.5. The null lists are filled first because the later steps iterate them.
        /// </summary>
        public static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            if (settingsModel.ServiceBuses == null) settingsModel.ServiceBuses = new List<ServiceBusOption>();
            if (settingsModel.ActiveMQs == null) settingsModel.ActiveMQs = new List<ActiveMQOption>();
            if (settingsModel.MSMQs == null) settingsModel.MSMQs = new List<MsmqOption>();

            if (Strings.Compare(settingsModel.Version, "1.0"))
            {
                // The 1.0 step re-reads the settings file on disk, not the JSON given to
                // LoadSettings, and takes the old single ResourceGroup value from the raw JSON.
                // Entries are paired with the model's Service Bus list by position.
                var settingsObject = JObject.Parse(ReadFromSettingsFile());

                var counter = 0;
                if (settingsObject["ServiceBuses"] != null)
                {
                    foreach (var serviceBus in settingsObject["ServiceBuses"])
                    {
                        var resourceGroup = (string)serviceBus["ResourceGroup"];

                        settingsModel.ServiceBuses[counter].ResourceGroups = new List<ResourceGroupSettings> { new ResourceGroupSettings { Name = resourceGroup } };

                        counter++;
                    }
                }

                settingsModel.Version = "1.1";
            }

            // The 1.1 and 1.2 steps only bump the version number.
            if (Strings.Compare(settingsModel.Version, "1.1"))
            {
                settingsModel.Version = "1.2";
            }

            if (Strings.Compare(settingsModel.Version, "1.2"))
            {
                settingsModel.Version = "1.3";
            }


            if (Strings.Compare(settingsModel.Version, "1.3"))
            {
                settingsModel.Version = "1.4";

                // Entries migrated to 1.4 are all switched on, so every existing entry stays part
                // of the Source tree once the Enabled checks apply.
                settingsModel.MSMQs.ForEach(i => i.Enabled = true);
                settingsModel.ServiceBuses.ForEach(i => i.Enabled = true);
                settingsModel.ActiveMQs.ForEach(i => i.Enabled = true);
            }

            if (Strings.Compare(settingsModel.Version, "1.4"))
            {
                settingsModel.Version = "1.5";

                foreach (var serviceBusOption in settingsModel.ServiceBuses)
                {
                    serviceBusOption.EvaluationType = EvaluationType.Quota;
                    serviceBusOption.ErrorQuota = 90;
                    serviceBusOption.WarningQuota = 75;
                    foreach (var specificServiceBusQueues in serviceBusOption.SpecificQueues)
                    {
                        specificServiceBusQueues.EvaluationType = EvaluationType.Quota;
                        specificServiceBusQueues.ErrorQuota = 90;
                        specificServiceBusQueues.WarningQuota = 75;
                    }
                }

                foreach (var msmqOption in settingsModel.MSMQs)
                {
                    msmqOption.EvaluationType = EvaluationType.Quota;
                    msmqOption.ErrorQuota = 90;
                    msmqOption.WarningQuota = 75;
                    foreach (var specificServiceBusQueues in msmqOption.SpecificQueues)
                    {
                        specificServiceBusQueues.EvaluationType = EvaluationType.Quota;
                        specificServiceBusQueues.ErrorQuota = 90;
                        specificServiceBusQueues.WarningQuota = 75;
                    }
                }
            }

            // Missing exclude-filter lists become empty so Source can call Any on them without
            // null checks. This runs on every load, not only during a migration.
            settingsModel.ActiveMQs.Where(x => x.ExcludeFilters == null).ToList().ForEach(x => x.ExcludeFilters = new List<ExcludeFilter>());

            settingsModel.MSMQs.Where(x => x.ExcludeFilters == null).ToList().ForEach(x => x.ExcludeFilters = new List<ExcludeFilter>());

            settingsModel.ServiceBuses.Where(x => x.ExcludeFilters == null).ToList().ForEach(x => x.ExcludeFilters = new List<ExcludeFilter>());

            return settingsModel;
        }

        /// <summary>
        /// Builds the configuration payload: the settings file, migrated and serialized compactly,
        /// plus the schema from RemoteConfigJsonHelper. The result is cached under
        /// _configurationCacheKey until SaveConfigToFile clears it or it expires.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();
            var settings = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (settings == null)
            {
                settings = new RemoteConfiguration();
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var json = JObject.FromObject(RefreshToLatestVersion(settingsModel));
                settings.Settings = json.ToString(Formatting.None);
                settings.Schema = RemoteConfigJsonHelper.GetSchema();
                cache.Add(_configurationCacheKey, settings, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(settings);
        }

        /// <summary>
        /// Returns the settings file as indented JSON exactly as stored, without the migration that
        /// Configuration applies.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var json = JObject.FromObject(settingsModel);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(json.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }

        }

        /// <summary>
        /// Saves through SaveConfiguration and returns its response unchanged when it carries an
        /// error. Otherwise it returns the file re-read from disk in indented form, which is the
        /// migrated model that SaveConfiguration wrote.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                var saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                    return saved;
                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                var json = JObject.FromObject(settingsModel);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(json.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get import configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }

        }


    }
}
