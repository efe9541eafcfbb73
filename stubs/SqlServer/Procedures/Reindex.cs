// Part of the SQL Server stand-in: Log_Events_ReindexMessageType and Log_Events_ReindexEvent (017
// Events), which the Logging Service's Reindex and ReindexEvents call: the chosen events of the log
// database get ProcessingState New (0) again, so event processing takes them anew; the number of
// events reset is the answer.
using System;
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class Reindex : ProcedureArea
    {
        private const string Events = "Log.Events";

        public override void Register(Registry r)
        {
            r.Procedure("Log_Events_ReindexMessageType", call =>
            {
                var messageTypeId = Convert.ToInt64(call["messageTypeId"]);
                var from = call.Has("fromDateTime") ? (DateTime?)Convert.ToDateTime(call["fromDateTime"]) : null;
                var to = call.Has("toDateTime") ? (DateTime?)Convert.ToDateTime(call["toDateTime"]) : null;
                Reset(call, call.Table(Events).Rows.Where(row =>
                    row.Get("MessageTypeId") != null && Convert.ToInt64(row.Get("MessageTypeId")) == messageTypeId &&
                    (from == null || Convert.ToDateTime(row.Get("LogDateTime")) >= from) &&
                    (to == null || Convert.ToDateTime(row.Get("LogDateTime")) <= to)));
            });

            r.Procedure("Log_Events_ReindexEvent", call =>
            {
                var eventId = call["eventId"];
                Reset(call, call.Table(Events).Where("EventId", eventId));
            });
        }

        private static void Reset(Call call, IEnumerable<Row> rows)
        {
            var table = call.Table(Events);
            var chosen = rows.ToList();
            foreach (var row in chosen) table.Set(row, "ProcessingState", 0);
            call.Result(ResultSet.Scalar("", chosen.Count));
        }
    }
}
