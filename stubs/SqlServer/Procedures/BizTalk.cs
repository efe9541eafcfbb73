// Part of the SQL Server stand-in: what the BizTalk agent (026) and its database installer send.
// - BizTalk's own databases (BizTalkMgmtDb, BizTalkMsgBoxDb, BizTalkDTADb; tables seeded from
//   Seed/<Database>/BizTalk.json to match the stand-in BizTalk group of
//   stubs/Microsoft.BizTalk.ExplorerOM): the agent's inline SELECTs and embedded Sql/*.sql.
//   BizTalkMgmtDb's catalog tables are filled from the group folder's catalog.json before each
//   statement that reads them (ReadGroupCatalog): the folder, which the ExplorerOM stand-in reads
//   and saves, is the group's one store. The folder is the appSetting BizTalkGroupFolder of the
//   program (App.config: the BizTalk host's), as the ExplorerOM stand-in finds it.
//   StaticTrackingInfo.imgData is kept as the integer of its first byte (the tracking flags).
// - The agent's own database (IM_MonitorAgent_BizTalk): the SuspendedInstances_* procedures on
//   table dbo.SuspendedInstances.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SqlServer.Engine;
using ExplorerOM = Microsoft.BizTalk.ExplorerOM;

namespace SqlServer.Procedures
{
    public sealed class BizTalk : ProcedureArea
    {
        private const string Db = @"\[\w+\]\.\[dbo\]\.";
        private const string SuspendedInstances = "dbo.SuspendedInstances";

        /// <summary>The rows the last UPDATE of this connection's thread changed (@@ROWCOUNT after it).</summary>
        [ThreadStatic] private static int _rowCount;

        public override void Register(Registry r)
        {
            RegisterManagementDatabase(r);
            RegisterMessageBoxAndTracking(r);
            RegisterAgentDatabase(r);
        }

        private static void RegisterManagementDatabase(Registry r)
        {
            // A statement that reads the catalog tables reads them as the group folder holds them.
            void CatalogStatement(string pattern, Action<Call> handler) => r.Statement(pattern, call =>
            {
                ReadGroupCatalog(call.Database);
                handler(call);
            });

            r.Statement(@"SELECT \[DatabaseMajor\], \[DatabaseMinor\], \[ProductBuildNumber\], \[ProductRevision\] FROM " + Db + @"\[BizTalkDBVersion\]", call =>
                call.Result(Select(call, "dbo.BizTalkDBVersion", null,
                    ("DatabaseMajor", typeof(int), row => row.Get("DatabaseMajor")),
                    ("DatabaseMinor", typeof(int), row => row.Get("DatabaseMinor")),
                    ("ProductBuildNumber", typeof(int), row => row.Get("ProductBuildNumber")),
                    ("ProductRevision", typeof(int), row => row.Get("ProductRevision")))));

            CatalogStatement(@"SELECT \[nID\], \[nvcName\], \[nvcDescription\], \[isDefault\] FROM " + Db + @"\[bts_application\] WITH\(NOLOCK\)", call =>
                call.Result(Select(call, "dbo.bts_application", null,
                    ("nID", typeof(int), row => row.Get("nID")),
                    ("nvcName", typeof(string), row => row.Get("nvcName")),
                    ("nvcDescription", typeof(string), row => row.Get("nvcDescription")),
                    ("isDefault", typeof(bool), row => Convert.ToBoolean(row.Get("isDefault"))))));

            // Send ports, all or one direction (with their guid when asked).
            CatalogStatement(@"SELECT \[nvcName\], \[nvcDescription\], \[nPortStatus\], \[nTracking\], \[nApplicationID\], \[bTwoWay\](?<guid> ?, \[uidGUID\])? FROM " + Db + @"\[bts_sendport\] WITH\(NOLOCK\)(?: WHERE \[bTwoWay\] = (?<twoWay>[01]))?", call =>
                call.Result(Select(call, "dbo.bts_sendport", TwoWayFilter(call),
                    Columns(call, ("nvcName", typeof(string), row => row.Get("nvcName")),
                    ("nvcDescription", typeof(string), row => row.Get("nvcDescription")),
                    ("nPortStatus", typeof(int), row => row.Get("nPortStatus")),
                    ("nTracking", typeof(int), row => row.Get("nTracking")),
                    ("nApplicationID", typeof(int), row => row.Get("nApplicationID")),
                    ("bTwoWay", typeof(bool), row => Convert.ToBoolean(row.Get("bTwoWay")))).ToArray())));

            CatalogStatement(@"SELECT \[nvcName\], \[nvcDescription\], \[nTracking\], \[nApplicationID\], \[bTwoWay\](?<guid> ?, \[uidGUID\])? FROM " + Db + @"\[bts_receiveport\] WITH\(NOLOCK\) WHERE \[bTwoWay\] = (?<twoWay>[01])", call =>
                call.Result(Select(call, "dbo.bts_receiveport", TwoWayFilter(call),
                    Columns(call, ("nvcName", typeof(string), row => row.Get("nvcName")),
                    ("nvcDescription", typeof(string), row => row.Get("nvcDescription")),
                    ("nTracking", typeof(int), row => row.Get("nTracking")),
                    ("nApplicationID", typeof(int), row => row.Get("nApplicationID")),
                    ("bTwoWay", typeof(bool), row => Convert.ToBoolean(row.Get("bTwoWay")))).ToArray())));

            // Receive locations with the tracking and application of their receive port.
            CatalogStatement(@"SELECT RL\.\[Name\], RL\.\[Description\], RL\.\[Disabled\], RP\.\[nTracking\], RP\.\[nApplicationID\](?<twoWayColumn>, RP\.\[bTwoWay\])? FROM " + Db + @"\[adm_ReceiveLocation\] RL WITH\(NOLOCK\) JOIN " + Db + @"\[bts_receiveport\] RP WITH\(NOLOCK\) ON RL\.\[ReceivePortId\] = RP\.\[nID\](?: WHERE \[bTwoWay\] = (?<twoWay>[01]))?", call =>
            {
                var ports = call.Table("dbo.bts_receiveport");
                var filter = TwoWayFilter(call);
                var rs = new ResultSet();
                rs.AddColumn("Name", typeof(string));
                rs.AddColumn("Description", typeof(string));
                rs.AddColumn("Disabled", typeof(int));
                rs.AddColumn("nTracking", typeof(int));
                rs.AddColumn("nApplicationID", typeof(int));
                bool withTwoWay = call.Match.Groups["twoWayColumn"].Success;
                if (withTwoWay) rs.AddColumn("bTwoWay", typeof(bool));
                foreach (var location in call.Table("dbo.adm_ReceiveLocation").Rows)
                {
                    var port = ports.Find("nID", location.Get("ReceivePortId"));
                    if (port == null || (filter != null && !filter(port))) continue;
                    var values = new List<object> { location.Get("Name"), location.Get("Description"), location.Get("Disabled"), port.Get("nTracking"), port.Get("nApplicationID") };
                    if (withTwoWay) values.Add(Convert.ToBoolean(port.Get("bTwoWay")));
                    rs.Add(values.ToArray());
                }
                call.Result(rs);
            });

            CatalogStatement(@"SELECT \[nvcName\], \[nvcDescription\], \[nPortStatus\], \[nApplicationID\] FROM " + Db + @"\[bts_sendportgroup\] WITH\(NOLOCK\)", call =>
                call.Result(Select(call, "dbo.bts_sendportgroup", null,
                    ("nvcName", typeof(string), row => row.Get("nvcName")),
                    ("nvcDescription", typeof(string), row => row.Get("nvcDescription")),
                    ("nPortStatus", typeof(int), row => row.Get("nPortStatus")),
                    ("nApplicationID", typeof(int), row => row.Get("nApplicationID")))));

            // Orchestrations with the application and version of their assembly (and their tracking).
            CatalogStatement(@"SELECT (?<guid>O\.\[uidGUID\], )?O\.\[nvcFullName\], O\.\[nvcDescription\], O\.\[nOrchestrationStatus\], A\.\[nApplicationID\], O\.\[nAdminHostID\] AS \[HostId\], \[A\]\.\[nvcVersion\] AS ?\[Version\](?<tracking>, STI\.\[imgData\] AS \[ImgData\])? FROM ?" + Db + @"\[bts_orchestration\] O WITH\(NOLOCK\) JOIN " + Db + @"\[bts_assembly\] A WITH\(NOLOCK\) ON O\.\[nAssemblyID\] = A\.\[nID\].*", call =>
            {
                var assemblies = call.Table("dbo.bts_assembly");
                var tracking = call.Table("dbo.StaticTrackingInfo");
                bool withGuid = call.Match.Groups["guid"].Success, withTracking = call.Match.Groups["tracking"].Success;
                var rs = new ResultSet();
                if (withGuid) rs.AddColumn("uidGUID", typeof(Guid));
                rs.AddColumn("nvcFullName", typeof(string));
                rs.AddColumn("nvcDescription", typeof(string));
                rs.AddColumn("nOrchestrationStatus", typeof(int));
                rs.AddColumn("nApplicationID", typeof(int));
                rs.AddColumn("HostId", typeof(int));
                rs.AddColumn("Version", typeof(string));
                if (withTracking) rs.AddColumn("ImgData", typeof(byte[]));
                foreach (var o in call.Table("dbo.bts_orchestration").Rows)
                {
                    var assembly = assemblies.Find("nID", o.Get("nAssemblyID"));
                    if (assembly == null) continue;
                    var trackingRow = tracking.Find("uidServiceId", o.Get("uidGUID"));
                    if (withTracking && trackingRow == null) continue;
                    var values = new List<object>();
                    if (withGuid) values.Add(Guid.Parse(o.Get("uidGUID").ToString()));
                    values.AddRange(new[] { o.Get("nvcFullName"), o.Get("nvcDescription"), o.Get("nOrchestrationStatus"), assembly.Get("nApplicationID"), o.Get("nAdminHostID"), assembly.Get("nvcVersion") });
                    if (withTracking) values.Add(TrackingImage(trackingRow));
                    rs.Add(values.ToArray());
                }
                call.Result(rs);
            });

            // The services (orchestrations, receive ports, send ports) with their category number.
            CatalogStatement(@"SELECT O\.\[uidGUID\], O\.\[nvcFullName\] , A\.\[nApplicationID\], (?<o>\d+), A\.\[nvcVersion\] FROM .*\[bts_orchestration\].* UNION SELECT uidGUID, nvcName, nApplicationID, (?<rp>\d+), '' FROM .*\[bts_receiveport\].* UNION SELECT uidGUID, nvcName, nApplicationID, (?<sp>\d+), '' FROM .*\[bts_sendport\] WITH \(NOLOCK\)", call =>
            {
                var assemblies = call.Table("dbo.bts_assembly");
                var rs = new ResultSet();
                rs.AddColumn("uidGUID", typeof(Guid));
                rs.AddColumn("nvcFullName", typeof(string));
                rs.AddColumn("nApplicationID", typeof(int));
                rs.AddColumn("Type", typeof(int));
                rs.AddColumn("nvcVersion", typeof(string));
                foreach (var o in call.Table("dbo.bts_orchestration").Rows)
                {
                    var assembly = assemblies.Find("nID", o.Get("nAssemblyID"));
                    if (assembly != null) rs.Add(Guid.Parse(o.Get("uidGUID").ToString()), o.Get("nvcFullName"), assembly.Get("nApplicationID"), int.Parse(call.Match.Groups["o"].Value), assembly.Get("nvcVersion"));
                }
                // The three parts are appended one after another and duplicate rows are kept,
                // whereas SQL Server's UNION (without ALL) returns each distinct row only once.
                foreach (var p in call.Table("dbo.bts_receiveport").Rows) rs.Add(Guid.Parse(p.Get("uidGUID").ToString()), p.Get("nvcName"), p.Get("nApplicationID"), int.Parse(call.Match.Groups["rp"].Value), "");
                foreach (var p in call.Table("dbo.bts_sendport").Rows) rs.Add(Guid.Parse(p.Get("uidGUID").ToString()), p.Get("nvcName"), p.Get("nApplicationID"), int.Parse(call.Match.Groups["sp"].Value), "");
                call.Result(rs);
            });

            // Pipelines (all, or the default ones) with their tracking, application and version.
            CatalogStatement(@"SELECT \[P\]\.\[PipelineID\],\[P\]\.\[Name\],\[P\]\.\[Category\],\[STI\]\.\[imgData\] AS \[Tracking\] ,\[A\]\.\[nApplicationID\] AS \[ApplicationID\], \[A\]\.\[nvcVersion\] AS \[Version\] FROM " + Db + @"\[bts_pipeline\] \[P\] JOIN .*(?<default> WHERE \[P\]\.\[Name\] LIKE 'Microsoft\.BizTalk\.DefaultPipelines\.%')?", call =>
            {
                var assemblies = call.Table("dbo.bts_assembly");
                var tracking = call.Table("dbo.StaticTrackingInfo");
                bool onlyDefault = call.Text.IndexOf("LIKE 'Microsoft.BizTalk.DefaultPipelines.%'", StringComparison.OrdinalIgnoreCase) >= 0;
                var rs = new ResultSet();
                rs.AddColumn("PipelineID", typeof(Guid));
                rs.AddColumn("Name", typeof(string));
                rs.AddColumn("Category", typeof(short));
                rs.AddColumn("Tracking", typeof(byte[]));
                rs.AddColumn("ApplicationID", typeof(int));
                rs.AddColumn("Version", typeof(string));
                foreach (var p in call.Table("dbo.bts_pipeline").Rows)
                {
                    var assembly = assemblies.Find("nID", p.Get("nAssemblyID"));
                    var trackingRow = tracking.Find("uidServiceId", p.Get("PipelineID"));
                    if (assembly == null || trackingRow == null) continue;
                    if (onlyDefault && !((string)p.Get("Name")).StartsWith("Microsoft.BizTalk.DefaultPipelines.", StringComparison.OrdinalIgnoreCase)) continue;
                    rs.Add(Guid.Parse(p.Get("PipelineID").ToString()), p.Get("Name"), Convert.ToInt16(p.Get("Category")), TrackingImage(trackingRow), assembly.Get("nApplicationID"), assembly.Get("nvcVersion"));
                }
                call.Result(rs);
            });

            r.Statement(@"SELECT \[DBServerName\], \[DBName\], \[IsMasterMsgBox\] FROM " + Db + @"\[adm_MessageBox\] WITH\(NOLOCK\)", call =>
                call.Result(Select(call, "dbo.adm_MessageBox", null,
                    ("DBServerName", typeof(string), row => row.Get("DBServerName")),
                    ("DBName", typeof(string), row => row.Get("DBName")),
                    ("IsMasterMsgBox", typeof(int), row => row.Get("IsMasterMsgBox")))));

            r.Statement(@"SELECT \[TrackingDBServerName\], \[TrackingDBName\] FROM " + Db + @"\[adm_Group\] WITH\(NOLOCK\)", call =>
                call.Result(Select(call, "dbo.adm_Group", null,
                    ("TrackingDBServerName", typeof(string), row => row.Get("TrackingDBServerName")),
                    ("TrackingDBName", typeof(string), row => row.Get("TrackingDBName")))));

            // Sql/SelectGroupInformation.sql
            r.Statement(@"SELECT G\.\[Name\], G\.\[DateModified\], .* H\.\[Name\] AS \[DefaultHostName\] FROM " + Db + @"\[adm_Group\] G WITH\(NOLOCK\) JOIN " + Db + @"\[adm_Host\] H WITH\(NOLOCK\) ON H\.\[IsDefault\] = 1", call =>
            {
                // Only the first host marked default is used, so each adm_Group row gives at most
                // one result row. SQL Server's join on H.IsDefault = 1 would give one row per
                // group for every host marked default.
                var defaultHost = call.Table("dbo.adm_Host").Rows.FirstOrDefault(h => Convert.ToBoolean(h.Get("IsDefault")));
                var rs = new ResultSet();
                var stringColumns = new[] { "Name", "DateModified", "BizTalkAdminGroup", "BizTalkOperatorGroup", "BizTalkB2BOperatorGroup", "TrackingDBServerName", "TrackingDBName", "SubscriptionDBServerName", "SubscriptionDBName", "TrackAnalysisServerName", "TrackAnalysisDBName", "BamDBServerName", "BamDBName", "RuleEngineDBServerName", "RuleEngineDBName", "SSOServerName" };
                var intColumns = new[] { "GlobalTrackingOption", "ConfigurationCacheRefreshInterval", "LMSFragmentSize", "LMSThreshold" };
                foreach (var c in stringColumns) rs.AddColumn(c, c == "DateModified" ? typeof(DateTime) : typeof(string));
                foreach (var c in intColumns) rs.AddColumn(c, typeof(int));
                rs.AddColumn("DefaultHostName", typeof(string));
                if (defaultHost != null)
                {
                    foreach (var g in call.Table("dbo.adm_Group").Rows)
                    {
                        rs.Add(stringColumns.Select(c => c == "DateModified" ? Convert.ToDateTime(g.Get(c)) : g.Get(c))
                            .Concat(intColumns.Select(g.Get)).Concat(new[] { defaultHost.Get("Name") }).ToArray());
                    }
                }
                call.Result(rs);
            });

            // Sql/SelectHostAndHostInstancesInformation.sql
            r.Statement(@"SELECT H\.\[Name\] AS \[Host\], H\.\[Id\] AS \[HostId\], S\.\[Name\] AS \[Server\], .* FROM " + Db + @"\[adm_HostInstance\] HI .*", call =>
            {
                var mappings = call.Table("dbo.adm_Server2HostMapping");
                var servers = call.Table("dbo.adm_Server");
                var hosts = call.Table("dbo.adm_Host");
                var rs = new ResultSet();
                rs.AddColumn("Host", typeof(string));
                rs.AddColumn("HostId", typeof(int));
                rs.AddColumn("Server", typeof(string));
                rs.AddColumn("HostType", typeof(int));
                rs.AddColumn("Description", typeof(string));
                rs.AddColumn("HostTracking", typeof(int));
                rs.AddColumn("DisableHostInstance", typeof(int));
                rs.AddColumn("NTGroupName", typeof(string));
                foreach (var instance in call.Table("dbo.adm_HostInstance").Rows)
                {
                    var mapping = mappings.Find("Id", instance.Get("Svr2HostMappingId"));
                    var server = mapping == null ? null : servers.Find("Id", mapping.Get("ServerId"));
                    var host = mapping == null ? null : hosts.Find("Id", mapping.Get("HostId"));
                    if (server == null || host == null) continue;
                    rs.Add(host.Get("Name"), host.Get("Id"), server.Get("Name"), host.Get("HostType"), instance.Get("Name"), host.Get("HostTracking"), instance.Get("DisableHostInstance"), host.Get("NTGroupName"));
                }
                call.Result(rs);
            });
        }

        private static void RegisterMessageBoxAndTracking(Registry r)
        {
            // Sql/Dta_OrphanedServiceInstances.sql, Sql/MsgBox_OrphanedServiceInstances.sql
            r.Statement(@"SELECT \[uidServiceInstanceId\] FROM \[dbo\]\.\[dta_ServiceInstances\] WITH\(NOLOCK\) WHERE \[dtEndTime\] IS NULL", call =>
                call.Result(Select(call, "dbo.dta_ServiceInstances", row => row.Get("dtEndTime") == null,
                    ("uidServiceInstanceId", typeof(Guid), row => Guid.Parse(row.Get("uidServiceInstanceId").ToString())))));
            r.Statement(@"SELECT \[uidInstanceID\] FROM \[dbo\]\.\[Instances\] WITH\(NOLOCK\)", call =>
                call.Result(Select(call, "dbo.Instances", null,
                    ("uidInstanceID", typeof(Guid), row => Guid.Parse(row.Get("uidInstanceID").ToString())))));

            // Sql/Dta_OrphanedServiceInstancesCleanup.sql: ends the instance, then answers the rows it ended.
            r.Statement(@"UPDATE \[dbo\]\.\[dta_ServiceInstances\] SET \[dtEndTime\] = GETUTCDATE\(\) WHERE \[uidServiceInstanceId\] = @uidServiceInstanceId AND \[dtEndTime\] IS NULL", call =>
            {
                var table = call.Table("dbo.dta_ServiceInstances");
                var id = call["uidServiceInstanceId"]?.ToString();
                var rows = table.Rows.Where(row => string.Equals(row.Get("uidServiceInstanceId")?.ToString(), id, StringComparison.OrdinalIgnoreCase) && row.Get("dtEndTime") == null).ToList();
                foreach (var row in rows) table.Set(row, "dtEndTime", DateTime.UtcNow);
                call.RowsAffected = rows.Count;
                _rowCount = rows.Count;
            });
            // Unlike SQL Server, where @@ROWCOUNT reports the rows touched or read by whatever
            // statement ran last, this answers only the count kept by the dta_ServiceInstances
            // UPDATE above on the same thread. The Spool UPDATE and every SELECT leave it
            // unchanged, and on a thread that has not run that UPDATE it is 0.
            r.Statement(@"SELECT @@ROWCOUNT", call => call.Result(ResultSet.Scalar("", _rowCount)));

            // Sql/MsgBox_ViewCountofMessages*.sql, Sql/MsgBox_RebuildMessagesRefCount.sql
            r.Statement(@"SELECT COUNT\(\*\) FROM \[dbo\]\.\[Spool\] WITH\(NOLOCK\) WHERE \[nRefCount\] IS NULL", call =>
                call.Result(ResultSet.Scalar("", call.Table("dbo.Spool").Rows.Count(row => row.Get("nRefCount") == null))));
            r.Statement(@"SELECT COUNT\(\*\) FROM \[dbo\]\.\[Spool\] WITH\(NOLOCK\) WHERE \[nRefCount\] < 0", call =>
                call.Result(ResultSet.Scalar("", call.Table("dbo.Spool").Rows.Count(row => row.Get("nRefCount") != null && Convert.ToInt32(row.Get("nRefCount")) < 0))));
            r.Statement(@"UPDATE \[dbo\]\.\[Spool\] SET \[nRefCount\] = 0 WHERE \[nRefCount\] IS NULL OR \[nRefCount\] < 0", call =>
            {
                var table = call.Table("dbo.Spool");
                var rows = table.Rows.Where(row => row.Get("nRefCount") == null || Convert.ToInt32(row.Get("nRefCount")) < 0).ToList();
                foreach (var row in rows) table.Set(row, "nRefCount", 0);
                call.RowsAffected = rows.Count;
            });
        }

        private static void RegisterAgentDatabase(Registry r)
        {
            r.Procedure("SuspendedInstances_Insert", call =>
            {
                var table = call.Table(SuspendedInstances);
                table.Insert(new Dictionary<string, object>
                {
                    ["SuspendedInstanceId"] = call.Get<Guid>("suspendedInstanceId"),
                    ["SuspendedInstanceType"] = call.Get<int>("suspendedInstanceType"),
                    ["Class"] = call.Get<int>("class"),
                    ["CreationTime"] = call.Get<DateTime>("creationTime"),
                    ["SuspendTime"] = call["suspendTime"],
                    ["EndTime"] = null,
                    ["Application"] = call["application"],
                    ["ServiceType"] = call.Get<int>("serviceType"),
                    ["ServiceName"] = call["serviceName"],
                    ["ServiceURI"] = call["serviceURI"],
                    ["ErrorCode"] = call["errorCode"],
                    ["ErrorDescription"] = call["errorDescription"]
                });
            });

            r.Procedure("SuspendedInstances_End", call =>
            {
                var table = call.Table(SuspendedInstances);
                foreach (var row in Active(call).Where(row => Values.Equal(row.Get("SuspendedInstanceId"), call.Get<Guid>("suspendedInstanceId"))).ToList())
                {
                    table.Set(row, "EndTime", call.Get<DateTime>("endTime"));
                }
            });

            r.Procedure("SuspendedInstances_CountAllActive", call =>
                call.Result(ResultSet.Scalar("", Active(call).Count())));

            r.Procedure("SuspendedInstances_SelectAll_SuspendedInstanceId", call =>
            {
                var rs = new ResultSet();
                rs.AddColumn("SuspendedInstanceId", typeof(Guid));
                foreach (var row in Active(call)) rs.Add(Guid.Parse(row.Get("SuspendedInstanceId").ToString()));
                call.Result(rs);
            });

            r.Procedure("SuspendedInstances_SelectAll", call =>
                call.Result(SuspendedRows(Active(call).ToList())));

            r.Procedure("SuspendedInstances_GroupCountAllActiveByApplication", call =>
            {
                bool byService = call.Get<bool>("byServiceName");
                var rs = new ResultSet();
                rs.AddColumn("Application", typeof(string));
                rs.AddColumn("ServiceName", typeof(string));
                rs.AddColumn("Count", typeof(int));
                foreach (var group in Active(call).GroupBy(row => new { Application = row.Get("Application") as string, ServiceName = byService ? row.Get("ServiceName") as string : null }))
                {
                    rs.Add(group.Key.Application, group.Key.ServiceName, group.Count());
                }
                call.Result(rs);
            });

            r.Procedure("SuspendedInstances_CountHistory", call =>
                call.Result(ResultSet.Scalar("", History(call).Count())));

            r.Procedure("SuspendedInstances_SelectHistory", call =>
            {
                int size = call.Get("numberOfItems", 25), page = Math.Max(1, call.Get("page", 1));
                call.Result(SuspendedRows(History(call).OrderByDescending(row => row.Get("EndTime")).Skip((page - 1) * size).Take(size).ToList()));
            });

            // Instances suspended in the period (of one application when named), ended or not.
            Action<Call> byPeriod = call =>
            {
                var start = call.Get<DateTime>("startDate");
                var end = call.Get<DateTime>("endDate");
                var application = call["application"] as string;
                call.Result(SuspendedRows(call.Table(SuspendedInstances).Rows
                    .Where(row => Values.Equal(row.Get("SuspendedInstanceType"), call.Get<int>("suspendedInstanceType")))
                    .Where(row => application == null || Values.Equal(row.Get("Application"), application))
                    .Where(row => Values.Compare(row.Get("CreationTime"), start) >= 0 && Values.Compare(row.Get("CreationTime"), end) <= 0)
                    .ToList()));
            };
            r.Procedure("SuspendedInstances_SelectByApplicationAndCreationTimeAndEndTime", byPeriod);
            r.Procedure("SuspendedInstances_SelectByCreationTimeAndEndTime", byPeriod);

            r.Procedure("SuspendedInstances_Cleanup", call =>
            {
                var table = call.Table(SuspendedInstances);
                var before = DateTime.Now.AddDays(-call.Get<int>("daysToKeepSuspendedInstances"));
                foreach (var row in table.Rows.Where(row => row.Get("EndTime") != null && Values.Compare(row.Get("EndTime"), before) < 0).ToList())
                {
                    table.Delete(row);
                }
            });
        }

        /// <summary>The suspended instances not ended yet, of the type asked for when it is given.</summary>
        private static IEnumerable<Row> Active(Call call)
        {
            var type = call["suspendedInstanceType"];
            return call.Table(SuspendedInstances).Rows
                .Where(row => row.Get("EndTime") == null)
                .Where(row => type == null || Values.Equal(row.Get("SuspendedInstanceType"), type));
        }

        /// <summary>The ended suspended instances of a type and application (and service when named).</summary>
        private static IEnumerable<Row> History(Call call)
        {
            var serviceName = call["serviceName"] as string;
            return call.Table(SuspendedInstances).Rows
                .Where(row => row.Get("EndTime") != null)
                .Where(row => Values.Equal(row.Get("SuspendedInstanceType"), call.Get<int>("suspendedInstanceType")))
                .Where(row => Values.Equal(row.Get("Application") ?? "", call["application"] as string ?? ""))
                .Where(row => serviceName == null || Values.Equal(row.Get("ServiceName"), serviceName));
        }

        /// <summary>Rows of dbo.SuspendedInstances with the column types the DAL maps (seeded rows hold text).</summary>
        private static ResultSet SuspendedRows(IEnumerable<Row> rows)
        {
            var columns = new (string Name, Type Type)[]
            {
                ("SuspendedInstanceId", typeof(Guid)), ("SuspendedInstanceType", typeof(int)), ("Class", typeof(int)), ("CreationTime", typeof(DateTime)),
                ("SuspendTime", typeof(DateTime)), ("EndTime", typeof(DateTime)), ("Application", typeof(string)), ("ServiceType", typeof(int)),
                ("ServiceName", typeof(string)), ("ServiceURI", typeof(string)), ("ErrorCode", typeof(string)), ("ErrorDescription", typeof(string))
            };
            var rs = new ResultSet();
            foreach (var c in columns) rs.AddColumn(c.Name, c.Type);
            foreach (var row in rows)
            {
                rs.Add(columns.Select(c =>
                {
                    var value = row.Get(c.Name);
                    if (value == null || value.GetType() == c.Type) return value;
                    return c.Type == typeof(Guid) ? Guid.Parse(value.ToString()) : Convert.ChangeType(value, c.Type);
                }).ToArray());
            }
            return rs;
        }

        private static Func<Row, bool> TwoWayFilter(Call call)
        {
            var group = call.Match.Groups["twoWay"];
            if (!group.Success) return null;
            bool twoWay = group.Value == "1";
            return row => Convert.ToBoolean(row.Get("bTwoWay")) == twoWay;
        }

        /// <summary>The columns, with uidGUID last when the statement asks for it.</summary>
        private static IEnumerable<(string, Type, Func<Row, object>)> Columns(Call call, params (string, Type, Func<Row, object>)[] columns)
        {
            foreach (var c in columns) yield return c;
            if (call.Match.Groups["guid"].Success) yield return ("uidGUID", typeof(Guid), row => Guid.Parse(row.Get("uidGUID").ToString()));
        }

        private static ResultSet Select(Call call, string table, Func<Row, bool> filter, params (string Name, Type Type, Func<Row, object> Value)[] columns)
        {
            var rs = new ResultSet();
            foreach (var c in columns) rs.AddColumn(c.Name, c.Type);
            foreach (var row in call.Table(table).Rows.Where(row => filter == null || filter(row)))
            {
                rs.Add(columns.Select(c => c.Value(row)).ToArray());
            }
            return rs;
        }

        /// <summary>
        /// Fills the management database's catalog tables (applications, ports, receive locations,
        /// assemblies, orchestrations, pipelines and their tracking) from catalog.json of the BizTalk
        /// group folder (stubs/Microsoft.BizTalk.ExplorerOM), the group's one store, which the
        /// ExplorerOM stand-in reads and saves. Ids are positions in the catalog; an orchestration's
        /// host is found by name in dbo.adm_Host; assemblies are named by the orchestrations'
        /// AssemblyQualifiedName and the pipelines' BtsAssembly.
        /// </summary>
        internal static void ReadGroupCatalog(Database management)
        {
            var catalog = ExplorerOM.GroupFolder.Read<ExplorerOM.GroupCatalog>(ExplorerOM.GroupCatalog.File);
            int Application(string name) => catalog.Applications.FindIndex(a => a.Name == name) + 1;
            AssemblyName AssemblyOf(ExplorerOM.BtsOrchestration o) => new AssemblyName(o.AssemblyQualifiedName.Substring(o.AssemblyQualifiedName.IndexOf(',') + 1).Trim());
            var assemblies = catalog.Orchestrations.Select(o => new ExplorerOM.BtsAssembly { Name = AssemblyOf(o).Name, Version = AssemblyOf(o).Version?.ToString(), ApplicationName = o.ApplicationName })
                .Concat(catalog.Pipelines.Select(p => p.BtsAssembly))
                .GroupBy(a => a.Name).Select(g => g.First()).ToList();
            int Assembly(string name) => assemblies.FindIndex(a => a.Name == name) + 1;
            var hosts = management.Table("dbo.adm_Host");

            Fill(management, "dbo.bts_application", catalog.Applications.Select((a, i) => Cells(("nID", i + 1), ("nvcName", a.Name), ("nvcDescription", a.Description), ("isDefault", a.IsDefault))));
            Fill(management, "dbo.bts_sendport", catalog.SendPorts.Select((p, i) => Cells(("nID", i + 1), ("uidGUID", p.Id), ("nvcName", p.Name), ("nvcDescription", p.Description),
                ("nPortStatus", (int)p.Status), ("nTracking", (int)p.Tracking), ("nApplicationID", Application(p.ApplicationName)), ("bTwoWay", p.IsTwoWay))));
            Fill(management, "dbo.bts_sendportgroup", catalog.SendPortGroups.Select((g, i) => Cells(("nID", i + 1), ("nvcName", g.Name), ("nvcDescription", g.Description),
                ("nPortStatus", (int)g.Status), ("nApplicationID", Application(g.ApplicationName)))));
            Fill(management, "dbo.bts_receiveport", catalog.ReceivePorts.Select((p, i) => Cells(("nID", i + 1), ("uidGUID", p.Id), ("nvcName", p.Name), ("nvcDescription", p.Description),
                ("nTracking", (int)p.Tracking), ("nApplicationID", Application(p.ApplicationName)), ("bTwoWay", p.IsTwoWay))));
            Fill(management, "dbo.adm_ReceiveLocation", catalog.ReceivePorts.SelectMany((p, i) => p.Locations.Select(l => new { Port = i + 1, Location = l }))
                .Select((l, i) => Cells(("Id", i + 1), ("Name", l.Location.Name), ("Description", l.Location.Description), ("Disabled", l.Location.Enable ? 0 : -1), ("ReceivePortId", l.Port))));
            Fill(management, "dbo.bts_assembly", assemblies.Select((a, i) => Cells(("nID", i + 1), ("nvcName", a.Name), ("nvcVersion", a.Version), ("nApplicationID", Application(a.ApplicationName)))));
            Fill(management, "dbo.bts_orchestration", catalog.Orchestrations.Select((o, i) => Cells(("nID", i + 1), ("uidGUID", o.Id), ("nvcFullName", o.FullName), ("nvcDescription", o.Description),
                ("nOrchestrationStatus", (int)o.Status), ("nAssemblyID", Assembly(AssemblyOf(o).Name)),
                ("nAdminHostID", hosts.Find("Name", o.HostName)?.Get("Id")))));
            Fill(management, "dbo.bts_pipeline", catalog.Pipelines.Select(p => Cells(("PipelineID", p.Id), ("Name", p.FullName), ("Category", (int)p.Type), ("nAssemblyID", Assembly(p.BtsAssembly.Name)))));
            Fill(management, "dbo.StaticTrackingInfo", catalog.Orchestrations.Select(o => Cells(("uidServiceId", o.Id), ("imgData", (int)o.Tracking)))
                .Concat(catalog.Pipelines.Select(p => Cells(("uidServiceId", p.Id), ("imgData", (int)p.Tracking)))));
        }

        private static IEnumerable<KeyValuePair<string, object>> Cells(params (string Column, object Value)[] cells) =>
            cells.Select(c => new KeyValuePair<string, object>(c.Column, c.Value));

        /// <summary>Replaces the table's rows.</summary>
        private static void Fill(Database database, string tableName, IEnumerable<IEnumerable<KeyValuePair<string, object>>> rows)
        {
            var table = database.Table(tableName);
            foreach (var row in table.Rows.ToList()) table.Delete(row);
            foreach (var row in rows) table.Insert(row);
        }

        private static byte[] TrackingImage(Row trackingRow) => new[] { (byte)Convert.ToInt32(trackingRow.Get("imgData") ?? 0) };
    }
}
