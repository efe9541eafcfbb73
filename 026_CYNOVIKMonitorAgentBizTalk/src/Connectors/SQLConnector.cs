/*
 * Reads the configuration of a BizTalk group from its management database and turns the rows into
 * model objects and into monitoring resources that carry a status code and a log text. Each query
 * method opens its own SqlConnection from the settings' connection string and replaces the text
 * BizTalkMgmtDb in its SQL with the initial catalog named in that connection string. It then reads
 * the rows with a SqlDataReader, drops names that match the configured regex filters, and writes
 * elapsed times to the debug log. The Get...Resources methods build on the Select methods and also
 * drop items whose application id is missing from, or null in, the applications dictionary given
 * to the constructor. Some SQL lives in inline constants and some in embedded resource scripts,
 * and the cached database version decides which of two send-port scripts is used.
 * GetGroupInformation combines the group row with the results of several other queries into one
 * object.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.MonitorAgent.BizTalk.Connectors.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;
using VALRITO.Libraries.Common.Sql;
using VALRITO.Libraries.Common.Assemblies;
using System.Reflection;
using System.Diagnostics;
using Application = CYNOVIK.Libraries.Contracts.DataContracts.Application;
using System.Text.RegularExpressions;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.BizTalk.Connectors
{
    /// <summary>
    /// Implements the connector interface on top of the log4net logger base class, which supplies
    /// LogDebug and LogError. The base constructor receives the settings and the logger name.
    /// </summary>
    public class SQLConnector : Log4NetLogger, EvsaVelTalkConnector
    {
        /// <summary>
        /// Every inline query names the database BizTalkMgmtDb, and each method swaps that text for
        /// the connection string's catalog before running it. WITH(NOLOCK) reads without waiting on
        /// locks, so a row can reflect changes that are not yet committed.
        /// </summary>
        private const string sqlSelectApplicatons = @"SELECT [nID], [nvcName], [nvcDescription], [isDefault] FROM [BizTalkMgmtDb].[dbo].[bts_application] WITH(NOLOCK)";
        private const string sqlSelectSendPorts = @"SELECT [nvcName], [nvcDescription], [nPortStatus], [nTracking], [nApplicationID], [bTwoWay] FROM [BizTalkMgmtDb].[dbo].[bts_sendport] WITH(NOLOCK)";
        /// <summary>
        /// {0} is either empty or ", [uidGUID]", and {1} is 1 or 0. For example,
        /// SelectSendPorts(true, true) produces "...[bTwoWay] , [uidGUID] FROM ... WHERE [bTwoWay]
        /// = 1", which puts the GUID at ordinal 6, the position GetSendPorts reads when includeGUID
        /// is set.
        /// </summary>
        private const string sqlSelectSendPortsWhereTwoWay = @"SELECT [nvcName], [nvcDescription], [nPortStatus], [nTracking], [nApplicationID], [bTwoWay]{0} FROM [BizTalkMgmtDb].[dbo].[bts_sendport] WITH(NOLOCK) WHERE [bTwoWay] = {1}";
        private const string sqlSelectReceiveLocations = @"SELECT RL.[Name], RL.[Description], RL.[Disabled], RP.[nTracking], RP.[nApplicationID] FROM [BizTalkMgmtDb].[dbo].[adm_ReceiveLocation] RL WITH(NOLOCK) JOIN [BizTalkMgmtDb].[dbo].[bts_receiveport] RP WITH(NOLOCK) ON RL.[ReceivePortId] = RP.[nID]";
        /// <summary>
        /// Selects the same columns as the unfiltered receive-location query, plus RP.[bTwoWay] at
        /// ordinal 5, and only {0}, the 1 or 0 flag, is filled in. SelectReceiveLocations reads
        /// ordinals 0 to 4 only, so the extra column has no effect on the models it builds.
        /// </summary>
        private const string sqlSelectReceiveLocationsWhereTwoWay = @"SELECT RL.[Name], RL.[Description], RL.[Disabled], RP.[nTracking], RP.[nApplicationID], RP.[bTwoWay] FROM [BizTalkMgmtDb].[dbo].[adm_ReceiveLocation] RL WITH(NOLOCK) JOIN [BizTalkMgmtDb].[dbo].[bts_receiveport] RP WITH(NOLOCK) ON RL.[ReceivePortId] = RP.[nID] WHERE [bTwoWay] = {0}";
        /// <summary>
        /// {0} either adds uidGUID at ordinal 5 or adds nothing, and {1} is the two-way flag as 1
        /// or 0. The private SelectReceivePorts overload reads the GUID from ordinal 5 when its
        /// includeGUID argument is true.
        /// </summary>
        private const string sqlSelectReceivePortsWhereTwoWay = @"SELECT [nvcName], [nvcDescription], [nTracking], [nApplicationID], [bTwoWay]{0} FROM [BizTalkMgmtDb].[dbo].[bts_receiveport] WITH(NOLOCK) WHERE [bTwoWay] = {1}";
        private const string sqlSelectSendPortGroups = @"SELECT [nvcName], [nvcDescription], [nPortStatus], [nApplicationID] FROM [BizTalkMgmtDb].[dbo].[bts_sendportgroup] WITH(NOLOCK)";
        /// <summary>
        /// The column order matches the ordinals read in SelectAllOrchestrationsWithHostId: name 0,
        /// description 1, status 2, application id 3, admin host id 4 and assembly version 5.
        /// </summary>
        private const string sqlSelectOrchestrations = @"SELECT O.[nvcFullName], O.[nvcDescription], O.[nOrchestrationStatus], A.[nApplicationID], O.[nAdminHostID] AS [HostId], [A].[nvcVersion] AS [Version] FROM [BizTalkMgmtDb].[dbo].[bts_orchestration] O WITH(NOLOCK) JOIN [BizTalkMgmtDb].[dbo].[bts_assembly] A WITH(NOLOCK) ON O.[nAssemblyID] = A.[nID]";
        /// <summary>
        /// Inner-joins StaticTrackingInfo on the orchestration GUID, so an orchestration with no
        /// row in that table is left out of the result. The ImgData column at ordinal 7 is the blob
        /// whose first byte becomes the Tracking value.
        /// </summary>
        private const string sqlSelectOrchestrationsWithTracking = @"SELECT O.[uidGUID], O.[nvcFullName], O.[nvcDescription], O.[nOrchestrationStatus], A.[nApplicationID], O.[nAdminHostID] AS [HostId], [A].[nvcVersion] AS[Version], STI.[imgData] AS [ImgData] FROM[BizTalkMgmtDb].[dbo].[bts_orchestration] O WITH(NOLOCK) JOIN [BizTalkMgmtDb].[dbo].[bts_assembly] A WITH(NOLOCK) ON O.[nAssemblyID] = A.[nID] JOIN[BizTalkMgmtDb].[dbo].[StaticTrackingInfo] STI ON STI.[uidServiceId] = O.[uidGUID]";
        /// <summary>
        /// Maps application ids to application contracts and holds the same dictionary object the
        /// caller passed in. A resource is kept only if its application id is present here with a
        /// non-null value.
        /// </summary>
        private Dictionary<int, Application> _applications;

        /// <summary>
        /// The connection string for every query and the application and resource filter lists all
        /// come from these settings.
        /// </summary>
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Built once per instance by placing the three category ids as literal values in the
        /// fourth column, which GetServices reads as the service type with GetInt32. UNION merges
        /// orchestrations, receive ports and send ports into rows of GUID, name, application id,
        /// type and version, and removes exact duplicate rows. Ports get an empty version string.
        /// </summary>
        private string sqlSelectServices = string.Format("SELECT O.[uidGUID], O.[nvcFullName] , A.[nApplicationID], {0}, A.[nvcVersion] FROM [BizTalkMgmtDb].[dbo].[bts_orchestration] O WITH(NOLOCK) JOIN [BizTalkMgmtDb].[dbo].[bts_assembly] A WITH(NOLOCK) ON O.[nAssemblyID] = A.[nID] UNION SELECT uidGUID, nvcName, nApplicationID, {1}, '' FROM [BizTalkMgmtDb].[dbo].[bts_receiveport] WITH (NOLOCK) UNION SELECT uidGUID, nvcName, nApplicationID, {2}, '' FROM [BizTalkMgmtDb].[dbo].[bts_sendport] WITH (NOLOCK)", BizTalkCategories.Orchestration, BizTalkCategories.ReceivePort, BizTalkCategories.SendPort);

        /// <summary>
        /// Both parameters are passed by ref, but only their current objects are stored. The
        /// settings must actually be an ExtendedServiceSettings, or the cast throws
        /// InvalidCastException. Because the dictionary is kept by reference, entries the caller
        /// adds or removes later change which resources the Get...Resources methods keep.
        /// </summary>
        public SQLConnector(ref IServiceSettings settings, ref Dictionary<int, Application> applications)
            : base(ref settings, "SQLConnector")
        {
            _settings = (ExtendedServiceSettings) settings;
            _applications = applications;
        }

        public Version BizTalkVersion()
        {
            var cache = new Cache();
            // A cache miss returns null, and the cast leaves it null, which triggers the database
            // read below.
            var bizTalkVersion = (Version) cache.Get("bizTalkVersion");
            if (bizTalkVersion == null) //Lazy load and cache the version
            {
                try
                {
                    const string sqlSelectBizTalkVersion = @"SELECT [DatabaseMajor], [DatabaseMinor], [ProductBuildNumber], [ProductRevision] FROM [BizTalkMgmtDb].[dbo].[BizTalkDBVersion]";
                    using(var conn = new SqlConnection(_settings.ConnectionString))
                    {
                        conn.Open();
                        var builder = new SqlConnectionStringBuilder();
                        builder.ConnectionString = _settings.ConnectionString;
                        // The catalog rewrite lets the same SQL run against a management database
                        // with any name, as long as the connection string's Initial Catalog names
                        // it.
                        var command = new SqlCommand(sqlSelectBizTalkVersion.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                        var dataReader = command.ExecuteReader();
                        if (dataReader.HasRows)
                        {
                            // If several rows come back, the last one wins. Each of the four
                            // columns must be a non-null int, otherwise GetInt32 throws and the
                            // catch below supplies the default.
                            while (dataReader.Read())
                            {
                                bizTalkVersion = new Version(dataReader.GetInt32(0), dataReader.GetInt32(1),
                               dataReader.GetInt32(2), dataReader.GetInt32(3));
                            }
                        }
                    }
                    if (bizTalkVersion == null) //Default
                    {
                        bizTalkVersion = new Version(0, 0, 0, 0);
                    }
                    // Stored with high priority and a lifetime argument of 60*60 = 3600.
                    cache.Add("bizTalkVersion", bizTalkVersion, CachePriority.High, 60*
                              60);
                }
                catch (Exception ex)
                {
                    // The fallback set here is not added to the cache, so the next call tries the
                    // database again.
                    LogError("Failed to get BizTalk version! Use default 0.0.0.0", ex);
                    bizTalkVersion = new Version(0, 0, 0, 0);
                }
            }
            return bizTalkVersion;
        }

        /// <summary>
        /// Returns every application whose name matches no application filter, and marks the
        /// default application by putting a fixed text before its description. It does not check
        /// the _applications dictionary, so it can return applications that the resource methods
        /// would skip.
        /// </summary>
        public List<BizTalkApplication> SelectAllApplications()
        {
            var btsApplications = new List<BizTalkApplication>();

            // The first debug entry measures opening the connection plus running the query. The
            // second measures the whole read, including the filtering.
            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                // Runs the inline application query against the catalog from the connection
                // string. There are no parameters because the query has no conditions.
                var command = new SqlCommand(sqlSelectApplicatons.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Applications time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        // Filtering
                        var name = dataReader.GetString(1);
                        // The name at ordinal 1 is checked before the model is built, so a
                        // filtered application costs no further column reads.
                        if (IsApplicationFiltered(name))
                        {
                            continue;
                        }


                        var btsApplication = new BizTalkApplication
                            {
                                ApplicationId = dataReader.GetInt32(0),
                                Name = name,
                                Description = dataReader.GetNullOrString(2)
                            };

                        // Ordinal 3 is isDefault. For example, a default application described as
                        // "Orders" ends up with "[This Application is configured as default
                        // Application] Orders", and one with a NULL description gets the bracketed
                        // text alone.
                        if (dataReader.GetBoolean(3)) //Default
                        {
                            if (btsApplication.Description == null)
                                btsApplication.Description = "[This Application is configured as default Application]";
                            else
                                btsApplication.Description = string.Format("[This Application is configured as default Application] {0}", btsApplication.Description);
                        }
                        btsApplications.Add(btsApplication);
                    }
                }
                else
                {
                    LogDebug("No Applications found");
                }
                // The reader is closed explicitly, and the connection itself is disposed when the
                // using block ends.
                dataReader.Close();

                LogDebug(string.Format("Fetching Applications ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return btsApplications;
        }

        /// <summary>
        /// Turns the filtered application list into a dictionary keyed by application id, the same
        /// type the constructor takes. Dictionary.Add throws ArgumentException if two applications
        /// share an id.
        /// </summary>
        public Dictionary<int, Application> GetApplicationResources()
        {
            var result = new Dictionary<int, Application>();
            var applications = SelectAllApplications();
            foreach (var application in applications)
            {
                var resourceApplication = new Application();
                resourceApplication.ApplicationId = application.ApplicationId;
                resourceApplication.Name = application.Name;
                resourceApplication.Description = application.Description;

                // When the model's IsDefault flag is set, the marker text is placed before the
                // description with a CRLF between them. A null description receives only the
                // shorter marker.
                if (application.IsDefault )
                {
                    if (resourceApplication.Description == null)
                        resourceApplication.Description = "[This Application is configured as default Application]";
                    else
                        resourceApplication.Description = string.Format("[This Application is configured as the default BizTalk Application]\r\n{0}", resourceApplication.Description);
                }

                result.Add(resourceApplication.ApplicationId, resourceApplication);
            }
            return result;
        }

        /// <summary>
        /// Returns true when any configured application filter's regex matches the name. An empty
        /// filter list gives false. Any exception, such as an invalid pattern, a null filter list
        /// or a null name, is swallowed and also gives false, so the application is kept.
        /// </summary>
        private bool IsApplicationFiltered(string name)
        {
            var result = false;
            try
            {
                // Regex.IsMatch accepts a match anywhere in the input. A filter of "Test" hides
                // both "Test" and "MyTestApp" unless the pattern is anchored with ^ and $.
                if (_settings.ApplicationFilters.Any(f => Regex.IsMatch(name, f.Filter)))
                {
                    result = true;
                }
            }
            catch
            {

            }
            return result;
        }

        /// <summary>
        /// Applies the same rule as IsApplicationFiltered but uses the resource filter list. It is
        /// called for send ports, receive locations, receive ports, send port groups, hosts and
        /// orchestrations, though not for adapters or services.
        /// </summary>
        private bool IsResourceFiltered(string name)
        {
            var result = false;
            try
            {
                if (_settings.ResourceFilters.Any(f => Regex.IsMatch(name, f.Filter)))
                {
                    result = true;
                }
            }
            catch
            {

            }
            return result;
        }

        /// <summary>
        /// Returns only one-way or only two-way send ports. includeGUID both adds the uidGUID
        /// column to the SQL and tells the reader to read it, so the two settings always agree.
        /// </summary>
        public List<BizTalkSendPort> SelectSendPorts(bool isTwoWay, bool includeGUID = false)
        {
            return GetSendPorts(string.Format(sqlSelectSendPortsWhereTwoWay, includeGUID ? " , [uidGUID]" : "", isTwoWay ? 1 : 0), includeGUID);
        }

        /// <summary>
        /// Uses the query without a two-way condition or a GUID column, so the Id of each returned
        /// port is left unset.
        /// </summary>
        public List<BizTalkSendPort> SelectAllSendPorts()
        {
            return GetSendPorts(sqlSelectSendPorts);
        }

        /// <summary>
        /// Shared reader for both send-port queries. Ordinals 0 to 5 must match the SELECT lists:
        /// name, description, status, tracking, application id and two-way flag. The includeGUID
        /// flag must match whether the SQL has a seventh column.
        /// </summary>
        private List<BizTalkSendPort> GetSendPorts(string sql, bool includeGUID = false)
        {
            var btsSendPorts = new List<BizTalkSendPort>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                // The SQL arrives fully formatted, and only the database name is rewritten here.
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Send Ports time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(0);
                        // Filtering
                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }
                        var btsSendPort = new BizTalkSendPort
                        {
                            Name = name,
                            Description = dataReader.GetNullOrString(1),
                            PortStatus = dataReader.GetInt32(2),
                            Tracking = dataReader.GetInt32(3),
                            ApplicationId = dataReader.GetInt32(4),
                            IsTwoWay = dataReader.GetBoolean(5),
                        };
                        // A precondition: includeGUID may be true only when the query has uidGUID
                        // at ordinal 6, which SelectSendPorts ensures.
                        if (includeGUID)
                        {
                            // GetSqlGuid returns a SqlGuid, and the explicit cast converts it to a
                            // System.Guid.
                            btsSendPort.Id = (Guid) dataReader.GetSqlGuid(6);
                        }
                        btsSendPorts.Add(btsSendPort);
                    }
                }
                else
                {
                    LogDebug("No Send Ports found");
                }
                dataReader.Close();
                LogDebug(string.Format("Fetching Send Ports ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return btsSendPorts;
        }

        /// <summary>
        /// Lists the adapters for one host by running an embedded SQL script. No name filters and
        /// no application check are applied, so every row returned becomes an adapter.
        /// </summary>
        public List<BizTalkAdapter> SelectAllAdaptersByHostId(int hostId)
        {
            var adapters = new List<BizTalkAdapter>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var resourceName = "SelectAdaptersByHostId";
                // Loads the script text from this assembly's embedded resources by its manifest
                // name, which must match exactly. The catalog rewrite only affects text in the
                // script that spells BizTalkMgmtDb.
                var sql = EmbeddedResources.GetString(string.Format("IM.MonitorAgent.BizTalk.Sql.{0}.sql", resourceName), Assembly.GetAssembly(typeof(SQLConnector)));
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                // The host id goes in as a typed int parameter, not as text in the SQL, so the
                // script must refer to @hostId.
                var parameter = new SqlParameter("@hostId", hostId);
                parameter.SqlDbType = System.Data.SqlDbType.Int;

                command.Parameters.Add(parameter);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Adapters time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(1);

                        // Ordinals follow the embedded script: adapter id 0, name 1, description
                        // 2, direction 3, host id 4.
                        var adapter = new BizTalkAdapter
                        {
                            AdapterId = dataReader.GetInt32(0),
                            Name = name,
                            Description = dataReader.GetNullOrString(2),
                            Direction = dataReader.GetInt32(3),
                            HostId = dataReader.GetInt32(4),
                        };

                        adapters.Add(adapter);
                    }
                }
                else
                {
                    LogDebug("No Adapters found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Adapters ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return adapters;
        }

        /// <summary>
        /// Returns the filtered send ports together with their adapter and host ids. The script is
        /// chosen by the database version, and the two-way flag and GUID are not read.
        /// </summary>
        public List<BizTalkSendPort> SelectAllSendPortsWithHostId()
        {
            var btsSendPorts = new List<BizTalkSendPort>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var resourceName = "SelectSendPortsWithHostId";
                if (BizTalkVersion() < new Version(3, 10, 229, 0))
                {
                    resourceName = "SelectSendPortsWithHostIdPre2013";
                }
                var sql = EmbeddedResources.GetString(string.Format("IM.MonitorAgent.BizTalk.Sql.{0}.sql", resourceName), Assembly.GetAssembly(typeof(SQLConnector)));
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Send Ports time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(0);
                        // Filtering
                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }
                        // Both scripts must return name, description, status, tracking, adapter
                        // id, application id and host id at ordinals 0 to 6.
                        var btsSendPort = new BizTalkSendPort
                        {
                            Name = name,
                            Description = dataReader.GetNullOrString(1),
                            PortStatus = dataReader.GetInt32(2),
                            Tracking = dataReader.GetInt32(3),
                            AdapterId = dataReader.GetInt32(4),
                            ApplicationId = dataReader.GetInt32(5),
                            HostId = dataReader.GetInt32(6),
                        };

                        btsSendPorts.Add(btsSendPort);
                    }
                }
                else
                {
                    LogDebug("No Send Ports found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Send Ports ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return btsSendPorts;
        }

        /// <summary>
        /// Turns the filtered send ports into resources in the send-port category. Each resource
        /// gets a status code and log text taken from the port status.
        /// </summary>
        public List<Resource> GetSendPortResources()
        {
            var result = new List<Resource>();
            var sendPorts = SelectAllSendPorts();
            foreach (var sendPort in sendPorts)
            {
                // A port whose application id is missing from _applications, or maps to null
                // there, produces no resource. This limits the output to the applications held in
                // that dictionary.
                if (!_applications.ContainsKey(sendPort.ApplicationId) || _applications[sendPort.ApplicationId] == null)
                {
                    continue;
                }
                var resource = new Resource
                    {
                        ApplicationId = sendPort.ApplicationId,
                        Name = sendPort.Name,
                        Description = sendPort.Description,
                        CategoryId = BizTalkCategories.SendPort
                    };
                // Check status code
                switch (sendPort.PortStatus)
                {
                    // Port status mapping: 3 gives Ok, 2 gives Warning and 1 gives Error. Any
                    // other value, including 0, becomes Unknown.
                    case 3: //Started
                        resource.LogText = "Started";
                        resource.StatusCode = ResourceStatusCode.Ok;
                        break;
                    case 2: //Stopped
                        resource.StatusCode = ResourceStatusCode.Warning;
                        resource.LogText = "Send Port is in stopped state, stockpiling new messages and is currently not transmitting any messages in queue";
                        break;
                    case 1: //Unenlisted
                        resource.StatusCode = ResourceStatusCode.Error;
                        resource.LogText = "Send Port is unenlisted and no more messages will be queued for transmission (potentially missing work to be done)";
                        break;
                    default:
                        resource.LogText = "Port state is unknown";
                        resource.StatusCode = ResourceStatusCode.Unknown;
                        break;
                }
                result.Add(resource);
            }
            return result;
        }

        /// <summary>
        /// Returns the filtered receive locations with their host ids, read through an embedded
        /// script instead of the inline query.
        /// </summary>
        public List<BizTalkReceiveLocation> SelectAllReceiveLocationsWithHostId()
        {
            var receiveLocations = new List<BizTalkReceiveLocation>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var resourceName = "SelectReceiveLocationsWithHostId";
                var sql = EmbeddedResources.GetString(string.Format("IM.MonitorAgent.BizTalk.Sql.{0}.sql", resourceName), Assembly.GetAssembly(typeof(SQLConnector)));
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Receive Locations time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(0);
                        // Filtering
                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }

                        // Ordinal 2 holds the Disabled flag, so 0 means enabled and any non-zero
                        // value means disabled. HostId at ordinal 5 comes only from the embedded
                        // script.
                        var receiveLocation = new BizTalkReceiveLocation
                        {
                            Name = name,
                            Description = dataReader.GetNullOrString(1),
                            Enabled = dataReader.GetInt32(2) == 0,
                            Tracking = dataReader.GetInt32(3),
                            ApplicationId = dataReader.GetInt32(4),
                            HostId = dataReader.GetInt32(5)
                        };

                        receiveLocations.Add(receiveLocation);
                    }
                }
                else
                {
                    LogDebug("No Receive Locations found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Receive Locations ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return receiveLocations;
        }

        /// <summary>
        /// The flag becomes 1 or 0 in the WHERE clause. The returned models carry no two-way flag
        /// because the reader never reads ordinal 5.
        /// </summary>
        public List<BizTalkReceiveLocation> SelectReceiveLocationsWhereTwoWay(bool isTwoWay)
        {
            return SelectReceiveLocations(string.Format(sqlSelectReceiveLocationsWhereTwoWay, isTwoWay ? 1 : 0));
        }

        /// <summary>
        /// Uses the query without a two-way condition, so both one-way and two-way locations are
        /// returned.
        /// </summary>
        public List<BizTalkReceiveLocation> SelectAllReceiveLocations()
        {
            return SelectReceiveLocations(sqlSelectReceiveLocations);
        }

        /// <summary>
        /// Shared reader for both receive-location queries. It reads ordinals 0 to 4 (name,
        /// description, disabled flag, tracking and application id), so HostId is not set here.
        /// </summary>
        private List<BizTalkReceiveLocation> SelectReceiveLocations(string sql, bool includeGUID = false)
        {
            var btsReceiveLocations = new List<BizTalkReceiveLocation>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Receive Locations time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(0);
                        // Filtering
                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }

                        // The disabled column is read as an Int32, so the SQL has to return it as
                        // an int.
                        var btsReceiveLocation = new BizTalkReceiveLocation
                        {
                            Name = name,
                            Description = dataReader.GetNullOrString(1),
                            Enabled = dataReader.GetInt32(2) == 0,
                            Tracking = dataReader.GetInt32(3),
                            ApplicationId = dataReader.GetInt32(4),
                        };
                        btsReceiveLocations.Add(btsReceiveLocation);
                    }
                }
                else
                {
                    LogDebug("No Receive Locations found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Receive Locations ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return btsReceiveLocations;
        }

        /// <summary>
        /// Formats the receive-port query with or without the uidGUID column and with the two-way
        /// flag as 1 or 0. It then hands the SQL and includeGUID to the private overload, so the
        /// two always agree.
        /// </summary>
        public List<BizTalkReceivePort> SelectReceivePorts(bool isTwoWay, bool includeGUID = false)
        {
            return SelectReceivePorts(string.Format(sqlSelectReceivePortsWhereTwoWay, includeGUID ? ", [uidGUID]" : "", isTwoWay ? 1 : 0), includeGUID);
        }

        /// <summary>
        /// Reads name, description, tracking, application id and the two-way flag at ordinals 0 to
        /// 4, and reads the GUID at ordinal 5 only when includeGUID is true.
        /// </summary>
        private List<BizTalkReceivePort> SelectReceivePorts(string sql, bool includeGUID = false)
        {
            var btsReceivePorts = new List<BizTalkReceivePort>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Receive Locations time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(0);
                        // Filtering
                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }

                        var btsReceivePort = new BizTalkReceivePort
                        {
                            Name = name,
                            Description = dataReader.GetNullOrString(1),
                            Tracking = dataReader.GetInt32(2),
                            ApplicationId = dataReader.GetInt32(3),
                            IsTwoWay = dataReader.GetBoolean(4),
                        };
                        if (includeGUID)
                        {
                            // The explicit cast turns the SqlGuid from ordinal 5 into a
                            // System.Guid.
                            btsReceivePort.Id = (Guid) dataReader.GetSqlGuid(5);
                        }

                        btsReceivePorts.Add(btsReceivePort);
                    }
                }
                else
                {
                    LogDebug("No Receive Locations found");
                }

                dataReader.Close();
                LogDebug(string.Format("Fetching Receive Locations ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return btsReceivePorts;
        }

        /// <summary>
        /// Turns the filtered receive locations into resources in the receive-location category. A
        /// location whose application is missing from _applications, or null there, is skipped.
        /// </summary>
        public List<Resource> GetReceiveLocationResources()
        {
            var result = new List<Resource>();
            var receiveLocations = SelectAllReceiveLocations();
            foreach (var receiveLocation in receiveLocations)
            {
                if (!_applications.ContainsKey(receiveLocation.ApplicationId) || _applications[receiveLocation.ApplicationId] == null)
                {
                    continue;
                }
                var resource = new Resource();
                resource.Name = receiveLocation.Name;
                resource.Description = receiveLocation.Description;
                resource.ApplicationId = receiveLocation.ApplicationId;
                resource.CategoryId = BizTalkCategories.ReceiveLocation;
                // There is no middle state: an enabled location is Ok, and a disabled one is Error
                // rather than Warning.
                if(receiveLocation.Enabled){
                    resource.LogText = "Enabled";
                    resource.StatusCode = ResourceStatusCode.Ok;
                }else{
                    resource.StatusCode = ResourceStatusCode.Error;
                    resource.LogText = "Disabled";
                }
                result.Add(resource);
            }
            return result;
        }

        /// <summary>
        /// Builds send port group resources straight from the reader, without an intermediate model
        /// list.
        /// </summary>
        public List<Resource> GetSendPortGroups()
        {
            var result = new List<Resource>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var command = new SqlCommand(sqlSelectSendPortGroups.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Send Port Groups time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        // The application check runs before the name filter, so rows for
                        // applications not in _applications are skipped without evaluating any
                        // regex.
                        var applicationId = dataReader.GetInt32(3);
                        if (!_applications.ContainsKey(applicationId) || _applications[applicationId] == null)
                        {
                            continue;
                        }
                        var name = dataReader.GetString(0);
                        // Filtering
                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }
                        var resource = new Resource();
                        resource.Name = name;
                        resource.Description = dataReader.GetNullOrString(1);
                        resource.ApplicationId = applicationId;
                        resource.CategoryId = BizTalkCategories.SendPortGroup;

                        // Check status code
                        switch (dataReader.GetInt32(2))
                        {
                            // Send port groups use their own mapping. 3 is Ok, 2 (stopped) is
                            // Error and 1 (bound) is Warning, which differs from send ports, where
                            // stopped is a Warning. Any other value becomes Unknown.
                            case 3: //Started
                                resource.LogText = "Started";
                                resource.StatusCode = ResourceStatusCode.Ok;
                                break;
                            case 2: //Stopped
                                resource.StatusCode = ResourceStatusCode.Error;
                                resource.LogText = "Send Port Group is in stopped state";
                                break;
                            case 1: //Bound
                                resource.StatusCode = ResourceStatusCode.Warning;
                                resource.LogText = "Send Port Group is in bound state. Send port group is currently not transmitting any messages";
                                break;
                            default:
                                resource.LogText = "Send Port Group state is unknown";
                                resource.StatusCode = ResourceStatusCode.Unknown;
                                break;
                        }

                        result.Add(resource);
                    }
                }
                else
                {
                    LogDebug("No Send Port Groups found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Send Port Groups ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return result;
        }

        /// <summary>
        /// Lists hosts and their host instances from an embedded script and drops host names
        /// matched by a resource filter. The application dictionary is not consulted.
        /// </summary>
        public List<BizTalkServiceHost> SelectHostAndHostInstancesInformation()
        {
            var serviceHosts = new List<BizTalkServiceHost>();
            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var resourceName = "SelectHostAndHostInstancesInformation";
                var sql = EmbeddedResources.GetString(string.Format("IM.MonitorAgent.BizTalk.Sql.{0}.sql", resourceName), Assembly.GetAssembly(typeof(SQLConnector)));
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Host and Host instances, time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var host = dataReader.GetString(0);

                        if (IsResourceFiltered(host))
                        {
                            continue;
                        }

                        // Ordinals 3 and 5 of the script are not read here. Server at ordinal 2 is
                        // read with GetString, so a NULL there throws.
                        var serviceHost = new BizTalkServiceHost
                        {
                            Host = host,
                            HostId = dataReader.GetInt32(1),
                            Server = dataReader.GetString(2),
                            Description = dataReader.GetNullOrString(4),
                            NTGroupName = dataReader.GetNullOrString(7),
                        };

                        // IsDisabled is set only when ordinal 6 is non-null, and only the value 1
                        // counts as disabled. A NULL leaves the model's default value.
                        if (!dataReader.IsDBNull(6))
                        {
                            serviceHost.IsDisabled = dataReader.GetInt32(6)==1;
                        }

                        serviceHosts.Add(serviceHost);
                    }
                }
                else
                {
                    LogDebug("No Host And/or Host Instances found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Host And Host Instances ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return serviceHosts;
        }

        /// <summary>
        /// Like SelectAllOrchestrationsWithHostId, but also returns the orchestration GUID and a
        /// tracking byte. The inner join drops orchestrations that have no static tracking row.
        /// </summary>
        public List<BizTalkOrchestration> SelectAllOrchestrationsWithTracking()
        {
            var orchestrations = new List<BizTalkOrchestration>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var sql = sqlSelectOrchestrationsWithTracking;
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Orchestrations time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(1);

                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }

                        var orchestration = new BizTalkOrchestration
                        {
                            Id = (Guid) dataReader.GetSqlGuid(0),
                            Name = name,
                            Description = dataReader.GetNullOrString(2),
                            Status = dataReader.GetInt32(3),
                            ApplicationId = dataReader.GetInt32(4),
                        };

                        // A NULL admin host id becomes a null HostId and is not read as 0, so
                        // unbound orchestrations stay distinguishable.
                        if (dataReader.IsDBNull(5))
                        {
                            orchestration.HostId = null;
                        }
                        else
                        {
                            orchestration.HostId = dataReader.GetInt32(5);
                        }

                        orchestration.Version = dataReader.GetString(6);

                        // Tracking takes only the first byte of the ImgData blob.
                        orchestration.Tracking = dataReader.GetSqlBytes(7)[0];

                        orchestrations.Add(orchestration);
                    }
                }
                else
                {
                    LogDebug("No Orchestrations found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Orchestrations ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return orchestrations;
        }

        /// <summary>
        /// Returns the filtered orchestrations with status, application id, nullable host id and
        /// assembly version. It does not return their GUIDs.
        /// </summary>
        public List<BizTalkOrchestration> SelectAllOrchestrationsWithHostId()
        {
            var orchestrations = new List<BizTalkOrchestration>();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var command = new SqlCommand(sqlSelectOrchestrations.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Orchestrations time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var name = dataReader.GetString(0);

                        if (IsResourceFiltered(name))
                        {
                            continue;
                        }

                        var orchestration = new BizTalkOrchestration
                        {
                            Name = name,
                            Description = dataReader.GetNullOrString(1),
                            Status = dataReader.GetInt32(2),
                            ApplicationId = dataReader.GetInt32(3),
                        };

                        // HostId is nullable, so an orchestration with no admin host keeps null
                        // instead of a fake id.
                        if (dataReader.IsDBNull(4))
                        {
                            orchestration.HostId = null;
                        }
                        else
                        {
                            orchestration.HostId = dataReader.GetInt32(4);
                        }

                        orchestration.Version = dataReader.GetString(5);

                        orchestrations.Add(orchestration);
                    }
                }
                else
                {
                    LogDebug("No Orchestrations found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Orchestrations ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return orchestrations;
        }

        /// <summary>
        /// Turns orchestrations into resources in the orchestration category. Each version of an
        /// orchestration assembly becomes its own resource, and the names are made unique within
        /// each application.
        /// </summary>
        public List<Resource> GetOrchestrationResources()
        {
            var result = new List<Resource>();

            // Sorting by name and then by version descending means the first entry for each name
            // is the highest version, which keeps the plain name. Versions are compared as
            // strings, not as numbers.
            foreach (var orchestration in SelectAllOrchestrationsWithHostId().OrderBy(o => o.Name).ThenByDescending(o => o.Version))
            {
                if (!_applications.ContainsKey(orchestration.ApplicationId) || _applications[orchestration.ApplicationId] == null)
                {
                    continue;
                }
                var resource = new Resource();
                resource.Name = orchestration.Name;
                resource.Description = string.Format("Version: {0}\r\nDescription: {1}", orchestration.Version, orchestration.Description);
                resource.ApplicationId = orchestration.ApplicationId;
                resource.CategoryId = BizTalkCategories.Orchestration;

                // Check status code
                switch (orchestration.Status)
                {
                    case 3: //Started
                        resource.LogText = "Started";
                        resource.StatusCode = ResourceStatusCode.Ok;
                        break;
                    // Orchestration status mapping: 3 is Ok, 1 (unenlisted) is Error and 2
                    // (enlisted but stopped) is Warning. Any other value becomes Unknown.
                    case 1: //Unenlisted
                        resource.StatusCode = ResourceStatusCode.Error;
                        resource.LogText = "Orchestration is unenlisted";
                        break;
                    case 2: //Stopped
                        resource.StatusCode = ResourceStatusCode.Warning;
                        resource.LogText = "Orchestration is enlisted. Orchestration does not currently process any messages";
                        break;
                    default:
                        resource.LogText = "Orchestration state is unknown";
                        resource.StatusCode = ResourceStatusCode.Unknown;
                        break;
                }


                // Solve same name issue
                int nameCount;
                // Returns null when no resource already added in the same application has this
                // name, ignoring case. Otherwise it returns the name with a bracketed counter.
                var newName = GetUniqueNameAndCount(result, resource.Name, resource.ApplicationId, out nameCount);

                // Check if exists
                if(newName != null)
                {
                  // The original name and the counter are placed before the description, so the
                  // renamed resource still shows what it was called.
                  resource.Description = string.Format("Original name is: {0}. The [{1}] at the end is to handle the fact that Resources in Integration Manager are unique by case ignored names\r\n{2}", resource.Name, nameCount, resource.Description);
                  resource.Name = newName;
                }

                result.Add(resource);
            }

            return result;
        }

        /// <summary>
        /// Finds the first free suffix for a name within one application, comparing names without
        /// regard to case. For example, if "A" and "A [1]" already exist, counts 0 and 1 collide
        /// and count 2 is free, so the result is "A [2]" and nameCount is 2.
        /// </summary>
        private static string GetUniqueNameAndCount(IEnumerable<Resource> result, string resourceName, int applicationId, out int nameCount)
        {
            var cnt = 0;
            // Each pass rebuilds the candidate name, using no suffix for count 0 and " [n]" from
            // count 1 on, then scans the whole list again. Names in other applications never cause
            // a collision.
            while (result.Any(r => r.ApplicationId == applicationId && string.Compare(r.Name, resourceName + AppendCount(cnt), true) == 0))
            {
                cnt++;
            }
            nameCount = cnt;
            if (cnt > 0) //Same name exists
            {
                return string.Format("{0} [{1}]", resourceName, cnt);
            }
            return null;
        }

        /// <summary>
        /// Produces the suffix used in the comparison above. It returns an empty string for 0 or
        /// less and " [n]" otherwise, the same form GetUniqueNameAndCount returns.
        /// </summary>
        private static string AppendCount(int cnt)
        {
            if (cnt > 0)
            {
                return string.Format(" [{0}]", cnt);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns every orchestration, receive port and send port as a service row carrying its
        /// GUID and category type. No name filter or application check is applied.
        /// </summary>
        public List<BizTalkService> GetServices()
        {
            var result = new List<BizTalkService>();
            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var command = new SqlCommand(sqlSelectServices.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Services time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)
                {
                    while (dataReader.Read())
                    {
                        var service = new BizTalkService();
                        // GetGuid reads ordinal 0 directly as a System.Guid. Type comes from the
                        // category literal placed in the SQL, and Version is empty for ports.
                        service.Id = dataReader.GetGuid(0);
                        service.Name = dataReader.GetString(1);
                        service.ApplicationId = dataReader.GetInt32(2);
                        service.Type = dataReader.GetInt32(3);
                        service.Version = dataReader.GetString(4);
                        result.Add(service);
                    }
                }
                else
                {
                    LogDebug("No Services found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Services ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return result;
        }

        /// <summary>
        /// Reads the group's settings row and, only when that row exists, fills in the
        /// applications, ports, locations, hosts, send port groups and orchestrations by calling
        /// the other query methods.
        /// </summary>
        public BizTalkGroup GetGroupInformation()
        {
            var btsGroup = new BizTalkGroup();

            var stopWatch = new Stopwatch(); // Start Track connection time, For monitoring perposes
            stopWatch.Start();
            using (var conn = new SqlConnection(_settings.ConnectionString))
            {
                conn.Open();

                var builder = new SqlConnectionStringBuilder();
                builder.ConnectionString = _settings.ConnectionString;
                var resourceName = "SelectGroupInformation";
                var sql = EmbeddedResources.GetString(string.Format("IM.MonitorAgent.BizTalk.Sql.{0}.sql", resourceName), Assembly.GetAssembly(typeof(SQLConnector)));
                var command = new SqlCommand(sql.Replace("BizTalkMgmtDb", builder.InitialCatalog), conn);
                var dataReader = command.ExecuteReader();

                LogDebug(string.Format("Start Fetching Group time to connect {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File

                if (dataReader.HasRows)

                {
                    // If several rows come back, each one overwrites the same object, so the last
                    // row wins. Ordinals 0 to 20 must match the embedded script's column order.
                    while (dataReader.Read())
                    {
                        btsGroup.Name = dataReader.GetString(0);
                        btsGroup.DateModified = dataReader.GetDateTime(1);
                        btsGroup.BizTalkAdminGroup = dataReader.GetString(2);
                        btsGroup.BizTalkOperatorGroup = dataReader.GetString(3);
                        btsGroup.BizTalkB2BOperatorGroup = dataReader.GetString(4);
                        btsGroup.TrackingDBServerName = dataReader.GetString(5);
                        btsGroup.TrackingDBName = dataReader.GetString(6);
                        btsGroup.SubscriptionDBServerName = dataReader.GetString(7);
                        btsGroup.SubscriptionDBName = dataReader.GetString(8);
                        btsGroup.TrackAnalysisServerName = dataReader.GetString(9);
                        btsGroup.TrackAnalysisDBName = dataReader.GetString(10);
                        btsGroup.BamDBServerName = dataReader.GetString(11);
                        btsGroup.BamDBName = dataReader.GetString(12);
                        btsGroup.RuleEngineDBServerName = dataReader.GetString(13);
                        btsGroup.RuleEngineDBName = dataReader.GetString(14);
                        btsGroup.SSOServerName = dataReader.GetString(15);
                        // GlobalTrackingOption is true only when the column equals 1.
                        btsGroup.GlobalTrackingOption = dataReader.GetInt32(16)==1;
                        btsGroup.ConfigurationCacheRefreshInterval = dataReader.GetInt32(17);
                        btsGroup.LMSFragmentSize = dataReader.GetInt32(18);
                        btsGroup.LMSThreshold = dataReader.GetInt32(19);
                        btsGroup.DefaultHostName = dataReader.GetString(20);
                    }
                    // These six calls run only when the group query returned rows. Each opens its
                    // own connection while this connection and its reader are still open, and any
                    // exception they throw leaves this method.
                    btsGroup.Applications = SelectAllApplications();
                    btsGroup.SendPorts = SelectAllSendPorts();
                    btsGroup.ReceiveLocations = SelectAllReceiveLocations();
                    btsGroup.ServiceHosts = SelectHostAndHostInstancesInformation();
                    btsGroup.SendPortGroups = GetSendPortGroups();
                    btsGroup.Orchestrations = SelectAllOrchestrationsWithHostId();
                }
                else
                {
                    // When no group row exists, the returned object keeps its defaults and its
                    // collections are not filled.
                    LogDebug("No Group found");
                }
                dataReader.Close();

                LogDebug(string.Format("Fetching Group information ended {0} ms", stopWatch.Elapsed.TotalMilliseconds));// Finished And Log Data in Log File
                stopWatch.Stop();
            }
            return btsGroup;
        }
    }
}
