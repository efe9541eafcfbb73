/*
 * Turns stored DataPower health readings into monitoring Resource objects, each with an Ok,
 * Warning, Error or Unknown status and a log text. It also builds the paged notification list for
 * one notification rule. Each Convert method reads the stored rows for one DataPower id through a
 * data access class built on the shared connection string, then grades the numbers inline or
 * through a static evaluator against limits from the DataPowerSnmp health check settings. A
 * connection error sets every resource to Unknown before any reading is judged.
 * ActionListNotifications resolves the DataPower and the rule by name, then uses CreateRow to
 * grade each notification by its age against the rule's two time windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.DataPower.DAL.Data;
using CYNOVIK.MonitorAgent.DataPower.Models;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using CYNOVIK.MonitorAgent.DataPower.Models.Settings;
using CYNOVIK.MonitorAgent.DataPower.Models.ViewModels;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.Mustache.ViewModels;
using log4net;

namespace CYNOVIK.MonitorAgent.DataPower.Helpers
{
    public class RuleHelper
    {
        /// <summary>
        /// Factor that EvaluateFreeMemory applies to a fixed memory limit: a limit of 512 becomes
        /// 512 * 1024 = 524288 before it is compared with the reading.
        /// </summary>
        public const double Kilobyte = 1024D;
        /// <summary>
        /// 1024 * 1024 = 1048576.
        /// </summary>
        public const double Megabyte = Kilobyte * Kilobyte;

        /// <summary>The default logger instance.</summary>
        protected static readonly ILog _log = LogManager.GetLogger("IM Monitor Agent - (RuleHelper)");

        /// <summary>
        /// Used by ConvertNotificationRuleToResource and ActionListNotifications to count and page
        /// stored notifications. It is created once per helper, unlike the data access objects that
        /// the other Convert methods build on each call.
        /// </summary>
        private LogNotificationsDataAccess logNotificationsDataAccess;
        /// <summary>
        /// Source of the per-service status rows that ConvertServicesToResources reads.
        /// </summary>
        private ObjectStatusDataAccess objectStatusDataAccess;
        /// <summary>
        /// Supplies the connection string for every data access object and the EnableDebugOutput
        /// switch that CreateServiceName reads.
        /// </summary>
        private ExtendedServiceSettings _settings = null;

        /// <summary>
        /// Keeps the passed settings and builds the two long-lived data access objects from its
        /// MonitorAgentConnectionString. Settings must therefore be non-null and carry that string
        /// before any method is called.
        /// </summary>
        public RuleHelper(ref ExtendedServiceSettings settings)
        {
            _settings = settings;

            logNotificationsDataAccess = new LogNotificationsDataAccess(_settings.MonitorAgentConnectionString);
            objectStatusDataAccess = new ObjectStatusDataAccess(_settings.MonitorAgentConnectionString);
        }

        /// <summary>
        /// Grades one notification rule by how many matching notifications were logged for the
        /// DataPower within each of the rule's two time windows.
        /// </summary>
        internal Resource ConvertNotificationRuleToResource(Guid dataPowerId, bool connectionError, DataPowerNotificationRule rule, int applicationId)
        {
            var resource = new Resource
            {
                Name = rule.DisplayName,
                Description = "",
                CategoryId = DataPowerCategories.NotificationRule,
                StatusCode = ResourceStatusCode.Ok,
                ApplicationId = applicationId
            };

            // Read once so that both count queries measure their windows back from the same
            // instant.
            var now = DateTime.Now;
           
            //Status
            if (connectionError)
            {
                resource.StatusCode = ResourceStatusCode.Unknown;
                resource.LogText = "No connection to DataPower";
            }
            else
            { 
                
                // Counts notifications newer than now minus WarningTimeSpan. The test is strictly
                // greater, so with WarningLimit 5, five notifications stay Ok and six give
                // Warning.
                if (logNotificationsDataAccess.CountByCodeAndTime(dataPowerId, now.Subtract(rule.WarningTimeSpan), rule) > rule.WarningLimit)
                {
                    resource.StatusCode = ResourceStatusCode.Warning;
                    if(!string.IsNullOrWhiteSpace(rule.WarningLogText)) {
                       resource.LogText = rule.WarningLogText;
                    } else {
                       resource.LogText = $"Warning the number of notifications is above the threshold of {rule.WarningLimit} notifications";
                    }
                }
                // Runs after the warning check and overwrites its status and text, so Error wins
                // when both limits are exceeded. Each check issues its own count query over its
                // own window.
                if (logNotificationsDataAccess.CountByCodeAndTime(dataPowerId, now.Subtract(rule.ErrorTimeSpan), rule) > rule.ErrorLimit)
                {
                    resource.StatusCode = ResourceStatusCode.Error;
                    if(!string.IsNullOrWhiteSpace(rule.ErrorLogText)) {
                       resource.LogText = rule.ErrorLogText;
                    } else {
                       resource.LogText = $"Error the number of notifications is above the threshold of {rule.ErrorLimit} notifications";
                    }
                }
            }
            return resource;
        }
        /// <summary>
        /// Builds one resource per stored object status for the DataPower, named by
        /// CreateServiceName. DataPowerId.Value throws InvalidOperationException when the id is
        /// null.
        /// </summary>
        internal IEnumerable<Resource> ConvertServicesToResources(DataPowerSnmp datapowerSnmpLogger, bool connectionError, int applicationId)
        {
            var resultList = new List<Resource>();

            foreach (var objectStatus in objectStatusDataAccess.SelectAll(datapowerSnmpLogger.DataPowerId.Value))
            {
                // Rows whose config state is Deleted are left out entirely unless the service
                // settings ask to include them.
                if (!datapowerSnmpLogger.Service.IncludeConfigStateDeleted &&
                    objectStatus.ConfigState == DpObjectStatusConfigState.Deleted) continue;

                var resourceName = CreateServiceName(objectStatus);

                var resource = new Resource
                {
                    Name = resourceName,
                    Description = "",
                    CategoryId = DataPowerCategories.Service,
                    StatusCode = ResourceStatusCode.Ok,
                    ApplicationId = applicationId
                };

                // Added before its status is set. The list holds the same object, so later changes
                // still show in the result, including when the loop continues early.
                resultList.Add(resource);

                if (connectionError)
                {
                    resource.StatusCode = ResourceStatusCode.Unknown;
                    resource.LogText = "No connection to DataPower";
                }
                else
                {
                    // Enabled and Up is the healthy case and keeps the Ok status set above.
                    if (objectStatus.AdminState == DpStatusObjectStatusAdminState.Enabled
                        && objectStatus.OpState == DpStatusObjectStatusOpState.Up) continue;

                    // Only three other admin/op pairings are graded. Any other pairing, such as a
                    // state outside Enabled/Disabled or Up/Down, leaves the resource Ok with no
                    // log text.
                    if (objectStatus.AdminState == DpStatusObjectStatusAdminState.Enabled
                        && objectStatus.OpState == DpStatusObjectStatusOpState.Down)
                    {
                        resource.StatusCode = ResourceStatusCode.Error;
                        resource.LogText = $"Service is not running, error: {objectStatus.ErrorCode}";
                    }
                    else if (objectStatus.AdminState == DpStatusObjectStatusAdminState.Disabled
                             && objectStatus.OpState == DpStatusObjectStatusOpState.Down)
                    {
                        resource.StatusCode = ResourceStatusCode.Warning;
                        resource.LogText = "Service in administrative state disabled";
                    }
                    else if (objectStatus.AdminState == DpStatusObjectStatusAdminState.Disabled
                             && objectStatus.OpState == DpStatusObjectStatusOpState.Up)
                    {
                        // A service running while administratively disabled is graded Error, more
                        // severely than one that is disabled and down.
                        resource.StatusCode = ResourceStatusCode.Error;
                        resource.LogText = "Service in administrative state disabled but is running";
                    }
                }
            }

            return resultList;
        }

        /// <summary>
        /// Judges free memory from the first row the store returns for this DataPower. Any further
        /// rows are ignored, and no row at all gives Unknown.
        /// </summary>
        internal Resource ConvertMemoryToResource(DataPowerSnmp datapowerSnmpLogger, bool connectionError, int applicationId)
        {
            var ds = new MemoryStatusDataAccess(_settings.MonitorAgentConnectionString);
            var memory = ds.SelectAll(datapowerSnmpLogger.DataPowerId.Value).FirstOrDefault();

            var resource = new Resource
            {
                Name = "Available memory",
                Description = "",
                CategoryId = DataPowerCategories.Memory,
                StatusCode = ResourceStatusCode.Ok,
                ApplicationId = applicationId
            };

            //Status
            if (connectionError)
            {
                resource.StatusCode = ResourceStatusCode.Unknown;
                resource.LogText = "No connection to DataPower";
            }
            else if (memory == null)
            {
                resource.StatusCode = ResourceStatusCode.Unknown;
                resource.LogText = "No information could be fetched";
            }
            else
            {
                string logText;
                // Copies the stored figures into a MemoryUsage so the static evaluator can apply
                // the HealthCheck.FreeMemory limits.
                resource.StatusCode = RuleHelper.EvaluateFreeMemory(datapowerSnmpLogger.HealthCheck.FreeMemory, new MemoryUsage { FreeMemory = memory.FreeMemory, TotalMemory = memory.TotalMemory}, out logText);
                resource.LogText = logText;
            }
            return resource;
        }

        /// <summary>
        /// Compares free memory with the limits in one of two modes and returns the status. It sets
        /// logText to the matching message, or to an empty string when the status is Ok.
        /// </summary>
        internal static ResourceStatusCode EvaluateFreeMemory(FreeLimit settings, MemoryUsage memoryUsage, out string logText)
        {
            logText = "";
            var status = ResourceStatusCode.Ok;

            if (settings != null)
            {
                // Fixed mode scales both limits by Kilobyte before comparing, so a WarningLimit of
                // 100 makes any reading under 102400 a warning.
                if (settings.EvaluationType == FreeEvaluationType.Fixed)
                {
                    // Error is tested first with a strict less-than. A reading below both limits
                    // reports Error, and a reading equal to a limit does not trip it.
                    if (memoryUsage.FreeMemory < settings.ErrorLimit * RuleHelper.Kilobyte)
                    {
                        logText = $"Error the free memory is below the threshold of {settings.ErrorLimit} MB";
                        status = ResourceStatusCode.Error;
                    }
                    else if (memoryUsage.FreeMemory < settings.WarningLimit * RuleHelper.Kilobyte)
                    {
                        logText = $"Warning the free memory is below the threshold of {settings.WarningLimit} MB";
                        status = ResourceStatusCode.Warning;
                    }
                }
                else if (settings.EvaluationType == FreeEvaluationType.Percent)
                {
                    // Percent mode compares the free share of total memory. For example, 256 free
                    // of 1024 total gives 25, which with limits 10 and 30 is a Warning.
                    var freeMemoryProcent = GetFreeMemoryProcent(memoryUsage);
                    if (freeMemoryProcent < settings.ErrorLimit)
                    {
                        logText = $"Error the free memory is below the threshold of {settings.ErrorLimit} %";
                        status = ResourceStatusCode.Error;
                    }
                    else if (freeMemoryProcent < settings.WarningLimit)
                    {
                        logText = $"Warning the free memory is below the threshold of {settings.WarningLimit} %";
                        status = ResourceStatusCode.Warning;
                    }
                }
            }
            else
            {
                // A missing FreeLimit gives Unknown. An EvaluationType that is neither Fixed nor
                // Percent falls through both branches and returns Ok with empty text.
                logText = "The settings for the Agent is not correct verify that the FreeDisk is set";
                status = ResourceStatusCode.Unknown;
            }
            return status;
        }

        /// <summary>
        /// Free memory as a percentage of total, in double arithmetic. A zero TotalMemory yields
        /// Infinity or NaN, neither of which compares below a limit, so the evaluator then returns
        /// Ok.
        /// </summary>
        internal static double GetFreeMemoryProcent(MemoryUsage d)
        {
            return ((double)d.FreeMemory / d.TotalMemory) * 100.0;
        }

        /// <summary>
        /// Produces three disk resources in a fixed order: encrypted, internal and temporary. Each
        /// is judged from the first stored filesystem row against its own HealthCheck limit.
        /// </summary>
        internal List<Resource> ConvertDiskToResource(DataPowerSnmp datapowerSnmpLogger, bool connectionError, int applicationId)
        {
            var resultList = new List<Resource>();

            var ds = new FilesystemStatusDataAccess(_settings.MonitorAgentConnectionString);
            var disk = ds.SelectAll(datapowerSnmpLogger.DataPowerId.Value).FirstOrDefault();
            string logText;

            //Encrypted space
            var resource1 = new Resource
            {
                Name = "Encrypted space",
                Description = "",
                CategoryId = DataPowerCategories.Disk,
                ApplicationId = applicationId
            };
            // Added before its status is set. StatusCode is left out of the initializer, but each
            // of the three branches below assigns it.
            resultList.Add(resource1);

            //Status
            if (connectionError)
            {
                resource1.StatusCode = ResourceStatusCode.Unknown;
                resource1.LogText = "No connection to DataPower";
            }
            else if (disk == null)
            {
                resource1.StatusCode = ResourceStatusCode.Unknown;
                resource1.LogText = "No information could be fetched";
            }
            else
            {
                // logText is reused for all three areas. The evaluator always assigns it, so no
                // value carries over from the previous area.
                resource1.StatusCode = RuleHelper.EvaluateEachFreeDiskSpace(datapowerSnmpLogger.HealthCheck.FreeSpaceEncrypted, 
                                        new DiskUsage { TotalFreeSpace = disk.FreeEncrypted, TotalSize = disk.TotalEncrypted}, out logText);
                resource1.LogText = logText;
            }

            //Internal space
            var resource2 = new Resource
            {
                Name = "Internal space",
                Description = "",
                CategoryId = DataPowerCategories.Disk,
                ApplicationId = applicationId
            };
            resultList.Add(resource2);

            //Status
            if (connectionError)
            {
                resource2.StatusCode = ResourceStatusCode.Unknown;
                resource2.LogText = "No connection to DataPower";
            }
            else if (disk == null)
            {
                resource2.StatusCode = ResourceStatusCode.Unknown;
                resource2.LogText = "No information could be fetched";
            }
            else
            {
                resource2.StatusCode = RuleHelper.EvaluateEachFreeDiskSpace(datapowerSnmpLogger.HealthCheck.FreeSpaceInternal,
                                        new DiskUsage { TotalFreeSpace = disk.FreeInternal, TotalSize = disk.TotalInternal}, out logText);
                resource2.LogText = logText;
            }

            //Temporary space
            var resource3 = new Resource
            {
                Name = "Temporary space",
                Description = "",
                CategoryId = DataPowerCategories.Disk,
                ApplicationId = applicationId
            };
            resultList.Add(resource3);

            //Status
            if (connectionError)
            {
                resource3.StatusCode = ResourceStatusCode.Unknown;
                resource3.LogText = "No connection to DataPower";
            }
            else if (disk == null)
            {
                resource3.StatusCode = ResourceStatusCode.Unknown;
                resource3.LogText = "No information could be fetched";
            }
            else
            {
                resource3.StatusCode = RuleHelper.EvaluateEachFreeDiskSpace(datapowerSnmpLogger.HealthCheck.FreeSpaceTemporary, 
                                        new DiskUsage { TotalFreeSpace = disk.FreeTemporary, TotalSize = disk.TotalTemporary}, out logText);
                resource3.LogText = logText;
            }

            return resultList;
        }

        /// <summary>
        /// Grades the same way as EvaluateFreeMemory, except that Fixed mode compares free space
        /// directly with the limits, without the Kilobyte scaling.
        /// </summary>
        internal static ResourceStatusCode EvaluateEachFreeDiskSpace(FreeLimit settings, DiskUsage diskUsage, out string logText)
        {
            logText = "";
            var status = ResourceStatusCode.Ok;

            if (settings != null)
            {
                if (settings.EvaluationType == FreeEvaluationType.Fixed)
                {
                    // With ErrorLimit 100 and WarningLimit 500, a free space of 300 gives Warning
                    // and 50 gives Error, because Error is tested first.
                    if (diskUsage.TotalFreeSpace < settings.ErrorLimit)
                    {
                        logText = $"Error the free disk space is below the threshold of {settings.ErrorLimit} MB";
                        status = ResourceStatusCode.Error;
                    }
                    else if (diskUsage.TotalFreeSpace < settings.WarningLimit)
                    {
                        logText = $"Warning the free disk space is below the threshold of {settings.WarningLimit} MB";
                        status = ResourceStatusCode.Warning;
                    }
                }
                else if (settings.EvaluationType == FreeEvaluationType.Percent)
                {
                    var freeDiskSpaceProcent = GetDiskFreeSpaceProcent(diskUsage);
                    if (freeDiskSpaceProcent < settings.ErrorLimit)
                    {
                        logText = $"Error the free disk space is below the threshold of {settings.ErrorLimit} %";
                        status = ResourceStatusCode.Error;
                    }
                    else if (freeDiskSpaceProcent < settings.WarningLimit)
                    {
                        logText = $"Warning the free disk space is below the threshold of {settings.WarningLimit} %";
                        status = ResourceStatusCode.Warning;
                    }
                }
            }
            else
            {
                logText = "The settings for the Agent is not correct verify that the FreeDisk is set";
                status = ResourceStatusCode.Unknown;
            }
            return status;
        }

        /// <summary>
        /// Free space as a percentage of total size; for example, 200 of 800 gives 25. A zero
        /// TotalSize yields Infinity or NaN, which no limit comparison catches.
        /// </summary>
        internal static double GetDiskFreeSpaceProcent(DiskUsage d)
        {
            return ((double)d.TotalFreeSpace / d.TotalSize) * 100.0;
        }

        /// <summary>
        /// Grades the load from the first stored system usage row against
        /// HealthCheck.SystemUsageLimit, checking the error limit before the warning limit.
        /// </summary>
        internal Resource ConvertCpuToResource(DataPowerSnmp datapowerSnmpLogger, bool connectionError, int applicationId)
        {
            var ds = new SystemUsageDataAccess(_settings.MonitorAgentConnectionString);
            var systemUsage = ds.SelectAll(datapowerSnmpLogger.DataPowerId.Value).FirstOrDefault();
            var resource = new Resource
            {
                Name = "CPU",
                Description = "",
                CategoryId = DataPowerCategories.Cpu,
                StatusCode = ResourceStatusCode.Ok,
                ApplicationId = applicationId
            };

            //Status
            if (connectionError)
            {
                resource.StatusCode = ResourceStatusCode.Unknown;
                resource.LogText = "No connection to DataPower";
            }
            else if (systemUsage == null)
            {
                resource.StatusCode = ResourceStatusCode.Unknown;
                resource.LogText = "No information could be fetched";
            }
            else
            {
                // Strictly greater: with ErrorLimit 90, a load of exactly 90 is not an error and
                // is then checked against the warning limit.
                if (systemUsage.Load > datapowerSnmpLogger.HealthCheck.SystemUsageLimit.ErrorLimit)
                {
                    resource.StatusCode = ResourceStatusCode.Error;
                    resource.LogText = $"Error the load has been above the threshold of {datapowerSnmpLogger.HealthCheck.SystemUsageLimit.ErrorLimit} %";
                }
                else if (systemUsage.Load > datapowerSnmpLogger.HealthCheck.SystemUsageLimit.WarningLimit)
                {
                    resource.StatusCode = ResourceStatusCode.Warning;
                    resource.LogText = $"Warning the load has been above the threshold of {datapowerSnmpLogger.HealthCheck.SystemUsageLimit.WarningLimit} %";
                }
            }
            return resource;
        }

        /// <summary>
        /// Builds a display name of the form "[class] name". For example, the result is "[X] i1"
        /// when the class enum carries the description X, Name is null and Instance is i1.
        /// </summary>
        private string CreateServiceName(DpObjectStatus objectStatus)
        {
            // When the enum value carries no Description attribute, its ToString is used instead.
            var description = objectStatus.Class.GetAttributeOfType<System.ComponentModel.DescriptionAttribute>();
            // A missing description is logged only when debug output is enabled, whereas a null
            // Name below is always logged as an error.
            if (description == null && _settings.EnableDebugOutput)
            {
                _log.DebugFormat("Could not find Name/Description for objectStatus.Class {0} ({1})", objectStatus.Class.ToString(), 
                                                                                                    (int)objectStatus.Class);
            }
            if (objectStatus.Name == null)
            {
                _log.ErrorFormat("objectStatus.Name is NULL for Instance ({0}), Class {1}", objectStatus.Instance,
                                                                                                    description == null ? objectStatus.Class.ToString() : description.Description);
            }
            // Instance stands in for a null Name so the resource still gets a label.
            return $"[{ (description == null ? objectStatus.Class.ToString() : description.Description) }] { (objectStatus.Name ?? objectStatus.Instance) }";
        }


        /// <summary>
        /// Depth as a percentage of the maximum; for example, 30 of 120 gives 25. A maxDepth of
        /// zero yields Infinity or NaN.
        /// </summary>
        internal static double GetUsagePercentage(int depth, int maxDepth)
        {
            return ((double)depth / maxDepth) * 100.0;
        }

        /// <summary>
        /// Finds the DataPower whose Name matches applicationName, then its rule whose DisplayName
        /// matches resourceName, and throws an Exception when either is missing. The DataPower id
        /// is then read from the database by name.
        /// </summary>
        internal ListNotificationsViewModel ActionListNotifications(SettingsModel settingsModel, string resourceName, string applicationName, int numberOfItems, int page)
        {
            var dataPower = settingsModel.DataPowerSnmps.FirstOrDefault(dp => Strings.Compare(dp.Name, applicationName, false));
            if(dataPower == null) 
            {
               throw new Exception("Could not find Data Power");
            }
            var notificationRule = dataPower.NotificationRules.FirstOrDefault(nr => Strings.Compare(nr.DisplayName, resourceName, false));
            if(notificationRule == null)
            {
                throw new Exception("Could not find Notification Rule");
            }
            var dataPowerDataAccess = new DataPowerDataAccess(_settings.MonitorAgentConnectionString);
            var dataPowerId = dataPowerDataAccess.SelectByName(dataPower.Name).DataPowerId;

            var result = new ListNotificationsViewModel
            {
                Name = notificationRule.DisplayName,
                Sort = Order.DESC,
                WarningLimit = notificationRule.WarningLimit,
                ErrorLimit = notificationRule.ErrorLimit,
                WarningTimeSpan = notificationRule.WarningTimeSpan.ToReadableString(0, TimeSpans.DisplayFormat.Humanized),
                ErrorTimeSpan = notificationRule.ErrorTimeSpan.ToReadableString(0, TimeSpans.DisplayFormat.Humanized),
            };

            var now = DateTime.Now;
            // Lists over the longer of the two windows so that every notification that can affect
            // either the warning or the error status appears.
            var timeSpan = notificationRule.WarningTimeSpan > notificationRule.ErrorTimeSpan ? notificationRule.WarningTimeSpan : notificationRule.ErrorTimeSpan;
            // The total count over the window feeds the pagination, while the select returns only
            // the requested page of numberOfItems rows.
            var count = logNotificationsDataAccess.CountByCodeAndTime(dataPowerId, now.Subtract(timeSpan), notificationRule);
            var availableNotications = logNotificationsDataAccess.SelectByCodeAndTime(dataPowerId, now.Subtract(timeSpan), notificationRule, page, numberOfItems);
            foreach (var availableNotication in availableNotications)
            {
                result.Messages.Add(CreateRow(now, settingsModel, notificationRule, availableNotication));
            }

            result.Pagination = new PaginationViewModel(count, page, numberOfItems);
            result.Messages = result.Messages;
            result.Pagination.GeneratePages();
            return result;
        }

        /// <summary>
        /// Returns the Type's Description attribute text, or its enum name when it has none, or
        /// "unknown" if the lookup throws.
        /// </summary>
        private string GetTypeName(DpLogNotification dpLogNotification)
        {
            try
            {
                var description = dpLogNotification.Type.GetAttributeOfType<System.ComponentModel.DescriptionAttribute>();
                if (description == null) { _log.WarnFormat("Could not find Name/Description for dpLogNotification.Type {0} ({1})", dpLogNotification.Type.ToString(), (int)dpLogNotification.Type); }
                return $"{ (description == null ? dpLogNotification.Type.ToString() : description.Description) }";
            }
            catch
            {
                return "unknown";
            }
        }
        /// <summary>
        /// Resolves the Severity value the same way GetTypeName resolves Type.
        /// </summary>
        private string GetSeverityName(DpLogNotification dpLogNotification)
        {
            try
            {
                var description = dpLogNotification.Severity.GetAttributeOfType<System.ComponentModel.DescriptionAttribute>();
                if (description == null) { _log.WarnFormat("Could not find Name/Description for dpLogNotification.Severity {0} ({1})", dpLogNotification.Severity.ToString(), (int)dpLogNotification.Severity); }
                return $"{ (description == null ? dpLogNotification.Severity.ToString() : description.Description) }";
            }
            catch
            {
                return "unknown";
            }
        }
        /// <summary>
        /// Grades one notification by its age. Newer than now minus ErrorTimeSpan gives Error;
        /// otherwise, newer than now minus WarningTimeSpan gives Warning; anything older is Ok.
        /// </summary>
        ListNotificationsRowViewModel CreateRow(DateTime now, SettingsModel settingsModel, DataPowerNotificationRule timeLimit, DpLogNotification dpLogNotification)
        {
            var status = ResourceStatusCode.Ok;
            // With ErrorTimeSpan 1 hour and WarningTimeSpan 24 hours, a notification logged 3
            // hours ago is Warning and one logged 30 minutes ago is Error. The error window is
            // tested first, so when it is the longer one it covers the warning window entirely.
            if (now.Subtract(timeLimit.ErrorTimeSpan) < dpLogNotification.LogDateTime)
            {
                status = ResourceStatusCode.Error;
            }
            else if (now.Subtract(timeLimit.WarningTimeSpan) < dpLogNotification.LogDateTime)
            {
                status = ResourceStatusCode.Warning;
            }

            return new ListNotificationsRowViewModel
            {
                Domain = dpLogNotification.Domain,
                EventCode = dpLogNotification.EventCode,
                LogDateTime = dpLogNotification.LogDateTime,
                ObjectName = dpLogNotification.ObjectName,
                Severity = GetSeverityName(dpLogNotification),
                Type = GetTypeName(dpLogNotification),
                LogNotificationId = dpLogNotification.LogNotificationId.Value,
                DateTime = SourceHelper.GetCultureDateTimeFormat(settingsModel.CultureInfo, dpLogNotification.LogDateTime),
                StatusCode = status,
                LogText = dpLogNotification.Text
            };
        }
    }
}
