// Part of the SQL Server stand-in: the Logging Service's BizTalk tracking copy (063's
// CopyTrackedEventsAndDataWorkItem through 017 Events/MessageData). The tracked events
// (dbo.dta_MessageInOutEvents) and message parts (dbo.Tracking_Parts1) are read from the
// BizTalkDTADb database of this stand-in (Seed/BizTalkDTADb) and copied into the log database's
// Log.Events and Log.MessageData, for the log agent value given, after the position the caller sends
// (else after what was copied for it into any registered log database).
// Before the copy starts, the service makes its two default message types
// (cnfg_MessageTypes_CreateIfNotExists) and syncs the log agent's end points with the BizTalk
// group's receive locations and send ports (cnfg_EndPoints_SyncWithBizTalk, from BizTalkMgmtDb as
// the BizTalk group folder fills it).
using System;
using System.Linq;
using System.Text;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class BizTalkTracking : ProcedureArea
    {
        private const string TrackingDatabase = "BizTalkDTADb";
        private const string ManagementDatabase = "BizTalkMgmtDb";

        public override void Register(Registry r)
        {
            // The id of the message type of that name, made with the days given when there is none.
            r.Procedure("cnfg_MessageTypes_CreateIfNotExists", call =>
            {
                var types = call.Table("cnfg.MessageTypes");
                var type = types.Rows.FirstOrDefault(t => string.Equals(t.Get("Name") as string, call["name"] as string, StringComparison.OrdinalIgnoreCase))
                    ?? types.Insert(new[]
                    {
                        Pair("MessageTypeId", types.NextId()),
                        Pair("Name", call["name"]),
                        Pair("DaysToKeepEvents", call["daysToKeepMessageEventsDefault"]),
                        Pair("DaysToKeepBodies", call["daysToKeepMessageDataDefault"]),
                        Pair("DaysToKeepContext", call["daysToKeepMessageContextDefault"]),
                        Pair("IsDeleted", false),
                    });
                call.Result(ResultSet.Scalar("", type.Get("MessageTypeId")));
            });

            // An end point of the log agent for each receive location and send port the group has.
            r.Procedure("cnfg_EndPoints_SyncWithBizTalk", call =>
            {
                var management = call.Catalog.Get(ManagementDatabase) ?? throw new SqlErrorException(911, "Database '" + ManagementDatabase + "' does not exist. Make sure that the name is entered correctly.");
                BizTalk.ReadGroupCatalog(management);
                var endPoints = call.Table("cnfg.EndPoints");
                var logAgentId = call["logAgentId"];
                var found = management.Table("dbo.adm_ReceiveLocation").Rows.Select(l => (Name: l.Get("Name"), Direction: 0, Type: 1))
                    .Concat(management.Table("dbo.bts_sendport").Rows.Select(p => (Name: p.Get("nvcName"), Direction: 1, Type: 2)));
                int added = 0;
                foreach (var port in found)
                {
                    if (endPoints.Rows.Any(e => Values.Equal(e.Get("LogAgentId"), logAgentId) && Values.Equal(e.Get("Name"), port.Name))) continue;
                    endPoints.Insert(new[]
                    {
                        Pair("EndPointId", endPoints.NextId()),
                        Pair("Name", port.Name),
                        Pair("LogAgentId", logAgentId),
                        Pair("DirectionId", port.Direction),
                        Pair("EndPointTypeId", port.Type),
                        Pair("IsDeleted", false),
                    });
                    added++;
                }
                call.RowsAffected = added;
            });

            // Answers one row: events inserted, last sequence number, last created time (of the batch,
            // else the position it continued from). Without a position (a first run, a restart, a run
            // after one that found nothing new) it continues after the newest event copied for the
            // log agent value in any registered log database.
            r.Procedure("Log_DTACopyTrackedEvents", call =>
            {
                var events = call.Table("Log.Events");
                var logAgentValueId = call["logAgentValueId"];
                var position = call.Has("lastSeqNoForTrackedEvents")
                    ? (Created: Convert.ToDateTime(call["lastDateTimeForTrackedEvents"]), SeqNo: Convert.ToInt64(call["lastSeqNoForTrackedEvents"]))
                    : Copied(call, "Log.Events").Select(e => (Created: Date(e.Get("LogDateTime")), SeqNo: Convert.ToInt64(e.Get("SequenceNo")))).DefaultIfEmpty().Max();
                var batch = Tracking(call, "dbo.dta_MessageInOutEvents").Rows
                    .Select(e => new { Row = e, Created = Convert.ToDateTime(e.Get("dtTimestamp")), SeqNo = Convert.ToInt64(e.Get("nServiceInstanceSequenceNo")) })
                    .Where(e => (e.Created, e.SeqNo).CompareTo(position) > 0)
                    .OrderBy(e => e.Created).ThenBy(e => e.SeqNo)
                    .Take(call.Get("batchSize", int.MaxValue)).ToList();
                foreach (var e in batch)
                {
                    events.Insert(new[]
                    {
                        Pair("EventId", Guid.NewGuid()),
                        Pair("LogDateTime", new DateTimeOffset(DateTime.SpecifyKind(e.Created, DateTimeKind.Utc))),
                        Pair("LogAgentValueId", logAgentValueId),
                        Pair("MessageGuid", Guid.Parse(e.Row.Get("uidMessageInstanceId").ToString())),
                        Pair("ServiceInstanceActivityId", e.Row.Get("uidServiceInstanceId")?.ToString()),
                        Pair("SequenceNo", e.SeqNo),
                        Pair("EndPointName", e.Row.Get("nvcPortName")),
                        Pair("EndPointURI", e.Row.Get("nvcURL")),
                        Pair("EndPointDirection", e.Row.Get("nDirection")),
                        Pair("ProcessingMachineName", e.Row.Get("nvcMachineName")),
                        Pair("ProcessingState", 0),
                    });
                }
                var last = batch.Count > 0 ? (batch.Last().Created, batch.Last().SeqNo) : position;
                var rs = new ResultSet();
                rs.AddColumn("InsertedEvents", typeof(int));
                rs.AddColumn("LastServiceInstanceSequenceNo", typeof(long));
                rs.AddColumn("LastCreated", typeof(DateTime));
                rs.Add(batch.Count, last.Created == default ? null : (object)last.SeqNo, last.Created == default ? null : (object)last.Created);
                call.Result(rs);
            });

            // The message parts inserted into the tracking database after @lastDateTimeForTrackedData
            // (without it, after the newest part copied for the log agent value in any registered log
            // database), up to @maxRows; Log_DTAInsertTrackedData gets them back as its @data table.
            r.Procedure("Log_DTAGetTrackedData", call => call.Result(TrackedData(call)));
            r.Procedure("Log_DTARetryGetTrackedData", call => call.Result(TrackedData(call)));

            // @data: the rows of Log_DTAGetTrackedData, by position.
            r.Procedure("Log_DTAInsertTrackedData", call =>
            {
                var data = (TableValue)call["data"];
                var messageData = call.Table("Log.MessageData");
                foreach (var row in data.Rows)
                {
                    messageData.Insert(new[]
                    {
                        Pair("MessageGuid", row[0]),
                        Pair("BodyId", row[1]),
                        Pair("LogDateTime", row[2]),
                        Pair("MessageBody", row[3]),
                        Pair("Size", row[4]),
                        Pair("LogAgentValueId", call["logAgentValueId"]),
                    });
                }
                call.RowsAffected = data.Rows.Count;
            });
        }

        private static ResultSet TrackedData(Call call)
        {
            var after = call["lastDateTimeForTrackedData"] != null ? Convert.ToDateTime(call["lastDateTimeForTrackedData"])
                : Copied(call, "Log.MessageData").Select(p => Date(p.Get("LogDateTime"))).DefaultIfEmpty().Max();
            var rs = new ResultSet();
            rs.AddColumn("MessageGuid", typeof(Guid));
            rs.AddColumn("BodyId", typeof(int));
            rs.AddColumn("InsertionDateTime", typeof(DateTime));
            rs.AddColumn("MessageBody", typeof(byte[]));
            rs.AddColumn("Size", typeof(long));
            var parts = Tracking(call, "dbo.Tracking_Parts1").Rows
                .Where(p => Convert.ToDateTime(p.Get("dtInsertionDateTime")) > after)
                .OrderBy(p => Convert.ToDateTime(p.Get("dtInsertionDateTime")))
                .Take(call.Get("maxRows", int.MaxValue));
            foreach (var p in parts)
            {
                var body = p.Get("imgPart") as byte[] ?? Encoding.UTF8.GetBytes(p.Get("imgPart")?.ToString() ?? "");
                rs.Add(Guid.Parse(p.Get("uidMessageID").ToString()), 0, Convert.ToDateTime(p.Get("dtInsertionDateTime")), body, Convert.ToInt64(p.Get("nPartSize")));
            }
            return rs;
        }

        /// <summary>The rows copied for the log agent value into any log database registered in the config
        /// database, or the one the call works on (so nothing is copied twice after a split).</summary>
        private static System.Collections.Generic.IEnumerable<Row> Copied(Call call, string table) =>
            call.Table("cnfg.LogDatabases").Rows.Select(d => call.Catalog.Get(d.Get("Database") as string)).Concat(new[] { call.LogDatabase }).Where(db => db != null).Distinct()
                .SelectMany(db => db.Table(table).Where("LogAgentValueId", call["logAgentValueId"]));

        private static DateTime Date(object value) => value is DateTimeOffset o ? o.UtcDateTime : Convert.ToDateTime(value);

        private static Table Tracking(Call call, string table) =>
            (call.Catalog.Get(TrackingDatabase) ?? throw new SqlErrorException(911, "Database '" + TrackingDatabase + "' does not exist. Make sure that the name is entered correctly.")).Table(table);

        private static System.Collections.Generic.KeyValuePair<string, object> Pair(string key, object value) => new System.Collections.Generic.KeyValuePair<string, object>(key, value);
    }
}
