using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using SqlServer;
using Xunit;

namespace SqlServer.Tests
{
    /// <summary>
    /// The installers publish their database with SqlPackage and read the deployed version back from
    /// msdb.dbo.sysdac_instances (010/012 DatabaseHelper); here both run against the stand-ins.
    /// </summary>
    public class SqlPackageTests : IDisposable
    {
        private readonly SqlServerStandIn _server = new SqlServerStandIn();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sqlpackage-" + Guid.NewGuid());

        public SqlPackageTests()
        {
            Directory.CreateDirectory(_folder);
            // The data file lives in the test folder, so the recursive delete in Dispose removes
            // it too.
            _server.Start(0, Path.Combine(_folder, "SqlServer.data"));
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_folder, true);
        }

        private string Dacpac(string version)
        {
            var path = Path.Combine(_folder, "IM_MonitorAgent_BizTalk." + version + ".dacpac");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("DacMetadata.xml").Open(), Encoding.UTF8))
            {
                // Only Name and Version are written. The version is what DeployedVersion later
                // reads back.
                writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><DacType xmlns=\"http://schemas.microsoft.com/sqlserver/dac/Serialization/2012/02\"><Name>IM_MonitorAgent_BizTalk</Name><Version>" + version + "</Version></DacType>");
            }
            return path;
        }

        // As DatabaseHelper.DeployWithSqlPackage runs it.
        private string Publish(string dacpac, string database)
        {
            var sqlPackage = Path.Combine(SqlServerStandIn.Folder, "SqlPackage.exe");
            // RegisterDataTierApplication=True makes the publish register the database as a
            // data-tier application. That registration is the row in msdb.dbo.sysdac_instances
            // that DeployedVersion reads.
            var arguments = string.Format("/Action:Publish /TargetDatabaseName:\"{0}\" /TargetServerName:\"{1}\"  /SourceFile:\"{2}\" /Properties:RegisterDataTierApplication=True /Properties:BlockOnPossibleDataLoss=False /Properties:BlockWhenDriftDetected=False ",
                database, "127.0.0.1," + _server.Port, dacpac);
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(sqlPackage, arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                process.Start();
                // All output is read before WaitForExit. Waiting first could block once the
                // redirected pipe's buffer fills.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The exit code is appended to the text because callers only search the returned
                // string.
                return output + "Exit code: " + process.ExitCode;
            }
        }

        // As DatabaseHelper.GetVersionOfDeployedDacPac reads it.
        private Version DeployedVersion(string database)
        {
            Version version = null;
            using (var connection = new SqlConnection("Server=127.0.0.1," + _server.Port + ";Database=master;User Id=sa;Password=stand-in;Enlist=false"))
            {
                connection.Open();
                using (var command = new SqlCommand("SELECT [type_version] FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name]=@name", connection))
                {
                    command.Parameters.AddWithValue("@name", database);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read()) version = Version.Parse(reader.GetString(0));
                    }
                }
            }
            return version;
        }

        private SqlConnection Open(string database)
        {
            var connection = new SqlConnection("Server=127.0.0.1," + _server.Port + ";Database=" + database + ";User Id=sa;Password=stand-in;Enlist=false");
            connection.Open();
            return connection;
        }

        // The Logging Service's create-database item's own query for the active log database's size (062 CreateDatabaseWorkItem).
        private static readonly string SizeSql = (string)Type.GetType("Gallerel.Service.LoggingService.WorkItems.CreateDatabaseWorkItem, Gallerel.Service.LoggingService", true)
            .GetField("SQLPROCGETDATABASESIZE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private string TotalSizeMb(string database)
        {
            var size = "";
            using (var connection = Open("Gallerel"))
            using (var command = new SqlCommand(string.Format(SizeSql, "localhost"), connection))
            {
                command.Parameters.AddWithValue("@databaseName", database);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) size = reader[3].ToString();
                }
            }
            return size;
        }

        [Fact]
        public void A_published_log_database_has_its_files_in_master_sized_by_what_it_holds()
        {
            Publish(Dacpac("1.0.0.0"), "GallerelLog");
            // A freshly published, empty log database must report 0.
            Assert.Equal("0", TotalSizeMb("GallerelLog"));

            // A body of 2 MB, as 017 MessageData.Insert writes it.
            using (var connection = Open("GallerelLog"))
            using (var command = new SqlCommand("Log_MessageData_Insert", connection) { CommandType = CommandType.StoredProcedure })
            {
                // 2 × 1024 × 1024 = 2,097,152 zero bytes, which should raise the reported total
                // from "0" to "2".
                command.Parameters.AddWithValue("@messageBody", new byte[2 * 1024 * 1024]);
                command.Parameters.AddWithValue("@logAgentValueId", 1);
                command.ExecuteNonQuery();
            }

            Assert.Equal("2", TotalSizeMb("GallerelLog"));
        }

        [Fact]
        public void Of_two_splits_on_one_day_the_one_registered_last_is_the_active_log_database()
        {
            // The create-database item registers each size split with the start of today (062 CreateDatabaseWorkItem).
            using (var connection = Open("Gallerel"))
            {
                foreach (var database in new[] { "GallerelLog_1", "GallerelLog_2" })
                {
                    // As 017 LogDatabases.Insert calls it.
                    using (var command = new SqlCommand("cnfg_LogDatabases_Insert", connection) { CommandType = CommandType.StoredProcedure })
                    {
                        command.Parameters.AddWithValue("@serverName", "localhost");
                        command.Parameters.AddWithValue("@databaseName", database);
                        // Both splits get the same start date, so only the order of registration
                        // can tell them apart.
                        command.Parameters.AddWithValue("@startDate", DateTime.Today);
                        command.ExecuteNonQuery();
                    }
                }
                using (var command = new SqlCommand("cnfg_LogDatabases_SelectActive", connection) { CommandType = CommandType.StoredProcedure })
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // GallerelLog_2 was registered second, so it must be the row SelectActive
                    // returns first.
                    Assert.Equal("GallerelLog_2", reader["Database"]);
                }
            }
        }

        [Fact]
        public void Publish_creates_the_database_and_an_upgrade_replaces_its_registered_version()
        {
            var first = Publish(Dacpac("1.0.0.0"), "IM_MonitorAgent_BizTalk");
            Assert.Contains("Successfully published database", first);
            Assert.NotNull(_server.Read(c => c.Get("IM_MonitorAgent_BizTalk")));
            Assert.Equal(new Version(1, 0, 0, 0), DeployedVersion("IM_MonitorAgent_BizTalk"));

            // The same database name again, now with a higher version, so SqlPackage updates the
            // existing database.
            var upgrade = Publish(Dacpac("1.2.0.0"), "IM_MonitorAgent_BizTalk");

            Assert.Contains("Updating database (Complete)", upgrade);
            Assert.Equal(new Version(1, 2, 0, 0), DeployedVersion("IM_MonitorAgent_BizTalk"));
        }
    }
}
