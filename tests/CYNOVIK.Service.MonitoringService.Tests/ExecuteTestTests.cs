using System;
using System.IO;
using System.Linq;
using System.Threading;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService;
using CYNOVIK.Service.MonitoringService.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using SqlServer;
using VALRITO.Libraries.Service.Contracts;
using Xunit;

namespace CYNOVIK.Service.MonitoringService.Tests
{
    /// <summary>
    /// Needs the SMTP server of tests/CYNOVIK.Plugin.Alarm.Email.Tests/smtpd.conf (OpenSMTPD on
    /// 127.0.0.1:9725, delivering to /tmp/cynovik-mail/inbox).
    /// </summary>
    public class ExecuteTestTests : IDisposable
    {
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "monitoring-" + Guid.NewGuid() + ".data");
        private readonly string _pluginFolder = Path.Combine(Path.GetTempPath(), "alarm-plugins-" + Guid.NewGuid().ToString("N"));

        public ExecuteTestTests()
        {
            // Port 0 is passed here, and the test builds its connection string from _sql.Port
            // afterwards.
            _sql.Start(0, _dataFile);
            Directory.CreateDirectory(_pluginFolder);
            // Exactly one assembly is placed in the folder, because the test later asserts a
            // single loaded plugin.
            File.Copy(typeof(CYNOVIK.Plugin.Alarm.Email.EmailAlarm).Assembly.Location, Path.Combine(_pluginFolder, "CYNOVIK.Plugin.Alarm.Email.dll"));
        }

        public void Dispose()
        {
            _sql.Stop();
            File.Delete(_dataFile);
            Directory.Delete(_pluginFolder, true);
        }

        [Fact]
        public void TheEmailPluginIsLoadedFromThePluginFolderAndItsTestAlarmIsMailed()
        {
            string connectionString = "Server=127.0.0.1," + _sql.Port + ";Database=Gallerel;User Id=sa;Password=stand-in;Enlist=false";
            var parameters = new SystemParameterManager(connectionString, "tester");
            var folder = parameters.GetByKey(SystemParameterKeys.AlarmPluginsFolder);
            folder.Value = _pluginFolder;
            // The parameter is saved to the database before the syncer is constructed below, which
            // then finds this run's folder there.
            parameters.Save(folder, Guid.NewGuid());

            var settings = new ExtendedServiceSettings { ServiceName = "Gallerel Monitoring Service", ConnectionString = connectionString };
            // The settings are passed by ref, and the plugins the syncer loads are read from
            // settings.AlarmPlugins afterwards.
            new AlarmPluginSyncer("tester", ref settings, new LogAuditHelper("Monitoring Service", "Test"));
            var plugin = Assert.Single(settings.AlarmPlugins);

            // A unique recipient per run, so mail left in the shared inbox by earlier runs cannot
            // satisfy the checks.
            string to = "oncall-" + Guid.NewGuid().ToString("N") + "@example.org";
            IServiceSettings serviceSettings = settings;
            var alarm = new Alarm { AlarmId = plugin.AlarmPluginId, Settings = "{\"Server\":\"127.0.0.1\",\"Port\":9725,\"From\":\"monitoring@example.org\",\"MailTo\":[{\"Address\":\"" + to + "\"}]}" };
            new TestAlarmPluginHelper(ref serviceSettings, "tester").TestAlarmPlugin(alarm, MonitorStatusCode.Error);

            string mail = null;
            // Polls at most 50 times at 200 ms, about 10 seconds, until the inbox contains this
            // run's address.
            for (int i = 0; i < 50 && (mail == null || !mail.Contains(to)); i++)
            {
                Thread.Sleep(200);
                mail = File.Exists("/tmp/cynovik-mail/inbox") ? File.ReadAllText("/tmp/cynovik-mail/inbox") : null;
            }
            Assert.Contains("Delivered-To: " + to, mail);
            // The subject is searched only after this run's Delivered-To line, so subjects of
            // older mails in the inbox do not count.
            Assert.Contains("Subject: [TEST] - Status Report from Integration Manager - [Test Customer | Test]", mail.Substring(mail.IndexOf("Delivered-To: " + to, StringComparison.Ordinal)));
        }
    }
}
