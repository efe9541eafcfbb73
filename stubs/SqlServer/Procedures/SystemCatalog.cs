// Part of the SQL Server stand-in: inline statements on the server's own catalog (sys.databases,
// msdb.dbo.sysdac_instances, USE) as the installers and the Logging Service send them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using SqlServer.Engine;

namespace SqlServer.Procedures
{
    public sealed class SystemCatalog : ProcedureArea
    {
        /// <summary>msdb's table of deployed data-tier applications (written by the SqlPackage stand-in).</summary>
        public const string DacInstances = "dbo.sysdac_instances";

        public override void Register(Registry r)
        {
            // SELECT COUNT(1) FROM sys.databases WHERE name = @name
            r.Statement(@"SELECT COUNT\((?:1|\*)\) FROM (?:\[?master\]?\.)?\[?sys\]?\.\[?databases\]? WHERE \[?name\]? ?= ?(?<v>@\w+|N?'[^']*')", call =>
            {
                var name = StatementRule.Value(call, call.Match.Groups["v"].Value) as string;
                call.Result(ResultSet.Scalar("", call.Catalog.Databases.Keys.Count(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase))));
            });

            // SELECT [type_version] FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name]=@name
            r.Statement(@"SELECT \[?type_version\]? FROM (?:\[[^\]]+\]\.)?\[?msdb\]?\.\[?dbo\]?\.\[?sysdac_instances\]? WHERE \[?database_name\]? ?= ?(?<v>@\w+|N?'[^']*')", call =>
            {
                var name = StatementRule.Value(call, call.Match.Groups["v"].Value);
                var table = call.Catalog.Get("msdb").Table(DacInstances);
                var rs = new ResultSet();
                rs.AddColumn("type_version", typeof(string));
                foreach (var row in table.Where("database_name", name)) rs.Add(row.Get("type_version"));
                call.Result(rs);
            });

            // SET NOCOUNT / ANSI_* / TRANSACTION ISOLATION LEVEL ...: session options the stand-in has no use for.
            r.Statement(@"SET (?:NOCOUNT|ANSI_\w+|ARITHABORT|QUOTED_IDENTIFIER|CONCAT_NULL_YIELDS_NULL|XACT_ABORT|DEADLOCK_PRIORITY|LOCK_TIMEOUT|TEXTSIZE|DATEFORMAT|LANGUAGE|TRANSACTION ISOLATION LEVEL)\b.*", call => { });

            // Connection checks: SELECT 1, @@VERSION, @@SERVERNAME, DB_NAME() (the version LOGINACK announces).
            r.Statement(@"SELECT 1", call => call.Result(ResultSet.Scalar("", 1)));
            r.Statement(@"SELECT @@VERSION", call => call.Result(ResultSet.Scalar("", "Microsoft SQL Server 2014 - 12.0.2000.8 (SQL Server stand-in, TDS 7.4)")));
            r.Statement(@"SELECT @@SERVERNAME", call => call.Result(ResultSet.Scalar("", Environment.MachineName)));
            r.Statement(@"SELECT DB_NAME\(\)", call => call.Result(ResultSet.Scalar("", call.Database.Name)));

            // The Logging Service's create-database item: a database's file sizes in MB by type,
            // from master's sys.databases and sys.master_files (sizes in 8 KB pages); a database
            // with no files there has no row.
            r.Statement(@"SELECT database_name = DB_NAME\(database_id\) , log_size_mb = .* FROM \[[^\]]*\]\.\[master\]\.\[sys\]\.\[master_files\] .* GROUP BY database_id", call =>
            {
                DatabaseFiles(call.Catalog);
                var master = call.Catalog.Get("master");
                var name = call["@databaseName"] as string;
                var rs = new ResultSet();
                rs.AddColumn("database_name", typeof(string));
                foreach (var c in new[] { "log_size_mb", "row_size_mb", "total_size_mb" }) rs.AddColumn(c, typeof(int));
                foreach (var db in master.Table("sys.databases").Rows.Where(d => name == null || name.Equals((string)d.Get("name"), StringComparison.OrdinalIgnoreCase)))
                {
                    var files = master.Table("sys.master_files").Where("database_id", db.Get("database_id")).ToList();
                    Func<string, int> mb = type => (int)(files.Where(f => type == null || type == (string)f.Get("type_desc")).Sum(f => Convert.ToInt64(f.Get("size"))) / 128);
                    if (files.Count > 0) rs.Add(db.Get("name"), mb("LOG"), mb("ROWS"), mb(null));
                }
                call.Result(rs);
            });

            // USE [database]
            r.Statement(@"USE \[?(?<db>[^\]]+)\]?", call =>
            {
                var name = call.Match.Groups["db"].Value;
                call.NewDatabase = call.Catalog.Get(name) ?? throw new SqlErrorException(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            });
        }

        /// <summary>Gives each database the stand-in holds that master's seed does not describe its row in
        /// sys.databases (with its create_date) and its data and log files in sys.master_files, in 8 KB
        /// pages: the data file the pages the database takes in the stand-in's data file, the log file
        /// none (each change is saved to the data file at once).</summary>
        private static void DatabaseFiles(Catalog catalog)
        {
            var master = catalog.Get("master");
            var databases = master.Table("sys.databases");
            var files = master.Table("sys.master_files");
            foreach (var db in catalog.Databases.Values.ToList())
            {
                var row = databases.Rows.FirstOrDefault(d => db.Name.Equals((string)d.Get("name"), StringComparison.OrdinalIgnoreCase))
                    ?? databases.Insert(new Dictionary<string, object> { ["database_id"] = databases.Rows.Select(d => Convert.ToInt32(d.Get("database_id"))).DefaultIfEmpty().Max() + 1, ["name"] = db.Name, ["create_date"] = db.CreateDate });
                if (row.Get("create_date") == null) continue;
                foreach (var file in files.Where("database_id", row.Get("database_id")).ToList()) files.Delete(file);
                using (var data = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(data, db);
                    files.Insert(new Dictionary<string, object> { ["database_id"] = row.Get("database_id"), ["name"] = db.Name, ["type_desc"] = "ROWS", ["size"] = (int)((data.Length + 8191) / 8192) });
                }
                files.Insert(new Dictionary<string, object> { ["database_id"] = row.Get("database_id"), ["name"] = db.Name + "_log", ["type_desc"] = "LOG", ["size"] = 0 });
            }
        }
    }
}
