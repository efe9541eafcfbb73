// Part of the SQL Server stand-in: cnfg_LogDatabases_* (017 LogDatabases), the config database's
// list of log databases, as the Logging and Monitoring Services call them at start-up.
using System;
using System.Collections.Generic;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class LogDatabases : ProcedureArea
    {
        private const string Table = "cnfg.LogDatabases";

        public override void Register(Registry r)
        {
            r.Alias(Table, "serverName", "Server");
            r.Alias(Table, "databaseName", "Database");

            r.Procedure("cnfg_LogDatabases_SelectActive", call =>
            {
                var active = call.ActiveLogDatabase();
                call.ResultRows(Table, active == null ? new Row[0] : new[] { active });
            });

            r.Procedure("cnfg_LogDatabases_SelectAllNoneActive", call =>
            {
                var active = call.ActiveLogDatabase();
                bool includeReadOnly = call.Get<bool>("includeReadOnly");
                call.ResultRows(Table, call.Table(Table).Rows.Where(row => row != active && !Equals(row.Get("IsDeleted"), true) && (includeReadOnly || !Equals(row.Get("IsReadOnly"), true))).ToList());
            });

            // Both fail (error 911) when the named database is not on this server.
            r.Procedure("cnfg_LogDatabases_CheckAvailability", call => Existing(call));
            r.Procedure("cnfg_LogDatabases_CheckConsistency", call => Existing(call));

            // Grants a user a role in the log database: kept in its sys.database_role_members.
            r.Procedure("cnfg_LogDatabases_GrantAccess", call =>
            {
                var members = Existing(call).Table("sys.database_role_members");
                var user = call["databaseUser"];
                var role = call["role"];
                if (!members.Rows.Any(m => Values.Equal(m.Get("MemberName"), user) && Values.Equal(m.Get("RoleName"), role)))
                {
                    members.Insert(new[] { new KeyValuePair<string, object>("MemberName", user), new KeyValuePair<string, object>("RoleName", role) });
                }
            });
        }

        private static Database Existing(Call call)
        {
            var name = call["databaseName"] as string;
            return call.Catalog.Get(name) ?? throw new SqlErrorException(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
        }
    }
}
