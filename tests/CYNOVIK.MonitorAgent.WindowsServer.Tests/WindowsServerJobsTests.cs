/*
 * Exercises the Windows Server agent's helpers directly, without the host: memory rating from WMI,
 * services, scheduled tasks, event logs and ping. The services, scheduled tasks and event log
 * tests write JSON files into a WindowsHost folder beside the test binaries, which the helpers are
 * expected to read and, for stopping a service or running a task, update. The memory and ping
 * tests query WMI at 127.0.0.1. The shared collection with the agent tests keeps xUnit from
 * running both classes on that folder at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.WindowsServer.Helpers;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using VALRITO.Models.Generic.Windows.Services;
using Xunit;

namespace CYNOVIK.MonitorAgent.WindowsServer.Tests
{
    /// <summary>
    /// The Windows Server agent's jobs through its own helpers, on this machine and on the
    /// Windows stand-in's folder (WindowsHost beside the tests).
    /// </summary>
    [Collection("WindowsHost folder")]
    public class WindowsServerJobsTests
    {
        /// <summary>
        /// Under the test binaries' base directory, not the current directory.
        /// </summary>
        private static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsHost");

        public WindowsServerJobsTests()
        {
            // Runs before each test; if the folder already exists nothing changes.
            Directory.CreateDirectory(Folder);
        }

        private static WindowsServerObject Server()
        {
            // A new object for each test, so values set by one test never carry over; disabled and
            // manual services are included.
            return new WindowsServerObject { Name = "This machine", Address = "127.0.0.1", Hostname = "vm", WindowsServicesOptions = new WindowsServicesOptions { Enabled = true, IncludeDisabled = true, IncludeManual = true } };
        }

        [Fact]
        public void Memory_below_the_error_limit_in_percent_is_an_error()
        {
            var server = Server();
            var scope = new ManagementScope("\\\\127.0.0.1\\root\\cimv2");
            // Connects to WMI's root\cimv2 namespace on the local machine.
            scope.Connect();
            server.MemoryUsage = PerformanceHelper.GetFreeMemoryFromManagment(scope);
            // Percent limits of 101 and 100: while total memory exceeds free memory, e.g. 3 of 8
            // GB free is 37.5%, free is below 100 and the resource is expected to be an Error.
            server.FreeMemory = new FreeLimit { EvaluationType = FreeEvaluationType.Percent, WarningLimit = 101, ErrorLimit = 100 };

            var resource = MemoryHelper.ConvertToResources(server).Single();

            Assert.True(server.MemoryUsage.TotalMemory > server.MemoryUsage.FreeMemory);
            Assert.Equal(ResourceStatusCode.Error, resource.StatusCode);
        }

        [Fact]
        public void Stopping_a_service_shows_it_stopped_in_the_next_listing()
        {
            // One service in the listing; ActionTryStop is given the display name with the service
            // name in angle brackets.
            File.WriteAllText(Path.Combine(Folder, "Services.json"), "[{\"ServiceName\":\"OrderService\",\"DisplayName\":\"Order Service\",\"Status\":4,\"StartupType\":2}]");
            var server = Server();
            server.WindowsServices = WindowsServicesHelper.GetWindowsServices(server.Address);

            Item item;
            Assert.True(WindowsServicesHelper.ActionTryStop("Order Service <OrderService>", server, out item));
            // The listing is read again so the status comes from the folder after the stop.
            server.WindowsServices = WindowsServicesHelper.GetWindowsServices(server.Address);

            Assert.Equal(WindowsServiceStatus.Stopped, server.WindowsServices.Single().Status);
            Assert.Equal(ResourceStatusCode.Error, WindowsServicesHelper.ConvertToResources(server).Single().StatusCode);
        }

        [Fact]
        public void Running_a_scheduled_task_sets_its_last_run_time()
        {
            // Two tasks; the one under \Microsoft\Windows\ is expected to be left out of the
            // listing. Nightly's LastRunTime starts at 1899-12-30, so any run moves it forward.
            File.WriteAllText(Path.Combine(Folder, "ScheduledTasks.json"), "[{\"Path\":\"\\\\Backup\\\\Nightly\",\"Enabled\":true,\"LastRunTime\":\"1899-12-30T00:00:00\"},{\"Path\":\"\\\\Microsoft\\\\Windows\\\\Defrag\",\"Enabled\":true}]");
            var server = Server();

            WindowsScheduledTaskHelper.RunTask(server, "\\Backup\\Nightly");
            var tasks = WindowsScheduledTaskHelper.GetWindowsScheduledTasks(server.Address, false);

            var task = Assert.Single(tasks);
            // Folder keeps its trailing backslash.
            Assert.Equal("\\Backup\\", task.Folder);
            Assert.True(task.LastRunTime > DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public void Event_log_counts_error_entries_after_the_clear_time_only()
        {
            // Two entries from one hour ago, in local time with no offset: "Down" at Level 2 and
            // "Up" at Level 4; with LevelError only the first is expected to count.
            File.WriteAllText(Path.Combine(Folder, "EventLogs.json"), "[{\"RecordId\":1,\"LogName\":\"Application\",\"ProviderName\":\"OrderService\",\"Id\":1000,\"Level\":2,\"TimeCreated\":\"" + DateTime.Now.AddHours(-1).ToString("s") + "\",\"Message\":\"Down\"},{\"RecordId\":2,\"LogName\":\"Application\",\"ProviderName\":\"OrderService\",\"Id\":1001,\"Level\":4,\"TimeCreated\":\"" + DateTime.Now.AddHours(-1).ToString("s") + "\",\"Message\":\"Up\"}]");
            var option = new EventLogOptions { Name = "Errors", LogName = "Application", LevelError = true, Sources = new List<SourceOptions> { new SourceOptions { Name = "OrderService" } }, InstanceIds = new List<InstanceId>(), ShowFirstLogText = true };

            var before = EventLogHelper.GetEventLogs("127.0.0.1", new List<EventLogOptions> { option }).Single();
            // The same option object is reused with a clear time one minute ago, after both
            // entries, so nothing is expected to count.
            option.ClearDateTime = DateTime.Now.AddMinutes(-1).ToString("o");
            var after = EventLogHelper.GetEventLogs("127.0.0.1", new List<EventLogOptions> { option }).Single();

            Assert.Equal(1, before.Count);
            // FirtsLogText is the model's property name as spelled; ShowFirstLogText makes it hold
            // the first counted entry's message.
            Assert.Equal("Down", before.FirtsLogText);
            Assert.Equal(0, after.Count);
        }

        [Fact]
        public void Ping_of_this_machine_succeeds()
        {
            var server = Server();
            server.PingOptions = new List<PingOptions> { new PingOptions { Name = "Loopback", Address = "127.0.0.1" } };

            var result = PingHelper.GetPingRemote(new ManagementScope("\\\\127.0.0.1\\root\\cimv2"), server).Single();

            // A status code of 0 is expected for the loopback ping.
            Assert.Equal(0, result.StatusCode);
        }
    }
}
