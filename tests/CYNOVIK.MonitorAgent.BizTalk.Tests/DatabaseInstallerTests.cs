using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using CYNOVIK.Installer.MonitorAgent.BizTalkDatabase.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SqlServer;
using Xunit;

namespace CYNOVIK.MonitorAgent.BizTalk.Tests
{
    /// <summary>
    /// The database installer's (012) job through its DatabaseHelper: finding SqlPackage (the
    /// stand-in) through this machine's registry (Mono's, kept in a folder of the test's own),
    /// publishing the agent's dacpac with it on the SQL Server stand-in, finding the database with
    /// Windows authentication (NTLM through gss-ntlmssp, credentials in NTLM_USER_FILE) and reading
    /// the deployed version back; and its connection check when no server answers.
    /// </summary>
    public class DatabaseInstallerTests : IDisposable
    {
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "biztalk-installer-tests-" + Guid.NewGuid());

        public DatabaseInstallerTests()
        {
            Directory.CreateDirectory(_folder);
            _sql.Start(0, Path.Combine(_folder, "SqlServer.data"));
            // Mono reads both when first asked: the machine registry's folder and the Windows user's credentials.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_folder, "registry"));
            File.WriteAllText(Path.Combine(_folder, "ntlm-user"), "WORKGROUP:biztalk:biztalk\n");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(_folder, "ntlm-user"));
        }

        [Fact]
        public void DacpacPublishedWithTheRegisteredSqlPackageIsFoundAtItsVersion()
        {
            var dacpac = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IM_MonitorAgent_BizTalk.dacpac");
            var sqlPackage = Path.Combine(_folder, "150", "DAC", "bin", "SqlPackage.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(sqlPackage));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlPackage.exe"), sqlPackage);
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Wow6432Node\Microsoft\Microsoft SQL Server\150"))
            {
                key.SetValue("VerSpecificRootDir", Path.Combine(_folder, "150"));
            }
            var server = "127.0.0.1," + _sql.Port;

            Assert.Equal(sqlPackage, DatabaseHelper.FindSqlPackage("localhost", 200));
            var output = DatabaseHelper.DeployWithSqlPackage(sqlPackage, "IM_MonitorAgent_BizTalk_New", server, dacpac);

            Assert.EndsWith("Exit code: 0", output);
            Assert.True(DatabaseHelper.Exists(server, "IM_MonitorAgent_BizTalk_New"));
            var connectionString = DatabaseHelper.CreateConnectionString("IM_MonitorAgent_BizTalk_New", server);
            Assert.Equal(DatabaseHelper.GetVersionOfDacPac(dacpac), DatabaseHelper.GetVersionOfDeployedDacPac(connectionString, server, "IM_MonitorAgent_BizTalk_New"));
        }

        [Fact]
        public void ConnectionCheckFailsWhenNoServerAnswers()
        {
            Assert.Throws<SqlException>(() => DatabaseHelper.DatabaseTestConnection("127.0.0.1,9598"));
        }

        /// <summary>
        /// The installer as a user runs it from the BizTalk host's folder, its settings in the working
        /// folder, asked for a new database and to activate it. This process's registry stays in the
        /// folder it first read, so the installer's own (Mono keeps a key as a folder with values.xml)
        /// is written as a file.
        /// </summary>
        [Fact]
        public void InstallingANewDatabaseAndActivatingItPointsTheSettingsAtIt()
        {
            var server = "127.0.0.1," + _sql.Port;
            var key = Path.Combine(_folder, "registry", "LocalMachine", "software", "wow6432node", "microsoft", "microsoft sql server", "150");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"VerSpecificRootDir\" type=\"string\">" + Path.Combine(_folder, "150") + "</value></values>");
            Directory.CreateDirectory(Path.Combine(_folder, "150", "DAC", "bin"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlPackage.exe"), Path.Combine(_folder, "150", "DAC", "bin", "SqlPackage.exe"));
            var settings = Path.Combine(_folder, "BizTalkSettings.json");
            File.WriteAllText(settings, "{\"UseMonitorAgentDatabase\":false,\"MonitorAgentConnectionString\":\"Data Source=127.0.0.1,9598;Initial Catalog=IM_MonitorAgent_BizTalk;Integrated Security=SSPI;\"}");
            var host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "027_CYNOVIKMonitorAgentBizTalkHost", "bin", "Debug");
            var start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(host, "IM.Installer.MonitorAgent.BizTalkDatabase.exe")), "/server=" + server + " /database=IM_MonitorAgent_BizTalk_New")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = _folder
            };
            using (var installer = Process.Start(start))
            {
                installer.StandardInput.Write("y\ny\n\n");
                installer.StandardInput.Close();
                installer.StandardOutput.ReadToEnd();
                installer.WaitForExit();
            }

            Assert.True(DatabaseHelper.Exists(server, "IM_MonitorAgent_BizTalk_New"));
            var activated = JObject.Parse(File.ReadAllText(settings));
            Assert.True((bool)activated["UseMonitorAgentDatabase"]);
            Assert.Equal(DatabaseHelper.CreateConnectionString("IM_MonitorAgent_BizTalk_New", server), (string)activated["MonitorAgentConnectionString"]);
        }

        public void Dispose()
        {
            _sql.Stop();
            Directory.Delete(_folder, true);
        }
    }
}
