using System;
using System.Data.SqlClient;
using System.IO;
using CYNOVIK.Installer.MonitorAgent.BizTalkDatabase.Helpers;
using SqlServer;
using Xunit;

namespace CYNOVIK.MonitorAgent.BizTalk.Tests
{
    /// <summary>
    /// The database installer's (012) steps through its DatabaseHelper: publishing the agent's
    /// dacpac with SqlPackage (the stand-in, on the SQL Server stand-in) and reading the deployed
    /// version back, and its connection check when no server answers.
    /// </summary>
    public class DatabaseInstallerTests : IDisposable
    {
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "biztalk-installer-tests-" + Guid.NewGuid() + ".data");

        public DatabaseInstallerTests()
        {
            _sql.Start(0, _dataFile);
        }

        [Fact]
        public void PublishedDacpacVersionIsReadBackFromTheServer()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var dacpac = Path.Combine(folder, "IM_MonitorAgent_BizTalk.dacpac");
            var server = "127.0.0.1," + _sql.Port;

            var output = DatabaseHelper.DeployWithSqlPackage(Path.Combine(folder, "SqlPackage.exe"), "IM_MonitorAgent_BizTalk", server, dacpac);

            Assert.EndsWith("Exit code: 0", output);
            var connectionString = "Data Source=" + server + ";Initial Catalog=IM_MonitorAgent_BizTalk;User ID=biztalk;Password=biztalk";
            Assert.Equal(DatabaseHelper.GetVersionOfDacPac(dacpac), DatabaseHelper.GetVersionOfDeployedDacPac(connectionString, server, "IM_MonitorAgent_BizTalk"));
        }

        [Fact]
        public void ConnectionCheckFailsWhenNoServerAnswers()
        {
            Assert.Throws<SqlException>(() => DatabaseHelper.DatabaseTestConnection("127.0.0.1,9598"));
        }

        public void Dispose()
        {
            _sql.Stop();
            File.Delete(_dataFile);
        }
    }
}
