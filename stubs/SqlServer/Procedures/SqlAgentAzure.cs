// Part of the SQL Server stand-in: the size query the SQL monitor agent (049) sends an Azure SQL
// database (its Azure size check and size form), over that database's sys.database_files, seeded
// in Seed/<Database>/SqlAgent.json (Seed/Invoices): each file's type_desc, size, max_size and
// space_used (what FILEPROPERTY(name, 'SpaceUsed') answers), in 8 KB pages. The database's
// MaxSizeInBytes (DATABASEPROPERTYEX) is the max_size of its data (ROWS) files.
using System;
using System.Linq;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class SqlAgentAzure : ProcedureArea
    {
        public override void Register(Registry r)
        {
            r.Statement(@"SELECT DB_NAME\(\) AS DatabaseName, SUM\(CAST\(FILEPROPERTY\(name, 'SpaceUsed'\) AS bigint\)\) \* 8 / 1024 AS UsedMB, CAST\(DATABASEPROPERTYEX\(DB_NAME\(\), 'MaxSizeInBytes'\) AS bigint\) / 1048576 AS MaxMB FROM sys\.database_files WHERE type_desc = @typeDesc", call =>
            {
                var files = call.Database.Table("sys.database_files").Rows;
                var used = files.Where(f => Values.Equal(f.Get("type_desc"), call["@typeDesc"])).Select(f => Convert.ToInt64(f.Get("space_used"))).ToList();
                var rs = new ResultSet();
                rs.AddColumn("DatabaseName", typeof(string));
                rs.AddColumn("UsedMB", typeof(long));
                rs.AddColumn("MaxMB", typeof(long));
                rs.Add(call.Database.Name, used.Count == 0 ? (object)null : used.Sum() * 8 / 1024,
                    files.Where(f => Values.Equal(f.Get("type_desc"), "ROWS")).Sum(f => Convert.ToInt64(f.Get("max_size"))) * 8192 / 1048576);
                call.Result(rs);
            });
        }
    }
}
