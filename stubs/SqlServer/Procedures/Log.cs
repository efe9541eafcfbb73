// Part of the SQL Server stand-in: the Log_* procedures of the DAL (017) where the general naming
// rule needs to know more. Their tables live in the log database (see Call.LogDatabase).
using System;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class Log : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // Log_Events_Insert returns the new event's id, a guid (Events.Insert reads the first column).
            r.Id("Log.Events", "EventId", typeof(Guid));
            // Events.Insert passes the event's SequenceNo as @serviceInstanceSequenceNo.
            r.Alias("Log.Events", "serviceInstanceSequenceNo", "SequenceNo");
            r.Id("Log.SearchFieldValues", "SearchFieldValueId", typeof(Guid));

            // LogSearch.FlowEvent: the event, then each of its search fields (split at SearchFieldId)
            // with up to @numberOfSearchFieldValues of its values (split at SearchFieldValueId).
            r.Procedure("Log_Events_SelectByEventId", call =>
            {
                var events = call.Table("Log.Events");
                var values = call.Table("Log.SearchFieldValues");
                var fields = call.Table("cnfg.SearchFields");
                int limit = call.Get("numberOfSearchFieldValues", int.MaxValue);
                var fieldColumns = new[] { "SearchFieldId" }.Concat(fields.Columns.Where(c => c != "SearchFieldId")).ToList();
                var valueColumns = new[] { "SearchFieldValueId" }.Concat(values.Columns.Where(c => c != "SearchFieldValueId")).ToList();
                var rs = new ResultSet();
                foreach (var c in events.Columns) rs.AddColumn(c, events.TypeOf(c));
                foreach (var c in fieldColumns) rs.AddColumn(c, fields.TypeOf(c));
                foreach (var c in valueColumns) rs.AddColumn(c, values.TypeOf(c));
                foreach (var e in events.Where("EventId", call["eventID"]))
                {
                    var own = events.Columns.Select(c => e.Get(c));
                    var byField = values.Where("EventId", e.Get("EventId")).GroupBy(v => v.Get("SearchFieldId")).OrderBy(g => g.Key, System.Collections.Generic.Comparer<object>.Create(Values.Compare)).ToList();
                    if (byField.Count == 0) rs.Rows.Add(own.Concat(fieldColumns.Concat(valueColumns).Select(c => (object)null)).ToArray());
                    foreach (var group in byField)
                    {
                        var field = fields.Find("SearchFieldId", group.Key);
                        foreach (var value in group.Take(limit))
                        {
                            rs.Rows.Add(own.Concat(fieldColumns.Select(c => c == "SearchFieldId" ? group.Key : field?.Get(c))).Concat(valueColumns.Select(c => value.Get(c))).ToArray());
                        }
                    }
                }
                call.Result(rs);
            });
        }
    }
}
