/*
 * Reads BizTalk service instances through BizTalkOperations and turns them into monitoring
 * resources that count and age thresholds raise to Warning or Error, either per application or per
 * orchestration and port. In a pass started by GetInstances, GetInstancesWithBizTalkConnector
 * groups instances by application name, picks thresholds, appends per-service counts to the
 * statistics list that GetInstancesMetrics returns, then builds and grades resources; applications
 * without instances keep Ok resources. If the optional database is reachable at construction, new
 * suspended instances are inserted and vanished ones get an end time once a pass completes. Other
 * members page through suspended instances and terminate or resume selected ones.
 */
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.DAL.Metrics;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data;
using CYNOVIK.MonitorAgent.BizTalk.Models.Database;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings.Base;
using VALRITO.Models.Generic.Metrics.DataSet;
using Microsoft.BizTalk.Message.Interop;
using Microsoft.BizTalk.Operations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VALRITO.Models.Generic.Metrics.Interfaces;
using VALRITO.Models.Generic.Metrics.Colors;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// Inherits Log4NetLogger, so LogDebug, LogInformation and LogError write under the logger name
    /// passed to the base constructor. The statistics list and the optional suspended-instance data
    /// access live as long as the helper, so statistics from repeated passes collect in the same
    /// object.
    /// </summary>
    public class InstanceHelper : Log4NetLogger
    {
        #region SQL Strings

        /// <summary>
        /// Counts MessageBox instances grouped by service ID, module name and numeric state,
        /// limited to the states in the IN clause and excluding instances whose class is the
        /// 'Cache' service class. NOLOCK on the main tables and ROWLOCK READPAST on the
        /// pending-operations and suspended joins keep the read from waiting on locks. The LEFT
        /// JOIN to Services, with Modules joined inside it, keeps instances that have no service
        /// row, giving them a null module name.
        /// </summary>
        const string sqlProcSuspendedInstance = @"SELECT I.[uidServiceID], M.[nvcName], I.[nState], COUNT(1) AS [Count] 
                                                    FROM [BizTalkMsgBoxDb].[dbo].[Instances] I WITH (NOLOCK) 
                                                    JOIN [BizTalkMsgBoxDb].[dbo].[Applications] A (NOLOCK) ON I.[uidAppOwnerID] = A.[uidAppID]
                                                    LEFT JOIN [BizTalkMsgBoxDb].[dbo].[InstancesPendingOperations] AS IPO WITH (ROWLOCK READPAST) ON [I].[uidInstanceID] = [IPO].[uidInstanceID]
                                                    LEFT JOIN [BizTalkMsgBoxDb].[dbo].[InstancesSuspended] AS [IST] WITH (ROWLOCK READPAST) ON [I].[uidInstanceID] = [IST].[uidInstanceID]
                                                    LEFT JOIN [BizTalkMsgBoxDb].[dbo].[Services] S (NOLOCK) 
                                                        JOIN [BizTalkMsgBoxDb].[dbo].[Modules] M WITH(NOLOCK) ON S.[nModuleID] = M.[nModuleID] ON S.[uidServiceID] = I.[uidServiceID]
                                                    WHERE [I].[uidClassID] NOT IN(SELECT [uidServiceClassID] FROM [BizTalkMsgBoxDb].[dbo].[ServiceClasses] WHERE nvcName = 'Cache')
                                                    AND I.[nState] IN (1,2,4,8,32,256) GROUP BY I.[uidServiceID], I.[nState], M.[nvcName]";

        /// <summary>
        /// Lists the MessageBox databases from the management database; the literal BizTalkMgmtDb
        /// is a token that GetMsgBoxDbConnectionString replaces with the database name from the
        /// configured connection string.
        /// </summary>
        const string sqlProcRetrieveMsgBox = @"SELECT [DBServerName], [DBName], [IsMasterMsgBox] FROM [BizTalkMgmtDb].[dbo].[adm_MessageBox]";


        #endregion



        /// <summary>
        /// Per-service statistics appended by CreateInstancesMetrics on each pass; nothing in this
        /// class removes entries, and GetInstancesMetrics hands out this same list.
        /// </summary>
        private List<InstancesStatistic> _instancesStatistics;
        /// <summary>
        /// The constructor casts the incoming IServiceSettings to this type, so passing any other
        /// settings implementation throws InvalidCastException there.
        /// </summary>
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// Suffix appended to every LogText set by the evaluation methods, giving for example
        /// "Suspended instances detected".
        /// </summary>
        private const string DETECTED = " detected";

        /// <summary>
        /// Stays null when the monitor-agent database is disabled or unreachable at construction;
        /// every method that reads or writes suspended-instance rows checks for null first and then
        /// does nothing, and no later method assigns it again.
        /// </summary>
        SuspendedInstancesDataAccess _suspendedInstancesDataAccess = null;


        /// <summary>
        /// The settings are passed by reference to the base logger together with the logger name;
        /// the database probe below runs only here, so a database that becomes reachable later is
        /// not picked up by this helper.
        /// </summary>
        public InstanceHelper(ref IServiceSettings settings) : base(ref settings, "InstanceHelper")
        {
            _settings = (ExtendedServiceSettings)settings;
            _instancesStatistics = new List<InstancesStatistic>();
            // Data access is created only when UseMonitorAgentDatabase is set; otherwise all
            // persistence of suspended instances is skipped.
            if (_settings.UseMonitorAgentDatabase)
            {
                _suspendedInstancesDataAccess = new SuspendedInstancesDataAccess(_settings.MonitorAgentConnectionString);
                // CanConnect is checked once; a failed probe discards the access object rather
                // than keeping it for later attempts.
                if (!_suspendedInstancesDataAccess.CanConnect)
                {
                    _suspendedInstancesDataAccess = null;
                }
            }

        }


        #region Terminate or Resume Instances

        /// <summary>
        /// Lists the IDs of MessageBox instances matching an action target within one application.
        /// The target is identified first by resourceName, for the application-wide resources, and
        /// otherwise by categoryName, for the per-port resources; per-port targets additionally
        /// filter by serviceTypeId and fill forService with a "Service '...' in " prefix naming the
        /// service. Each call enumerates every service instance through a new BizTalkOperations
        /// connection.
        /// </summary>
        internal List<Guid> GetAllInstancesToTerminateOrResume(string resourceName, string categoryName, string applicationName, Guid serviceTypeId, out string forService)
        {
            List<Guid> result = new List<Guid>();

            // forService stays empty for application-wide targets, and also when no
            // MessageBoxServiceInstance is enumerated, because it is only filled inside the loop.
            forService = "";

            // BizTalkOperations takes a server and a management database name, so both are taken
            // from the configured connection string instead of passing the string itself.
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
            using (BizTalkOperations biztlkOperations = new BizTalkOperations(sqlBuilder.DataSource, sqlBuilder.InitialCatalog))
            {
                foreach (object obj in biztlkOperations.GetServiceInstances())
                {
                    // GetServiceInstances returns a non-generic enumeration; entries that are not
                    // MessageBoxServiceInstance are skipped by the as-cast and the null check.
                    MessageBoxServiceInstance msi = obj as MessageBoxServiceInstance;
                    if (msi != null)
                    {
                        // The resourceName checks run before the categoryName checks, so a call
                        // whose resourceName is exactly an application-wide name never reaches the
                        // per-port branches, whatever its category. Not-resumable matching accepts
                        // any class in the Suspended state.
                        if (resourceName.Equals("Suspended instance(s) (not resumable)"))
                        {
                            if (msi.InstanceStatus == InstanceStatus.Suspended && msi.Application == applicationName)
                            {
                                result.Add(msi.ID);
                            }
                        }
                        else if (resourceName.Equals("Suspended instance(s) (resumable)"))
                        {
                            // Resumable matching requires the Messaging, Orchestration or
                            // IsolatedAdapter class, so resumable instances of other classes are
                            // not returned for this target.
                            if (msi.InstanceStatus == InstanceStatus.SuspendedResumable
                                && (msi.Class == ServiceClass.Messaging || msi.Class == ServiceClass.Orchestration || msi.Class == ServiceClass.IsolatedAdapter)
                                && msi.Application == applicationName)
                            {
                                result.Add(msi.ID);
                            }
                        }
                        else if (categoryName.Equals("Suspended instance(s) (resumable) - Send Port") || categoryName.Equals("Suspended instance(s) (resumable) - Receive Port"))
                        {
                            // The prefix is computed once, on the first enumerated instance,
                            // whether or not that instance matches.
                            if (string.IsNullOrEmpty(forService))
                            {
                                // Strips the 33-character suffix plus three more characters from
                                // the end of resourceName and keeps the rest as the service name.
                                // For example "Port1 - Suspended instance(s) (resumable)" has 41
                                // characters, and 41 - 33 - 3 = 5 keeps "Port1". A resourceName
                                // shorter than the suffix plus three gives a negative length, and
                                // Substring throws ArgumentOutOfRangeException.
                                forService = string.Format("Service '{0}' in ", resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (resumable)".Length - 3));
                            }
                            if (msi.InstanceStatus == InstanceStatus.SuspendedResumable
                                && (msi.Class == ServiceClass.Messaging || msi.Class == ServiceClass.Orchestration || msi.Class == ServiceClass.IsolatedAdapter)
                                && msi.Application == applicationName
                                && msi.ServiceTypeID == serviceTypeId)
                            {
                                result.Add(msi.ID);
                            }
                        }
                        else if (categoryName.Equals("Suspended instance(s) (not resumable) - Send Port") || categoryName.Equals("Suspended instance(s) (not resumable) - Receive Port"))
                        {
                            if (string.IsNullOrEmpty(forService))
                            {
                                // Same trimming with the 37-character not-resumable suffix: "Port1
                                // - Suspended instance(s) (not resumable)" has 45 characters, and
                                // 45 - 37 - 3 = 5 keeps "Port1".
                                forService = string.Format("Service '{0}' in ", resourceName.Substring(0, resourceName.Length - "Suspended instance(s) (not resumable)".Length - 3));
                            }
                            // Unlike the resumable per-port branch, no class filter applies here;
                            // any Suspended instance of the given service type in the application
                            // is included.
                            if (msi.InstanceStatus == InstanceStatus.Suspended
                                && msi.Application == applicationName
                                && msi.ServiceTypeID == serviceTypeId)
                            {
                                result.Add(msi.ID);
                            }
                        }
                    }
                }
                // Returning from inside the using block still disposes the BizTalkOperations
                // object before the caller receives the list.
                return result;
            }
        }

        /// <summary>
        /// Terminates each listed instance one at a time and tallies the outcomes in a
        /// MultiActionCount. A null list is treated as empty, giving zero succeeded and zero
        /// failed. Any completion status other than Succeeded is counted and logged as a failure
        /// and the loop goes on; an exception thrown by TerminateInstance itself is not caught here
        /// and ends the loop, leaving earlier terminations in place.
        /// </summary>
        internal MultiActionCount TerminateInstances(string applicationName, List<Guid> serviceInstanceToTerminate)
        {
            MultiActionCount result = new MultiActionCount();

            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);

            if (serviceInstanceToTerminate == null)
                serviceInstanceToTerminate = new List<Guid>();
            // One connection serves the whole batch, and it is opened even when the list is empty.
            using (BizTalkOperations biztlkOperations = new BizTalkOperations(sqlBuilder.DataSource, sqlBuilder.InitialCatalog))
            {
                foreach (Guid msi in serviceInstanceToTerminate)
                {
                    CompletionStatus completionStatus = biztlkOperations.TerminateInstance(msi);
                    // "terminate" supplies the failure wording and "Terminated" the success
                    // wording of the log lines.
                    EvaluateCompletionStatusAndLog(applicationName, result, msi, completionStatus, "terminate", "Terminated");
                }
            }
            return result;
        }


        /// <summary>
        /// Works like TerminateInstances but calls ResumeInstance; the same null handling,
        /// per-instance tally and absence of exception handling around each call apply.
        /// </summary>
        internal MultiActionCount ResumeInstances(string applicationName, List<Guid> serviceInstanceToResume)
        {
            MultiActionCount result = new MultiActionCount();

            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);

            if (serviceInstanceToResume == null)
                serviceInstanceToResume = new List<Guid>();
            using (BizTalkOperations biztlkOperations = new BizTalkOperations(sqlBuilder.DataSource, sqlBuilder.InitialCatalog))
            {
                foreach (Guid msi in serviceInstanceToResume)
                {
                    CompletionStatus completionStatus = biztlkOperations.ResumeInstance(msi);
                    // "resume" and "Resumed" supply the failure and success wording of the log
                    // lines.
                    EvaluateCompletionStatusAndLog(applicationName, result, msi, completionStatus, "resume", "Resumed");
                }
            }
            return result;
        }

        /// <summary>
        /// Updates the caller's MultiActionCount in place and writes one log line per instance.
        /// Only CompletionStatus.Succeeded counts as success; every other status increments
        /// FailCount and appears in the error message through ToString. For example, three IDs
        /// returning Succeeded, Succeeded and any other status leave SucceedCount at 2 and
        /// FailCount at 1.
        /// </summary>
        internal void EvaluateCompletionStatusAndLog(string applicationName, MultiActionCount result, Guid msi, CompletionStatus completionStatus, string typeNameSingel, string typeNameMulti)
        {
            if (completionStatus == CompletionStatus.Succeeded)
            {
                result.SucceedCount++;
                LogInformation(string.Format("{0} suspended instance '{1}' in BizTalk application '{2}'", typeNameMulti, msi, applicationName));
            }
            else
            {
                result.FailCount++;
                LogError(string.Format("Failed to {0} suspended instance '{1}' in BizTalk application '{2}'. Completion status: {3}", typeNameSingel, msi, applicationName, completionStatus.ToString()));
            }
        }

        #endregion

        #region Create Resources


        /// <summary>
        /// Builds the full resource list for a pass. Applications with at least one MessageBox
        /// instance get resources graded against thresholds by GetInstancesWithBizTalkConnector;
        /// every other application in the dictionary gets resources built from its services but
        /// left at Ok, and no statistics are recorded for it. The dictionary can gain entries,
        /// because the connector adds synthetic applications for empty application names to the
        /// same dictionary object.
        /// </summary>
        public List<Resource> GetInstances(ref Dictionary<int, Application> applications, List<BizTalkService> services)
        {
            var instanceResources = GetInstancesWithBizTalkConnector(applications, services);

            List<Resource> result = new List<Resource>();

            // Flattens the per-application lists in the order the connector's dictionary
            // enumerates them.
            foreach (KeyValuePair<int, List<Resource>> resources in instanceResources)
            {
                result.AddRange(resources.Value);
            }

            // applications already holds any synthetic entries added during the connector call,
            // and those have keys in instanceResources, so they are not built twice here.
            foreach (KeyValuePair<int, Application> item in applications.Where(a => !instanceResources.ContainsKey(a.Key)))
            {
                // Services are matched by ApplicationId, so an application without services gets
                // an empty list; in by-service mode that yields no resources, while the
                // application-wide layout still creates its six.
                List<BizTalkService> sutableServices = GetApplicationServices(services, item.Key);
                result.AddRange(CreateInstanceResourcesForApplication(item.Key, sutableServices));
            }

            return result;
        }



        /// <summary>
        /// Resolves a connection string for the MessageBox database by querying adm_MessageBox in
        /// the management database named in the configured connection string. Each row overwrites
        /// DataSource and InitialCatalog, so with several rows the last one read wins; with no rows
        /// an error is logged and the returned builder still points at the management database.
        /// Other settings, such as credentials, are carried over from the configured string.
        /// </summary>
        private SqlConnectionStringBuilder GetMsgBoxDbConnectionString()
        {
            // Build connection string properties
            var configBuilder = new SqlConnectionStringBuilder();
            configBuilder.ConnectionString = _settings.ConnectionString;
            string dbName = configBuilder.InitialCatalog;


            // Find connection string properties for the BizTalkMsgBoxDb
            using (SqlConnection conn = new SqlConnection(_settings.ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sqlProcRetrieveMsgBox.Replace("BizTalkMgmtDb", dbName.Replace("]", "]]")), conn))
            {
                conn.Open();

                var reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    { // Assumption that there will only be one row here
                        // Resetting the whole connection string before setting the two properties
                        // keeps values from an earlier row out of the next one.
                        configBuilder.ConnectionString = _settings.ConnectionString;
                        // Only the server and database columns are read; the indexes follow the
                        // SELECT order of sqlProcRetrieveMsgBox.
                        configBuilder.DataSource = reader.GetString(0);
                        configBuilder.InitialCatalog = reader.GetString(1);
                    }
                }
                else
                {
                    LogError("No BizTalkMsgBoxDb found");
                }
                reader.Close();
            }

            return configBuilder;

        }

        /// <summary>
        /// Returns one page of suspended instances for display plus the number that matched before
        /// paging. Exactly "Suspended instance(s) (not resumable)" as resourceName selects
        /// Suspended instances of any class; any other value selects SuspendedResumable instances
        /// of the Messaging, Orchestration or IsolatedAdapter classes. A non-empty serviceTypeId
        /// also restricts the result to that service, and each returned instance carries its
        /// messages' context and a body preview.
        /// </summary>
        internal List<ServiceInstance> ActionGetSuspendedInstances(string resourceName, string applicationName, Guid serviceTypeId, int numberOfItems, int page, out int totalNumberOfItemsAvailable)
        {
            // The stopwatch only feeds the debug log lines with the milliseconds elapsed since the
            // call started.
            var wtc = new Stopwatch();
            wtc.Start();

            totalNumberOfItemsAvailable = 0;
            List<ServiceInstance> result = new List<ServiceInstance>();

            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
            using (BizTalkOperations biztlkOperations = new BizTalkOperations(sqlBuilder.DataSource, sqlBuilder.InitialCatalog))
            {
                LogDebug(string.Format("Start Fetching instances time to connect {0} ms", wtc.Elapsed.TotalMilliseconds));

                IEnumerable bHandle = biztlkOperations.GetServiceInstances();
                if (bHandle != null)
                {
                    LogDebug(string.Format("Make sure we have access rights {0} ms", wtc.Elapsed.TotalMilliseconds));
                    List<MessageBoxServiceInstance> smis;
                    try
                    {
                        // Cast is deferred, so the MessageBox read, any access failure and any
                        // element that is not a MessageBoxServiceInstance all surface in ToList;
                        // the exception is logged as a rights problem and rethrown to the caller
                        // unchanged.
                        smis = bHandle.Cast<MessageBoxServiceInstance>().ToList();
                    }
                    catch (Exception e)
                    {
                        LogError("Missing correct rights to access service instances!", e);
                        throw;
                    }

                    LogDebug(string.Format("Access rights OK! {0} ms", wtc.Elapsed.TotalMilliseconds));
                    IEnumerable<MessageBoxServiceInstance> msiPaged;
                    if (serviceTypeId == Guid.Empty)
                    {
                        if (resourceName.Equals("Suspended instance(s) (not resumable)"))
                        {
                            // An empty or null applicationName is turned into null before
                            // comparing, so it matches only instances whose Application is null,
                            // not those whose application is an empty string.
                            msiPaged = smis.Where(msi => msi.InstanceStatus == InstanceStatus.Suspended && msi.Application == (string.IsNullOrEmpty(applicationName) ? null : applicationName));
                        }
                        else
                        {
                            msiPaged = smis.Where(msi => msi.InstanceStatus == InstanceStatus.SuspendedResumable && (msi.Class == ServiceClass.Messaging || msi.Class == ServiceClass.Orchestration || msi.Class == ServiceClass.IsolatedAdapter) && msi.Application == (string.IsNullOrEmpty(applicationName) ? null : applicationName));
                        }
                    }
                    else
                    {
                        if (resourceName.Equals("Suspended instance(s) (not resumable)"))
                        {
                            msiPaged = smis.Where(msi => msi.InstanceStatus == InstanceStatus.Suspended && msi.ServiceTypeID == serviceTypeId && msi.Application == (string.IsNullOrEmpty(applicationName) ? null : applicationName));
                        }
                        else
                        {
                            msiPaged = smis.Where(msi => msi.InstanceStatus == InstanceStatus.SuspendedResumable && (msi.Class == ServiceClass.Messaging || msi.Class == ServiceClass.Orchestration || msi.Class == ServiceClass.IsolatedAdapter) && msi.ServiceTypeID == serviceTypeId && msi.Application == (string.IsNullOrEmpty(applicationName) ? null : applicationName));
                        }
                    }

                    // The total is counted over all matches before Skip and Take; both
                    // enumerations rerun the filter over the in-memory list smis, not over the
                    // MessageBox.
                    totalNumberOfItemsAvailable = msiPaged.Count();
                    int i = 0;
                    // Pages are 1-based, and page 0 or 1 both return the first page. Example: page
                    // 3 with numberOfItems 20 skips 40 and returns matches 41 to 60. A
                    // numberOfItems of 0 or less returns an empty page while the total is still
                    // set.
                    if (page > 1)
                    {
                        msiPaged = msiPaged.Skip((page - 1) * numberOfItems);
                    }
                    foreach (var msi in msiPaged.Take(numberOfItems))
                    {
                        var serviceInstance = this.ConvertMessageBoxServiceInstanceToIMServiceInstance(msi, applicationName);
                        // Index restarts at 0 on every page, so it is the position within the
                        // page, not within all matches; page 3 above gets indexes 0 to 19.
                        serviceInstance.Index = i++;
                        result.Add(serviceInstance);

                    }

                }
            }
            return result;
        }


        /// <summary>
        /// Converts a live MessageBox instance into the ServiceInstance display model. Several
        /// PropertyObject objects are both assigned to named members and added to Properties, so
        /// the Properties list shows them in a fixed order alongside extra error, host and adapter
        /// values. Times are formatted as yyyy-MM-dd HH:mm:ss without time-zone conversion, unlike
        /// ConvertDBServiceInstanceToIMServiceInstance, which converts to local time first.
        /// </summary>
        ServiceInstance ConvertMessageBoxServiceInstanceToIMServiceInstance(MessageBoxServiceInstance msi, string applicationName)
        {
            ServiceInstance serviceInstance = new ServiceInstance();
            serviceInstance.ServiceInstanceId = new PropertyObject() { Name = "ServiceInstanceId", Value = msi.ID.ToString() };
            serviceInstance.ErrorDescription = new PropertyObject() { Name = "ErrorDescription", Value = msi.ErrorDescription };
            serviceInstance.CreationTime = new PropertyObject() { Name = "CreationTime", Value = msi.CreationTime.ToString("yyyy-MM-dd HH:mm:ss") };
            var serviceClass = GetServiceClassName(msi.Class);
            serviceInstance.ServiceClass = new PropertyObject() { Name = "ServiceClass", Value = serviceClass };

            serviceInstance.ServiceName = new PropertyObject() { Name = "ServiceType", Value = msi.ServiceType };
            serviceInstance.ServiceURI = new PropertyObject() { Name = "URI", Value = msi.URI };

            serviceInstance.Properties.Add(serviceInstance.ServiceInstanceId);
            serviceInstance.Properties.Add(new PropertyObject() { Name = "ErrorCategory", Value = string.Format("{0}", msi.ErrorCategory) });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "ErrorCode", Value = msi.ErrorCode });
            serviceInstance.Properties.Add(serviceInstance.ErrorDescription);
            serviceInstance.Properties.Add(new PropertyObject() { Name = "ErrorProcessingServer", Value = msi.ErrorProcessingServer });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "Adapter", Value = msi.Adapter });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "ServiceClass", Value = serviceClass });
            serviceInstance.Properties.Add(serviceInstance.CreationTime);
            serviceInstance.Properties.Add(new PropertyObject() { Name = "HostName", Value = msi.HostName });
            // Enum.GetName yields the member name, for example "SuspendedResumable", and null for
            // a numeric status with no named member.
            serviceInstance.Properties.Add(new PropertyObject() { Name = "InstanceStatus", Value = Enum.GetName(typeof(InstanceStatus), msi.InstanceStatus) });
            serviceInstance.Properties.Add(serviceInstance.ServiceName);
            serviceInstance.Properties.Add(new PropertyObject() { Name = "SuspendTime", Value = msi.SuspendTime.ToString("yyyy-MM-dd HH:mm:ss") });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "URI", Value = msi.URI });


            // Message indexes start at 1, unlike the 0-based Index that the paging caller sets on
            // the instance.
            int i = 1;

            // Any exception while reading messages is swallowed: messages already added stay, the
            // remaining ones are skipped, and the instance is still returned with its properties,
            // so one unreadable message does not fail the whole page.
            try
            {

                if (msi.Messages != null)
                {
                    foreach (var bMsg in msi.Messages)
                    {
                        var m = new CYNOVIK.MonitorAgent.BizTalk.Models.Message();
                        var context = GetContextFromMessage(bMsg);
                        // Context properties are sorted by property name only; entries with the
                        // same name in different namespaces keep their read order, because OrderBy
                        // is stable.
                        m.Context = context.OrderBy(cp => cp.Property).ToList();
                        // Only non-empty message types are recorded, and the same type can appear
                        // more than once when several messages share it.
                        if (!string.IsNullOrEmpty(bMsg.MessageType))
                        {
                            serviceInstance.MessageTypes.Add(bMsg.MessageType);
                        }

                        m.MessageId = bMsg.MessageID;
                        m.MessageIndex = i++;


                        // GetBodyFromMessage returns null when the message has no parts or only
                        // empty parts; FirstBodyPart is then left unset.
                        using (MemoryStream bodyStream = GetBodyFromMessage(bMsg))
                        {
                            if (bodyStream != null)
                            {
                                const int bytesToRead = 1024;
                                // Caps the preview at 1024 characters. A body longer than 1024
                                // bytes, or one reporting length -1, uses 1024; otherwise the
                                // exact length is used, so a 300-byte body gives a 300-character
                                // buffer. Because a UTF-8 character can take several bytes, fewer
                                // characters than bytes may be read, which is why the count
                                // returned by Read is used below.
                                int nrOfBytesToRead = bodyStream.Length > bytesToRead || bodyStream.Length == (-1)
                                    ? bytesToRead
                                    : Convert.ToInt32(bodyStream.Length);

                                char[] buffer = new char[nrOfBytesToRead];

                                int numberOfCharactersRead;
                                // The reader is told UTF-8, but detectEncodingFromByteOrderMarks
                                // is true, so a byte order mark for another Unicode encoding takes
                                // precedence; the reader's buffer size is the same as the read
                                // size.
                                using (StreamReader sr = new StreamReader(bodyStream, Encoding.UTF8, true, nrOfBytesToRead))
                                {
                                    // A single Read call is made; it may return fewer characters
                                    // than requested, and only what it returns becomes the
                                    // preview.
                                    numberOfCharactersRead = sr.Read(buffer, 0, nrOfBytesToRead);
                                }

                                // Only the characters actually read are kept, and trailing NUL
                                // characters are trimmed, so a body padded with zero bytes does
                                // not show them in the preview.
                                m.FirstBodyPart = new string(buffer.Take(numberOfCharactersRead).ToArray()).TrimEnd('\0');
                            }
                        }


                        serviceInstance.Messages.Add(m);
                    }
                }
            }
            catch
            {
            }


            return serviceInstance;

        }

        /// <summary>
        /// Maps ServiceClass values to display text; any value not listed yields an empty string.
        /// </summary>
        private static string GetServiceClassName(ServiceClass serviceClass)
        {
            if (serviceClass == ServiceClass.Messaging)
                return "Messaging";
            else if (serviceClass == ServiceClass.Orchestration)
                return "Orchestration";
            else if (serviceClass == ServiceClass.IsolatedAdapter)
                return "Isolated Adapter";
            else if (serviceClass == ServiceClass.RoutingFailure)
                return "Routing Failure";
            else if (serviceClass == ServiceClass.Tracking)
                return "Tracking";
            else if (serviceClass == ServiceClass.CachingService)
                return "Caching Service";
            else if (serviceClass == ServiceClass.MSMQT)
                return "MSMQT";
            else if (serviceClass == ServiceClass.None)
                return "None";
            return "";
        }

        /// <summary>
        /// Converts a stored suspended-instance record into the ServiceInstanceHistory display
        /// model with the index supplied by the caller. All timestamps are converted to local time
        /// before formatting, and the labels use spaced names such as "Service Instance Id".
        /// EndTime must have a value: the End Time field and both total-time values read
        /// EndTime.Value, which throws InvalidOperationException on a null Nullable.
        /// </summary>
        internal static ServiceInstanceHistory ConvertDBServiceInstanceToIMServiceInstance(SuspendedInstance msi, string applicationName, int i)
        {
            var serviceClass = GetServiceClassName(msi.Class);

            ServiceInstanceHistory serviceInstance = new ServiceInstanceHistory();


            serviceInstance.Index = i;
            serviceInstance.ServiceInstanceId = new PropertyObject() { Name = "Service Instance Id", Value = msi.SuspendedInstanceId.ToString() };
            serviceInstance.ErrorDescription = new PropertyObject() { Name = "Error Description", Value = msi.ErrorDescription };
            serviceInstance.CreationTime = new PropertyObject() { Name = "Creation Time", Value = msi.CreationTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") };
            serviceInstance.EndTime = new PropertyObject() { Name = "End Time", Value = msi.EndTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") };
            // The headline total is rounded down by Floor to whole minutes before formatting with
            // argument 0, while the Properties entry below formats the unrounded difference with
            // argument 1; both measure from CreationTime, not SuspendTime. Example: creation at
            // 10:00:00 and end at 12:34:50 give 2 h 34 min 50 s, floored to 2 h 34 min for the
            // headline.
            serviceInstance.TotalSuspendedTime = new PropertyObject() { Name = "Total Time Suspended", Value = (msi.EndTime.Value - msi.CreationTime).Floor(TimeSpanUnit.Minute).ToReadableString(0) };
            serviceInstance.ServiceClass = new PropertyObject() { Name = "Service Class", Value = serviceClass };
            serviceInstance.ServiceName = new PropertyObject() { Name = "Service Name", Value = msi.ServiceName };
            serviceInstance.ServiceURI = new PropertyObject() { Name = "URI", Value = msi.ServiceURI };

            serviceInstance.Properties.Add(serviceInstance.ServiceInstanceId);
            serviceInstance.Properties.Add(new PropertyObject() { Name = "Error Code", Value = msi.ErrorCode });
            serviceInstance.Properties.Add(serviceInstance.ErrorDescription);
            serviceInstance.Properties.Add(new PropertyObject() { Name = "Service Class", Value = serviceClass });
            serviceInstance.Properties.Add(serviceInstance.ServiceName);
            serviceInstance.Properties.Add(serviceInstance.CreationTime);
            // A missing SuspendTime shows as an empty string instead of throwing.
            serviceInstance.Properties.Add(new PropertyObject() { Name = "Suspend Time", Value = msi.SuspendTime == null ? "" : msi.SuspendTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "Suspend Until Time", Value = msi.EndTime == null ? "" : msi.EndTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "Total Time Suspended", Value = (msi.EndTime.Value - msi.CreationTime).ToReadableString(1) });
            serviceInstance.Properties.Add(new PropertyObject() { Name = "URI", Value = msi.ServiceURI });
            return serviceInstance;
        }


        #region Helper Methods
        /// <summary>
        /// Concatenates the bytes of every non-empty part, in part index order, into one
        /// MemoryStream rewound to position 0. The result is null when the message has no parts or
        /// every part reports zero length; otherwise the caller owns the stream and disposes it.
        /// </summary>
        internal static MemoryStream GetBodyFromMessage(BizTalkMessage msg)
        {
            MemoryStream theBody = null;
            if (msg.PartCount > 0)
            {
                string partName = string.Empty;
                for (int i = 0; i < (int)msg.PartCount; i++)
                {
                    IBaseMessagePart bodyPart = msg.GetPartByIndex(i, out partName);
                    // Parts with zero-length Data are skipped, so a message whose only part is
                    // empty produces null rather than an empty stream.
                    if (bodyPart.Data.Length != 0)
                    {
                        // The stream is created lazily, so null marks the case where no part had
                        // content.
                        if (theBody == null)
                        {
                            theBody = new MemoryStream();
                        }
                        CopyStream(bodyPart.Data, theBody);
                    }
                }
                if (theBody != null)
                {
                    // Rewinding is required because CopyStream leaves the position at the end;
                    // without it the caller's reader would see no data.
                    theBody.Position = 0;
                }
            }
            return theBody;
        }

        /// <summary>
        /// Copies from input's current position to its end in 16 KB chunks, writing at output's
        /// current position; neither stream is rewound or closed. Example: a 40 KB input takes
        /// reads of up to 16, 16 and 8 KB, and a final read returning 0 ends the loop.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }


        /// <summary>
        /// Flattens a message context into ContextProperty entries in index order, keeping
        /// namespace, name and a string form of the value. String arrays are shown in brackets: an
        /// empty array as [], a single element in quotes as ["value"], and longer arrays joined
        /// with Aggregate; every other value uses its string formatting through string.Format.
        /// </summary>
        internal static List<ContextProperty> GetContextFromMessage(BizTalkMessage msg)
        {
            var list = new List<ContextProperty>();

            IBaseMessageContext theContext = msg.Context;
            for (int i = 0; i < theContext.CountProperties; i++)
            {
                string propName = string.Empty;
                string propNs = string.Empty;
                // ReadAt returns the value at position i and outputs its name and namespace;
                // positions run from 0 to CountProperties - 1.
                object propValue = theContext.ReadAt(i, out propName, out propNs);

                string trueValue = "";
                if (propValue.GetType() == typeof(string[]))
                {
                    trueValue = "[]";
                    if (((string[])propValue).Length > 1)
                    {
                        trueValue = string.Format("[{0}]", ((string[])propValue).Aggregate((prev, current) => prev + ", \"" + current + "\""));
                    }
                    else if (((string[])propValue).Length == 1)
                    {
                        trueValue = string.Format("[\"{0}\"]", ((string[])propValue)[0]);
                    }
                }
                else
                {
                    trueValue = string.Format("{0}", propValue);
                }
                list.Add(new ContextProperty() { Namespace = propNs, Property = propName, Value = trueValue });
            }

            return list;
        }
        #endregion

        /// <summary>
        /// Runs one monitoring pass. It loads the IDs of suspended instances already recorded as
        /// active in the database, reads all MessageBox instances once and groups them by
        /// application name. For each group it resolves the application, picks suspended and active
        /// thresholds, records statistics, builds the application's resources and grades them.
        /// Resources are returned keyed by application ID, and database end times are written only
        /// after every group was processed without an exception.
        /// </summary>
        private Dictionary<int, List<Resource>> GetInstancesWithBizTalkConnector(Dictionary<int, Application> applications, List<BizTalkService> services)
        {
            // The found sets collect each suspended instance ID seen in this pass across all
            // applications; the saved sets hold what the database listed as active before the
            // pass. ClearSuspendedInstancesInDatabase closes their difference, and the two kinds
            // are kept apart because every database call is keyed by the numeric InstanceStatus.
            HashSet<Guid> foundSuspendedResumableInstances = new HashSet<Guid>();
            HashSet<Guid> foundSuspendedNotResumableInstances = new HashSet<Guid>();

            HashSet<Guid> savedSuspendedResumableInstanceIds = new HashSet<Guid>();
            HashSet<Guid> savedSuspendedNotResumableInstanceIds = new HashSet<Guid>();

            if (_suspendedInstancesDataAccess != null)
            {
                // Status values are passed as their integer enum values, the same ones used later
                // when ending records, so rows of one kind are never closed by the other kind's
                // pass.
                savedSuspendedResumableInstanceIds = _suspendedInstancesDataAccess.SelectActiveSuspendedInstanceIds((int)InstanceStatus.SuspendedResumable);
                savedSuspendedNotResumableInstanceIds = _suspendedInstancesDataAccess.SelectActiveSuspendedInstanceIds((int)InstanceStatus.Suspended);
            }

            Dictionary<int, List<Resource>> result = new Dictionary<int, List<Resource>>();
            // Set only after the grouping loop completes; any exception, including a failed
            // resource lookup, leaves it false and skips the end-time update, so a partial pass
            // never marks instances as resolved.
            bool allInstancesProcessed = false;
            Stopwatch wtc = new Stopwatch();
            wtc.Start();
            var sqlBuilder = new SqlConnectionStringBuilder();
            sqlBuilder.ConnectionString = _settings.ConnectionString;
            string serverName = sqlBuilder.DataSource;
            string mgmtDatabaseName = sqlBuilder.InitialCatalog;

            using (BizTalkOperations biztlkOperations = new BizTalkOperations(serverName, mgmtDatabaseName))
            {
                LogDebug(string.Format("Start Fetching instances time to connect {0} ms", wtc.Elapsed.TotalMilliseconds));
                // Cast is deferred, so the MessageBox is read, and any access failure raised, only
                // when ToList runs below.
                IEnumerable<MessageBoxServiceInstance> bHandle = biztlkOperations.GetServiceInstances().Cast<MessageBoxServiceInstance>();
                if (bHandle != null)
                {
                    List<MessageBoxServiceInstance> smis;
                    try
                    {
                        LogDebug(string.Format("Make sure we have access rights {0} ms", wtc.Elapsed.TotalMilliseconds));
                        try
                        {
                            // The rethrown exception lands in this method's outer catch, which
                            // logs it again, so an access failure reaches the caller as an empty
                            // dictionary rather than an exception.
                            smis = bHandle.ToList();
                        }
                        catch (Exception e)
                        {
                            LogError("Missing correct rights to access service instances!", e);
                            throw;
                        }

                        LogDebug(string.Format("Access rights OK! {0} ms", wtc.Elapsed.TotalMilliseconds));
                        // GroupBy keeps null, empty and whitespace-only application names as
                        // separate keys, and each of them goes through the synthetic-application
                        // branch below.
                        var groupedByApplication = smis.GroupBy(t => t.Application).ToList();
                        LogDebug(string.Format("{0} application groups found", groupedByApplication.Count));
                        // Synthetic application IDs count down from int.MaxValue, one per
                        // empty-named group. Example: the first such group gets ID 2147483647 and
                        // the name suffix #1, from int.MaxValue - applicationMinusKey + 1; the
                        // second gets 2147483646 and #2.
                        int applicationMinusKey = int.MaxValue;
                        foreach (var instancesByA in groupedByApplication)
                        {
                            string instancesByApplicationKey = instancesByA.Key;
                            // Applications are matched by exact, case-sensitive name with ==; a
                            // group with a non-empty name that matches no application is only
                            // logged and produces no resources.
                            var application = applications.Where(a => a.Value.Name == instancesByApplicationKey).Select(a => a.Value).FirstOrDefault();

                            // if the application key is empty we create a new application
                            // this happens when the BizTalk application attribute isn't set for a service
                            if (string.IsNullOrEmpty(instancesByApplicationKey) || instancesByApplicationKey.Length == 0 || instancesByApplicationKey.Trim().Length == 0)
                            {
                                LogDebug("Application key is empty. Creating new application.");

                                var unknownApplicationName = string.Format("Application name not found or does not exist any more #{0}", int.MaxValue - applicationMinusKey + 1);
                                // The new application is added and used only when its ID is not
                                // already in the dictionary; the counter moves down either way, so
                                // the next empty group gets the next ID.
                                if (!applications.ContainsKey(applicationMinusKey))
                                {
                                    var newApplication = new Application()
                                    {
                                        ApplicationId = applicationMinusKey,
                                        Name = unknownApplicationName,
                                        Description = "Application name not found or does not exist any more."
                                    };
                                    applications.Add(applicationMinusKey, newApplication);
                                    application = newApplication;
                                }
                                applicationMinusKey--;
                            }

                            if (application != null)
                            {
                                var instances = instancesByA;

                                var siAppThresholds = new List<SpecificSuspendedInstancesByServiceThreshold>();

                                // suspended instances
                                CountAndTimeSpanThreshold suspendedInstanceThreshold;
                                // Without by-service evaluation, an application entry found with
                                // Strings.Compare on the application name wins, otherwise the
                                // global threshold applies. With by-service evaluation, the
                                // application entry supplies its per-port thresholds whenever it
                                // exists, but its own counts and time spans replace the global
                                // ones only when UseGlobalThresholds is false.
                                if (_settings.SuspendedInstancesByService == false)
                                {
                                    suspendedInstanceThreshold = _settings.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold.FirstOrDefault(s => Strings.Compare(s.ApplicationName, application.Name, true));
                                    if (suspendedInstanceThreshold == null)
                                    {
                                        suspendedInstanceThreshold = _settings.SuspendedInstancesThreshold;
                                    }
                                }
                                else
                                {
                                    var appSetting = _settings.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold.FirstOrDefault(s => Strings.Compare(s.ApplicationName, application.Name, true));

                                    if (appSetting != null)
                                    {
                                        siAppThresholds = appSetting.SpecificServicesThreshold;
                                    }

                                    if (appSetting != null && appSetting.UseGlobalThresholds == false)
                                    {
                                        suspendedInstanceThreshold = appSetting;
                                    }
                                    else
                                    {
                                        suspendedInstanceThreshold = _settings.SuspendedInstancesThreshold;
                                    }
                                }

                                // Active thresholds allow an application-specific entry in both
                                // modes, falling back to the global values.
                                CountThreshold activeInstancesThreshold = _settings.ActiveInstancesThreshold.SpecificActiveInstancesThreshold.FirstOrDefault(s => Strings.Compare(s.ApplicationName, application.Name, true));
                                if (activeInstancesThreshold == null)
                                {
                                    activeInstancesThreshold = _settings.ActiveInstancesThreshold;
                                }


                                var applicationServices = GetApplicationServices(services, application.ApplicationId);
                                // Statistics are recorded before resources are built and graded,
                                // so they are kept even when a resource lookup below throws.
                                CreateInstancesMetrics(applicationServices, instancesByA);

                                // Resources start at Ok with empty LogText; the evaluation calls
                                // below can only raise them to Warning or Error.
                                var instanceResources = CreateInstanceResourcesForApplication(application.ApplicationId, applicationServices);

                                // Where is deferred, so each use below filters the group again,
                                // and the per-service loops narrow it further by ServiceTypeID.
                                var resumableSuspendedInstances = instances.Where(i => i.InstanceStatus == InstanceStatus.SuspendedResumable);
                                if (resumableSuspendedInstances != null)
                                {
                                    LogDebug("Resumable instances found");

                                    // Save listed suspended instances to database
                                    SaveSuspendedInstancesToDatabase(services, foundSuspendedResumableInstances, savedSuspendedResumableInstanceIds, resumableSuspendedInstances);

                                    if (_settings.SuspendedInstancesByService == false)
                                    {
                                        // First throws when no resource has this category, which
                                        // ends the pass through the outer catch; in this mode
                                        // CreateInstanceResourcesForApplication always creates
                                        // one.
                                        var resumableResource = instanceResources.Where(r => r.CategoryId == BizTalkCategories.SuspendedInstanceResumable).First();
                                        EvaluateSuspendedInstances(suspendedInstanceThreshold, resumableResource, resumableSuspendedInstances);
                                    }
                                    else
                                    {
                                        foreach (var s in applicationServices)
                                        {
                                            // A per-port threshold applies only when both the port
                                            // name and the port kind match, Receive with a receive
                                            // location and Send with a send port; otherwise the
                                            // application-level threshold chosen above is used.
                                            CountAndTimeSpanThreshold sat = siAppThresholds.Where(si => si.PortName == s.Name && ComparerPortType(si.PortType, s.Type)).FirstOrDefault();

                                            if (sat == null)
                                            {
                                                sat = suspendedInstanceThreshold;
                                            }

                                            // The lookup relies on GetCategory and GetName
                                            // yielding the same CategoryId and Name that
                                            // CreateInstanceResourcesForApplication gave this
                                            // service's resource; a service without such a
                                            // resource makes First throw and ends the pass.
                                            var categoryId = s.GetCategory(BizTalkCategories.SuspendedInstanceResumable);
                                            var resourceName = s.GetName("Suspended instance(s) (resumable)");
                                            var resource = instanceResources.Where(r => r.CategoryId == categoryId && r.Name == resourceName).First();
                                            // Only this service's instances are graded against its
                                            // resource; a service with none keeps Ok, because
                                            // EvaluateSuspendedInstances returns on a zero count.
                                            EvaluateSuspendedInstances(sat, resource, resumableSuspendedInstances.Where(i => i.ServiceTypeID == s.Id));
                                        }
                                    }
                                }

                                var notResumableSuspendedInstances = instances.Where(i => i.InstanceStatus == InstanceStatus.Suspended);
                                if (notResumableSuspendedInstances != null)
                                {
                                    LogDebug("Not resumable instances found.");

                                    // Save listed suspended instances to database
                                    SaveSuspendedInstancesToDatabase(services, foundSuspendedNotResumableInstances, savedSuspendedNotResumableInstanceIds, notResumableSuspendedInstances);

                                    if (_settings.SuspendedInstancesByService == false)
                                    {


                                        var notResumableResource = instanceResources.Where(r => r.CategoryId == BizTalkCategories.SuspendedInstanceNotResumable).First();
                                        // Grades the application-wide not-resumable resource
                                        // against the same application-level threshold used for
                                        // resumable instances.
                                        EvaluateSuspendedInstances(suspendedInstanceThreshold, notResumableResource, notResumableSuspendedInstances);
                                    }
                                    else
                                    {
                                        foreach (var s in applicationServices)
                                        {
                                            CountAndTimeSpanThreshold sat = siAppThresholds.Where(si => si.PortName == s.Name && ComparerPortType(si.PortType, s.Type)).FirstOrDefault();

                                            if (sat == null)
                                            {
                                                sat = suspendedInstanceThreshold;
                                            }


                                            // Unlike the resumable loop, category and name are
                                            // computed inside the predicate for each resource
                                            // compared; the selected resource is the same.
                                            var notResumableResource = instanceResources.Where(r => r.CategoryId == s.GetCategory(BizTalkCategories.SuspendedInstanceNotResumable) && r.Name == s.GetName("Suspended instance(s) (not resumable)")).First();
                                            EvaluateSuspendedInstances(sat, notResumableResource, notResumableSuspendedInstances.Where(i => i.ServiceTypeID == s.Id));
                                        }
                                    }
                                }

                                if (_settings.SuspendedInstancesByService == false)
                                {
                                    // In this mode every Active instance of the application is
                                    // counted against the single application-wide resource.
                                    var activeResource = instanceResources.Where(r => r.CategoryId == BizTalkCategories.Active).First();
                                    EvaluateActiveInstances(activeInstancesThreshold, activeResource, instances.Where(i => i.InstanceStatus == InstanceStatus.Active));
                                }
                                else
                                {
                                    foreach (var s in applicationServices)
                                    {
                                        var activeResource = instanceResources.Where(r => r.CategoryId == s.GetCategory(BizTalkCategories.Active) && r.Name == s.GetName("Active instance(s)")).First();
                                        // Each service's active resource is graded with the
                                        // application-level active threshold; per-port settings
                                        // are not consulted for active instances.
                                        EvaluateActiveInstances(activeInstancesThreshold, activeResource, instances.Where(i => i.ServiceTypeID == s.Id && i.InstanceStatus == InstanceStatus.Active));
                                    }
                                }

                                // Each application ID can be added once per pass; Dictionary.Add
                                // throws on a repeated key, which would end the pass through the
                                // outer catch.
                                result.Add(application.ApplicationId, instanceResources);
                            }
                            else
                            {
                                LogDebug(string.Format("Application with key '{0}' not found.", instancesByApplicationKey));
                            }

                        }
                        allInstancesProcessed = true;


                    }
                    catch (Exception ex)
                    {
                        LogError("Exception occurred while looping through instances", ex);
                    }

                }
            }

            // Set end date for resolved suspended instances in database
            if (allInstancesProcessed)
            {
                // Runs after the BizTalkOperations connection is disposed and only for a complete
                // pass; with the database disabled both calls return at once.
                ClearSuspendedInstancesInDatabase((int)InstanceStatus.SuspendedResumable, foundSuspendedResumableInstances, savedSuspendedResumableInstanceIds);
                ClearSuspendedInstancesInDatabase((int)InstanceStatus.Suspended, foundSuspendedNotResumableInstances, savedSuspendedNotResumableInstanceIds);
            }


            LogDebug(string.Format("Fetching instances ended {0} ms", wtc.Elapsed.TotalMilliseconds));

            wtc.Stop();

            return result;
        }

        /// <summary>
        /// Closes database records for suspended instances that were active before this pass but
        /// were not seen in it. Example: saved {A, B, C} and found {B, C, D} end only A, while D
        /// was inserted during the pass by SaveSuspendedInstancesToDatabase. An exception stops the
        /// remaining updates and is logged, not rethrown.
        /// </summary>
        private void ClearSuspendedInstancesInDatabase(int suspendedInstanceType, HashSet<Guid> foundSuspendedInstances, HashSet<Guid> savedSuspendedInstances)
        {
            if (_suspendedInstancesDataAccess != null)
            {
                try
                {
                    var resolvedInstances = savedSuspendedInstances.Except(foundSuspendedInstances).ToList();

                    // One timestamp serves the whole batch, so all instances resolved in the same
                    // pass share one end time.
                    DateTime utcFinnishedDateTime = DateTime.UtcNow;

                    foreach (Guid g in resolvedInstances)
                    {
                        _suspendedInstancesDataAccess.EndLogDateTime(g, suspendedInstanceType, utcFinnishedDateTime);
                    }

                }
                catch (Exception e)
                {
                    LogError("Exception occurred setting enddate for instances in database", e);
                }
            }

        }

        /// <summary>
        /// For each suspended instance, records its ID in the found set and inserts a database row
        /// only when the ID was not listed as active before the pass, so an instance suspended
        /// across many passes is inserted once. An exception is logged and ends the loop, leaving
        /// the rest of this group neither inserted nor added to the found set. The services list is
        /// handed to the SuspendedInstance constructor.
        /// </summary>
        private void SaveSuspendedInstancesToDatabase(List<BizTalkService> services, HashSet<Guid> foundSuspendedInstances, HashSet<Guid> oldSuspendedInstances, IEnumerable<MessageBoxServiceInstance> suspendedInstances)
        {
            if (_suspendedInstancesDataAccess != null)
            {
                try
                {
                    foreach (var i in suspendedInstances)
                    {
                        foundSuspendedInstances.Add(i.ID);

                        if (!oldSuspendedInstances.Contains(i.ID))
                        {
                            _suspendedInstancesDataAccess.Insert(new SuspendedInstance(i, services));
                        }
                    }

                }
                catch (Exception e)
                {
                    LogError("Exception occurred saving instance to database", e);
                }
            }
        }

        /// <summary>
        /// Receive matches only receive locations and Send matches only send ports. No other
        /// combination matches.
        /// </summary>
        private bool ComparerPortType(SuspendedInstansesPortType portType, int type)
        {
            if (portType == SuspendedInstansesPortType.Receive && type == BizTalkCategories.ReceiveLocation)
            {
                return true;
            }
            else if (portType == SuspendedInstansesPortType.Send && type == BizTalkCategories.SendPort)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets Error when the number of active instances is strictly above ErrorThreshold,
        /// otherwise Warning when strictly above WarningThreshold, and otherwise leaves the
        /// resource as it is. With WarningThreshold 10 and ErrorThreshold 50, 51 instances give
        /// Error, 11 to 50 give Warning, and 10 or fewer leave Ok.
        /// </summary>
        private static void EvaluateActiveInstances(CountThreshold activeInstancesThreshold, Resource resource, IEnumerable<MessageBoxServiceInstance> serviceInstance)
        {
            var count = serviceInstance.Count();

            if (count > activeInstancesThreshold.ErrorThreshold)
            {
                resource.LogText = string.Format("Active instances{0}", DETECTED);
                resource.StatusCode = ResourceStatusCode.Error;
            }
            else if (count > activeInstancesThreshold.WarningThreshold)
            {
                resource.LogText = string.Format("Active instances{0}", DETECTED);
                resource.StatusCode = ResourceStatusCode.Warning;
            }
        }

        /// <summary>
        /// Grades suspended instances by count and by the age of the longest-suspended one. A count
        /// above ErrorThreshold gives Error at once and skips the age check. Otherwise a count
        /// above WarningThreshold gives Warning, and if either time span is positive the age can
        /// then set Error or Warning. Example: thresholds 5 and 20, WarningTimeSpan 30 minutes,
        /// ErrorTimeSpan 2 hours, 3 instances, oldest suspended 45 minutes ago: the count raises
        /// nothing, and the age exceeds 30 minutes but not 2 hours, giving Warning.
        /// </summary>
        private static void EvaluateSuspendedInstances(CountAndTimeSpanThreshold suspendedInstancesThreshold, Resource resource, IEnumerable<MessageBoxServiceInstance> serviceInstance)
        {
            // The count is checked first so that .Min() is never called on an empty collection.
            int instancesCount = serviceInstance.Count();

            if (instancesCount == 0)
                return;

            if (instancesCount > suspendedInstancesThreshold.ErrorThreshold)
            {
                resource.LogText = string.Format("Suspended instances{0}", DETECTED);
                resource.StatusCode = ResourceStatusCode.Error;
            }
            else
            {
                if (instancesCount > suspendedInstancesThreshold.WarningThreshold)
                {
                    resource.LogText = string.Format("Suspended instances{0}", DETECTED);
                    resource.StatusCode = ResourceStatusCode.Warning;
                }

                if (suspendedInstancesThreshold.ErrorTimeSpan.TotalMilliseconds > 0 || suspendedInstancesThreshold.WarningTimeSpan.TotalMilliseconds > 0)
                {
                    // Min picks the earliest SuspendTime; it never runs on an empty sequence
                    // because of the return above.
                    DateTime dateTimeMinus = (serviceInstance.Min(s => s.SuspendTime));
                    TimeSpan suspendedTime;

                    // Comparing against UtcNow or Now according to the value's Kind keeps both
                    // sides on the same clock; an Unspecified kind is treated as local time.
                    if (dateTimeMinus.Kind == DateTimeKind.Utc)
                        suspendedTime = DateTime.UtcNow - dateTimeMinus;
                    else
                        suspendedTime = DateTime.Now - dateTimeMinus;

                    // The Error test applies only when ErrorTimeSpan is positive, so a zero error
                    // span leaves grading to the Warning test.
                    if (suspendedInstancesThreshold.ErrorTimeSpan.TotalMilliseconds > 0 && suspendedTime > suspendedInstancesThreshold.ErrorTimeSpan)
                    {
                        resource.LogText = string.Format("Suspended instances{0}", DETECTED);
                        resource.StatusCode = ResourceStatusCode.Error;
                    }
                    else if (suspendedTime > suspendedInstancesThreshold.WarningTimeSpan)
                    {
                        resource.LogText = string.Format("Suspended instances{0}", DETECTED);
                        resource.StatusCode = ResourceStatusCode.Warning;
                    }
                }
            }
        }


        /// <summary>
        /// Appends one InstancesStatistic per service of the application, all stamped with one UTC
        /// time, counting that service's instances in this group by status. A service with no
        /// instances still gets an entry with zero counts, and instances whose ServiceTypeID
        /// matches no listed service are not counted in any entry.
        /// </summary>
        private void CreateInstancesMetrics(List<BizTalkService> applicationServices, IGrouping<string, MessageBoxServiceInstance> instancesByApplication)
        {
            var dateTime = DateTime.UtcNow;
            foreach (var applicationService in applicationServices)
            {
                var instancesStatistic = new InstancesStatistic() { LogDateTime = dateTime, ApplicationId = applicationService.ApplicationId, ServiceId = applicationService.Id };
                var instancesByService = instancesByApplication.Where(i => i.ServiceTypeID == applicationService.Id);
                if (instancesByService != null)
                {
                    var instances = instancesByService.Where(i => i.InstanceStatus == InstanceStatus.SuspendedResumable);
                    if (instances != null)
                    {
                        instancesStatistic.SuspendedResumableInstances = instances.Count();
                    }

                    instances = instancesByService.Where(i => i.InstanceStatus == InstanceStatus.Suspended);
                    if (instances != null)
                    {
                        instancesStatistic.SuspendedNotResumableInstances = instances.Count();
                    }

                    instances = instancesByService.Where(i => i.InstanceStatus == InstanceStatus.Active);
                    if (instances != null)
                    {
                        instancesStatistic.ActiveInstances = instances.Count();
                    }

                    instances = instancesByService.Where(i => i.InstanceStatus == InstanceStatus.Dehydrated);
                    if (instances != null)
                    {
                        instancesStatistic.DehydratedOrchestrationInstances = instances.Count();
                    }

                    // Instances whose numeric status equals 256 are counted as ScheduledInstances;
                    // the test compares the raw integer rather than a named InstanceStatus member.
                    instances = instancesByService.Where(i => (int)i.InstanceStatus == 256);
                    if (instances != null)
                    {
                        instancesStatistic.ScheduledInstances = instances.Count();
                    }

                    instances = instancesByService.Where(i => i.InstanceStatus == InstanceStatus.ReadyToRun);
                    if (instances != null)
                    {
                        instancesStatistic.ReadyToRunInstances = instances.Count();
                    }
                }

                _instancesStatistics.Add(instancesStatistic);
            }


        }

        /// <summary>
        /// Returns the list itself rather than a copy, so callers see later appends, and any change
        /// a caller makes is made to the list this helper keeps appending to.
        /// </summary>
        public List<InstancesStatistic> GetInstancesMetrics()
        {
            return _instancesStatistics;
        }


        /// <summary>
        /// Returns a new list of the services whose ApplicationId equals applicationId, in input
        /// order.
        /// </summary>
        internal List<BizTalkService> GetApplicationServices(List<BizTalkService> services, int applicationId)
        {
            return services.Where(s => s.ApplicationId == applicationId).ToList();
        }

        /// <summary>
        /// Builds the Ok resources for one application. With SuspendedInstancesByService each
        /// orchestration gets six resources and each receive port and send port five, without a
        /// dehydrated count, named through service.GetName; services of other types get none.
        /// Otherwise the application gets six application-wide resources with fixed names.
        /// UseDetailedDescription adds Description texts and, in by-service mode, orders the
        /// services. An exception is logged and the resources built so far are returned.
        /// </summary>
        private List<Resource> CreateInstanceResourcesForApplication(int applicationId, List<BizTalkService> services)
        {

            List<Resource> result = new List<Resource>();
            List<string> resourcesNames = new List<string>();

            try
            {
                if (_settings.UseDetailedDescription)
                {
                    if (_settings.SuspendedInstancesByService)
                    {
                        // Sorting by name and then by descending version puts same-named services
                        // next to each other, highest version first.
                        foreach (BizTalkService service in services.OrderBy(s => s.Name).ThenByDescending(s => s.Version))
                        {
                            if (service.Type == BizTalkCategories.Orchestration)
                            {
                                int count;
                                // Detects repeated orchestration names case-insensitively: the
                                // first "Orders" is recorded as is, the second as "Orders [1]",
                                // the third as "Orders [2]". In this branch the unique name is
                                // only tracked in resourcesNames, and resource names come from
                                // service.GetName.
                                var nameRes = GetUniqueNameAndCount(resourcesNames, service.Name, out count);
                                if (nameRes != null)
                                {
                                    resourcesNames.Add(nameRes);
                                }
                                else
                                {
                                    resourcesNames.Add(service.Name);
                                }

                                // The grading pass looks this resource up again with the same
                                // suffix text passed to GetName, so the suffix literals here and
                                // in GetInstancesWithBizTalkConnector have to stay identical.
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (resumable)"),
                                    CategoryId = BizTalkCategories.Orchestration_SuspendedInstanceResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended resumable instances grouped by BizTalk Application name. A large number of suspended instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (not resumable)"),
                                    CategoryId = BizTalkCategories.Orchestration_SuspendedInstanceNotResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended not resumable instances grouped by BizTalk Application name. A large number of suspended not resumable instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                // Dehydrated resources use the plain Dehydrated category in every
                                // layout, with no orchestration-specific variant.
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Dehydrated orchestration instance(s)"),
                                    CategoryId = BizTalkCategories.Dehydrated,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended resumable instances grouped by BizTalk Application name. A large number of suspended instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Active instance(s)"),
                                    CategoryId = BizTalkCategories.Orchestration_Active,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of active instances grouped by BizTalk Application name. The service instance is currently in memory.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Scheduled instance(s)"),
                                    CategoryId = BizTalkCategories.Orchestration_Scheduled,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of scheduled instances grouped by BizTalk Application name. Scheduled is a ready-to-run sub-state in which a service is ready to process but will commence processing only within a specified window of time (service window). The service window can be specified by the user in the properties dialog box for the port. Outside of that service window, the service is shown as 'scheduled.' Note that when you suspend a scheduled instance and then resume it, the instance goes into a dehydrated state.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Ready to run instance(s)"),
                                    CategoryId = BizTalkCategories.Orchestration_ReadyToRun,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of ready to run instances grouped by BizTalk Application name. A service instance has received an activation message, but hasn't started yet. When the number of ready-to-run instances continually increases, the resources to process the workload may be insufficient or unavailable.",
                                    LogText = ""
                                });

                            }
                            else if (service.Type == BizTalkCategories.ReceivePort)
                            {
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (resumable)"),
                                    CategoryId = BizTalkCategories.ReceivePort_SuspendedInstanceResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended resumable instances grouped by BizTalk Application name. A large number of suspended instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (not resumable)"),
                                    CategoryId = BizTalkCategories.ReceivePort_SuspendedInstanceNotResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended not resumable instances grouped by BizTalk Application name. A large number of suspended not resumable instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Active instance(s)"),
                                    CategoryId = BizTalkCategories.ReceivePort_Active,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of active instances grouped by BizTalk Application name. The service instance is currently in memory.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Scheduled instance(s)"),
                                    CategoryId = BizTalkCategories.ReceivePort_Scheduled,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of scheduled instances grouped by BizTalk Application name. Scheduled is a ready-to-run sub-state in which a service is ready to process but will commence processing only within a specified window of time (service window). The service window can be specified by the user in the properties dialog box for the port. Outside of that service window, the service is shown as 'scheduled.' Note that when you suspend a scheduled instance and then resume it, the instance goes into a dehydrated state.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Ready to run instance(s)"),
                                    CategoryId = BizTalkCategories.ReceivePort_ReadyToRun,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of ready to run instances grouped by BizTalk Application name. A service instance has received an activation message, but hasn't started yet. When the number of ready-to-run instances continually increases, the resources to process the workload may be insufficient or unavailable.",
                                    LogText = ""
                                });
                            }
                            else if (service.Type == BizTalkCategories.SendPort)
                            {
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (resumable)"),
                                    CategoryId = BizTalkCategories.SendPort_SuspendedInstanceResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended resumable instances grouped by BizTalk Application name. A large number of suspended instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (not resumable)"),
                                    CategoryId = BizTalkCategories.SendPort_SuspendedInstanceNotResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of Suspended not resumable instances grouped by BizTalk Application name. A large number of suspended not resumable instances may bloat your messagebox and decrease performance.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Active instance(s)"),
                                    CategoryId = BizTalkCategories.SendPort_Active,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of active instances grouped by BizTalk Application name. The service instance is currently in memory.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Scheduled instance(s)"),
                                    CategoryId = BizTalkCategories.SendPort_Scheduled,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of scheduled instances grouped by BizTalk Application name. Scheduled is a ready-to-run sub-state in which a service is ready to process but will commence processing only within a specified window of time (service window). The service window can be specified by the user in the properties dialog box for the port. Outside of that service window, the service is shown as 'scheduled.' Note that when you suspend a scheduled instance and then resume it, the instance goes into a dehydrated state.",
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Ready to run instance(s)"),
                                    CategoryId = BizTalkCategories.SendPort_ReadyToRun,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    Description = "Monitor the count of ready to run instances grouped by BizTalk Application name. A service instance has received an activation message, but hasn't started yet. When the number of ready-to-run instances continually increases, the resources to process the workload may be insufficient or unavailable.",
                                    LogText = ""
                                });
                            }
                        }

                    }
                    else
                    {
                        // Application-wide layout: fixed names and plain categories, which the
                        // grading pass finds by CategoryId alone.
                        result.Add(
                            new Resource()
                            {
                                Name = "Suspended instance(s) (resumable)",
                                CategoryId = BizTalkCategories.SuspendedInstanceResumable,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                Description =
                                    "Monitor the count of Suspended resumable instances grouped by BizTalk Application name. A large number of suspended instances may bloat your messagebox and decrease performance.",
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Suspended instance(s) (not resumable)",
                                CategoryId = BizTalkCategories.SuspendedInstanceNotResumable,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                Description =
                                    "Monitor the count of Suspended not resumable instances grouped by BizTalk Application name. A large number of suspended not resumable instances may bloat your messagebox and decrease performance.",
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Dehydrated orchestration instance(s)",
                                CategoryId = BizTalkCategories.Dehydrated,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                Description =
                                    "Monitor the count of Suspended resumable instances grouped by BizTalk Application name. A large number of suspended instances may bloat your messagebox and decrease performance.",
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Active instance(s)",
                                CategoryId = BizTalkCategories.Active,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                Description =
                                    "Monitor the count of active instances grouped by BizTalk Application name. The service instance is currently in memory.",
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Scheduled instance(s)",
                                CategoryId = BizTalkCategories.Scheduled,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                Description =
                                    "Monitor the count of scheduled instances grouped by BizTalk Application name. Scheduled is a ready-to-run sub-state in which a service is ready to process but will commence processing only within a specified window of time (service window). The service window can be specified by the user in the properties dialog box for the port. Outside of that service window, the service is shown as 'scheduled.' Note that when you suspend a scheduled instance and then resume it, the instance goes into a dehydrated state.",
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Ready to run instance(s)",
                                CategoryId = BizTalkCategories.ReadyToRun,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                Description =
                                    "Monitor the count of ready to run instances grouped by BizTalk Application name. A service instance has received an activation message, but hasn't started yet. When the number of ready-to-run instances continually increases, the resources to process the workload may be insufficient or unavailable.",
                                LogText = ""
                            });
                    }
                }
                else
                {
                    if (_settings.SuspendedInstancesByService)
                    {
                        // Services are taken in input order here, so which of several same-named
                        // orchestrations keeps the bare name depends on the caller's ordering.
                        foreach (BizTalkService service in services)
                        {
                            if (service.Type == BizTalkCategories.Orchestration)
                            {
                                int count;
                                var nameRes = GetUniqueNameAndCount(resourcesNames, service.Name, out count);
                                if (nameRes != null)
                                {
                                    // The unique name is stored on the service as NewName before
                                    // GetName is called for its resources. Assigning a field
                                    // through the foreach variable compiles only for a reference
                                    // type, so the change is made on the caller's BizTalkService
                                    // objects and outlives this call.
                                    service.NewName = nameRes;
                                    resourcesNames.Add(nameRes);
                                }
                                else
                                {
                                    resourcesNames.Add(service.Name);
                                }

                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (resumable)"),
                                    CategoryId = BizTalkCategories.Orchestration_SuspendedInstanceResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (not resumable)"),
                                    CategoryId = BizTalkCategories.Orchestration_SuspendedInstanceNotResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Dehydrated orchestration instance(s)"),
                                    CategoryId = BizTalkCategories.Dehydrated,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Active instance(s)"),
                                    CategoryId = BizTalkCategories.Orchestration_Active,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Scheduled instance(s)"),
                                    CategoryId = BizTalkCategories.Orchestration_Scheduled,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Ready to run instance(s)"),
                                    CategoryId = BizTalkCategories.Orchestration_ReadyToRun,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });

                            }
                            else if (service.Type == BizTalkCategories.ReceivePort)
                            {
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (resumable)"),
                                    CategoryId = BizTalkCategories.ReceivePort_SuspendedInstanceResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (not resumable)"),
                                    CategoryId = BizTalkCategories.ReceivePort_SuspendedInstanceNotResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Active instance(s)"),
                                    CategoryId = BizTalkCategories.ReceivePort_Active,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Scheduled instance(s)"),
                                    CategoryId = BizTalkCategories.ReceivePort_Scheduled,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Ready to run instance(s)"),
                                    CategoryId = BizTalkCategories.ReceivePort_ReadyToRun,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                            }
                            else if (service.Type == BizTalkCategories.SendPort)
                            {
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (resumable)"),
                                    CategoryId = BizTalkCategories.SendPort_SuspendedInstanceResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Suspended instance(s) (not resumable)"),
                                    CategoryId = BizTalkCategories.SendPort_SuspendedInstanceNotResumable,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Active instance(s)"),
                                    CategoryId = BizTalkCategories.SendPort_Active,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Scheduled instance(s)"),
                                    CategoryId = BizTalkCategories.SendPort_Scheduled,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                                result.Add(new Resource()
                                {
                                    Name = service.GetName("Ready to run instance(s)"),
                                    CategoryId = BizTalkCategories.SendPort_ReadyToRun,
                                    ApplicationId = applicationId,
                                    StatusCode = ResourceStatusCode.Ok,
                                    LogText = ""
                                });
                            }
                        }

                    }
                    else
                    {
                        // Same fixed set as the detailed application-wide layout, without
                        // Description texts.
                        result.Add(
                            new Resource()
                            {
                                Name = "Suspended instance(s) (resumable)",
                                CategoryId = BizTalkCategories.SuspendedInstanceResumable,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Suspended instance(s) (not resumable)",
                                CategoryId = BizTalkCategories.SuspendedInstanceNotResumable,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Dehydrated orchestration instance(s)",
                                CategoryId = BizTalkCategories.Dehydrated,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Active instance(s)",
                                CategoryId = BizTalkCategories.Active,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Scheduled instance(s)",
                                CategoryId = BizTalkCategories.Scheduled,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                LogText = ""
                            });
                        result.Add(
                            new Resource()
                            {
                                Name = "Ready to run instance(s)",
                                CategoryId = BizTalkCategories.ReadyToRun,
                                ApplicationId = applicationId,
                                StatusCode = ResourceStatusCode.Ok,
                                LogText = ""
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Exception occurred while creating resources for service instances.", ex);
            }

            return result;
        }


        /// <summary>
        /// Counts up from 0 while the candidate name is already in the list, where candidate 0 is
        /// the bare resourceName and candidate n is "resourceName [n]", comparing
        /// case-insensitively. Returns null with nameCount 0 when the bare name is free, otherwise
        /// "resourceName [n]" for the first free n. Example: with "Orders" and "orders [1]"
        /// present, "Orders" finds 0 and 1 taken and returns "Orders [2]" with nameCount 2.
        /// </summary>
        private static string GetUniqueNameAndCount(IEnumerable<string> result, string resourceName, out int nameCount)
        {
            int count = 0;
            // string.Compare with true ignores case, and the whole list is scanned again for each
            // candidate.
            while (result.Any(r => string.Compare(r, String.Format("{0}{1}", resourceName, AppendCount(count)), true) == 0))
            {
                count++;
            }

            nameCount = count;

            if (count > 0)
            {
                return string.Format("{0} [{1}]", resourceName, count);
            }
            return null;
        }

        /// <summary>
        /// Produces the candidate suffix: " [n]" for positive n and an empty string for 0 or
        /// negative values.
        /// </summary>
        private static string AppendCount(int count)
        {
            if (count > 0)
            {
                return string.Format(" [{0}]", count);
            }
            return string.Empty;
        }


        /// <summary>
        /// Turns a statistics history into one red line data set labelled with key, with one point
        /// per entry in history order. Only SuspendedResumable and Suspended select a series; any
        /// other status returns a data set with no points. A null or empty history returns an empty
        /// list, and each entry must be an InstancesStatistic, because the foreach casts it
        /// explicitly and throws InvalidCastException otherwise.
        /// </summary>
        internal static List<LineDoubleDataSet> ConvertInstancesToLineIntDataSet(string key, List<IStatistic> history, InstanceStatus instanceStatus)
        {
            List<LineDoubleDataSet> result = new List<LineDoubleDataSet>();
            if (history != null && history.Count > 0)
            {
                LineDoubleDataSet dataSet = new LineDoubleDataSet();
                ((GraphDataSetLine)dataSet).label = key;
                dataSet.data = new List<double>();
                DataSetHelper.SetColor(dataSet, DefaultColor.Red);

                if (instanceStatus == InstanceStatus.SuspendedResumable)
                {
                    foreach (InstancesStatistic statistic in history)
                    {
                        dataSet.data.Add(statistic.SuspendedResumableInstances);
                    }
                }
                else if (instanceStatus == InstanceStatus.Suspended)
                {
                    foreach (InstancesStatistic statistic in history)
                    {
                        dataSet.data.Add(statistic.SuspendedNotResumableInstances);
                    }
                }

                result.Add(dataSet);
            }
            return result;
        }

        /// <summary>
        /// Derives a file name for a message. An MSMQ Label context property is taken first, but a
        /// file adapter ReceivedFileName overrides it when present and is reduced to its file-name
        /// part. If neither yields a non-blank value, the content type picks the name
        /// file.&lt;extension&gt;, with file.out for any unlisted type. Examples: ReceivedFileName
        /// C:\in\order.xml gives "order.xml"; no matching context and content type
        /// "application/json" gives "file.json". Namespaces and property names are matched through
        /// Strings.Compare.
        /// </summary>
        internal static string GetPhysicalId(List<ContextProperty> messageContext, string contentType)
        {
            string physicalId = "";

            var contextProperty = messageContext.FirstOrDefault(mc => Strings.Compare(mc.Namespace, "http://schemas.microsoft.com/BizTalk/2003/msmq-properties", true) && Strings.Compare(mc.Property, "Label", true));
            if (contextProperty != null)
            {
                physicalId = contextProperty.Value;
            }

            contextProperty = messageContext.FirstOrDefault(mc => Strings.Compare(mc.Namespace, "http://schemas.microsoft.com/BizTalk/2003/file-properties", true) && Strings.Compare(mc.Property, "ReceivedFileName", true));
            if (contextProperty != null)
            {
                // A null value becomes "" before Path.GetFileName; a value that GetFileName
                // rejects keeps its full text, because the exception is swallowed.
                physicalId = contextProperty.Value ?? "";
                try
                {
                    physicalId = Path.GetFileName(physicalId);
                }
                catch
                {
                }
            }

            // IsNullOrWhiteSpace also covers a null MSMQ Label value, which then falls through to
            // the content-type mapping.
            if (string.IsNullOrWhiteSpace(physicalId))
            {
                switch (contentType)
                {
                    case "text/xml":
                        physicalId = "xml";
                        break;
                    case "application/json":
                        physicalId = "json";
                        break;
                    case "image/x-compressed":
                        physicalId = "zip";
                        break;
                    case "application/pdf":
                        physicalId = "pdf";
                        break;
                    case "application/png":
                        physicalId = "png";
                        break;
                    case "application/gif":
                        physicalId = "gif";
                        break;
                    case "application/jpeg":
                        physicalId = "jpeg";
                        break;
                    case "application/bmp":
                        physicalId = "bmp";
                        break;
                    case "application/rar":
                        physicalId = "rar";
                        break;
                    case "image/x-icon":
                        physicalId = "ico";
                        break;
                }

                // Only the listed types set a value above; a C# string switch is exact and
                // case-sensitive, so "Text/XML" ends up as file.out.
                if (!string.IsNullOrWhiteSpace(physicalId))
                {
                    physicalId = string.Format("file.{0}", physicalId);
                }
                else
                {
                    physicalId = "file.out";
                }
            }

            return physicalId;
        }

        #endregion
    }
}
