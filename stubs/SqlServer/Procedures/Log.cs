// Part of the SQL Server stand-in: the Log_* procedures of the DAL (017) where the general naming
// rule needs to know more. Their tables live in the log database (see Call.LogDatabase).
using System;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class Log : ProcedureArea
    {
        public override void Register(Registry r)
        {
            // Log_Events_Insert returns the new event's id, a guid (Events.Insert reads the first column).
            r.Id("Log.Events", "EventId", typeof(Guid));
        }
    }
}
