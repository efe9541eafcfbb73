/*
 * xUnit tests for several framework helpers: the work item controller's timer, sequential GUID
 * ordering under SQL Server comparison, logger search, multi-part stream reading, date truncation
 * and server name parsing. Each test builds its own objects, and the nested helper types stand in
 * for the abstract bases the tests need.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LazyCache;
using Newtonsoft.Json;
using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.ProductSecurity;
using VALRITO.Libraries.Common.Streams;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Libraries.Service.Models;
using VALRITO.Libraries.Service.WorkItems;
using VALRITO.Libraries.Service.WorkItems.Base;
using VALRITO.Models.Generic.Base.SQL;
using VALRITO.Models.Generic.Converters;
using VALRITO.Models.Generic.Diagnostics;
using VALRITO.Models.Generic.ProductSecurity;
using Xunit;

namespace VALRITO.Tests
{
    public class FrameworkTests
    {
        private class CountingWorkItem : WorkItem
        {
            /// <summary>
            /// Incremented before the check, so the failing first run is still counted.
            /// </summary>
            public int Runs;

            /// <summary>
            /// The settings are passed by ref because the base constructor takes them that way.
            /// </summary>
            public CountingWorkItem(double interval, ref IServiceSettings settings) : base(interval, "user", ref settings) { }

            protected override void Run()
            {
                // The first run fails; the timer must go on regardless.
                if (++Runs == 1)
                    throw new InvalidOperationException("first run fails");
            }
        }

        /// <summary>
        /// Serves each string as a separate UTF-8 part. Any index past the end returns null, which
        /// the reader treats as the end of the data.
        /// </summary>
        private class Parts : MultiStream
        {
            private readonly string[] parts;

            public Parts(params string[] parts) { this.parts = parts; }

            public override StreamReader ReadDataPart(int dataPartIndex)
            {
                return dataPartIndex < parts.Length ? new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(parts[dataPartIndex]))) : null;
            }
        }

        private enum ObjectType
        {
            Plain,
            [Obsolete]
            Marked
        }

        /// <summary>
        /// Each call builds fresh settings with debug output off by default. The result is typed as
        /// the interface so callers can pass the variable by ref.
        /// </summary>
        private static IServiceSettings Settings(bool debug = false)
        {
            return new ServiceSettings { ServiceName = "Test", EnableDebugOutput = debug };
        }

        [Fact]
        public void WorkItemAddedWithoutStartWithAllRunsOnStartAllAndAgainAfterAFailedRunUntilStopped()
        {
            var settings = Settings();
            var workItem = new CountingWorkItem(50, ref settings);
            var controller = new WorkItemController();
            // False means the work item is not started when added. StartAll is what starts its 50
            // ms timer.
            controller.AddWorkItem(workItem, false);
            controller.StartAll();
            // Two signals are expected: one after the failing run and one after the next run. So
            // CompletedRun must be set even when Run throws.
            Assert.True(workItem.CompletedRun.WaitOne(5000));
            Assert.True(workItem.CompletedRun.WaitOne(5000));
            controller.StopAll();
            // Takes any signal already in flight at stop before counting runs. Then no signal may
            // follow within 300 ms and the count must stay fixed.
            workItem.CompletedRun.WaitOne(500);
            var runs = workItem.Runs;
            Assert.True(runs >= 2);
            Assert.False(workItem.CompletedRun.WaitOne(300));
            Assert.Equal(runs, workItem.Runs);
        }

        [Fact]
        public void SequentialGuidsSortInCreationOrderOnSqlServer()
        {
            // SqlGuid orders bytes differently from Guid, so sorting by SqlGuid must match
            // creation order over 2000 values. Distinct checks that no value repeats.
            var guids = Enumerable.Range(0, 2000).Select(i => new SqlGuid((Guid)SequentialGuid.NewSequentialGuid())).ToList();
            Assert.Equal(guids, guids.OrderBy(g => g).ToList());
            Assert.Equal(guids.Count, guids.Distinct().Count());
        }

        [Fact]
        public void DiagnosticsSearchFindsLoggedEntriesByLevelTextAndDate()
        {
            var settings = Settings();
            var logger = new Log4NetLogger(ref settings, "SearchTest");
            var marker = Guid.NewGuid().ToString();
            // Debug output is off, so this entry must not be found. Results come newest first:
            // Error, then Information.
            logger.LogDebug(marker + " debug is off");
            logger.LogInformation(marker + " info");
            logger.LogError(marker + " error", new IOException("disk"));

            var all = logger.GetLog(1, 25, null, null, null, marker);
            Assert.Equal(new[] { LogLevel.Error, LogLevel.Information }, all.Select(m => m.Level).ToArray());
            Assert.Contains("disk", all[0].Exception);

            // Warning keeps only Error, so the level acts as a minimum. The upper-cased marker
            // still matches, so the text search ignores case.
            Assert.Single(logger.GetLog(1, 25, LogLevel.Warning, null, null, marker.ToUpper()));
            // Page 2 with page size 1 is the second of the two entries logged in the last minute.
            Assert.Single(logger.GetLog(2, 1, null, DateTime.Now.AddMinutes(-1), null, marker));
            Assert.Empty(logger.GetLog(1, 25, null, null, DateTime.Now.AddMinutes(-1), marker));
        }

        [Fact]
        public void MultiStreamReadsEveryPartInOrderUntilAMissingPart()
        {
            // The empty middle part is skipped, not taken as the end. Reading stops only at index
            // 3, where null is returned.
            using (var reader = new StreamReader(new Parts("ab", "", "cd")))
            {
                Assert.Equal("abcd", reader.ReadToEnd());
            }
        }

        [Fact]
        public void StartOfClearsTheUnitAndEverySmallerOne()
        {
            // 1234 ticks of 100 ns are 123.4 µs, so Microseconds gives 123 and Nanoseconds gives
            // 400.
            var time = new DateTime(2020, 5, 6, 10, 15, 42, 300, DateTimeKind.Utc).AddTicks(1234);
            Assert.Equal(new DateTime(2020, 5, 6, 10, 15, 42, DateTimeKind.Utc), time.StartOf(DateTimes.Unit.Millisecond));
            Assert.Equal(new DateTime(2020, 5, 6, 10, 15, 0), time.StartOf(DateTimes.Unit.Second));
            Assert.Equal(new DateTime(2020, 5, 6, 10, 0, 0), time.StartOf(DateTimes.Unit.Minute));
            Assert.Equal(new DateTime(2020, 5, 6), time.StartOf(DateTimes.Unit.Hour));
            // DateTime equality ignores Kind, so the UTC kind is checked on its own here.
            Assert.Equal(DateTimeKind.Utc, time.StartOf(DateTimes.Unit.Hour).Kind);
            Assert.Equal(123, time.Microseconds());
            Assert.Equal(400, time.Nanoseconds());
        }

        [Fact]
        public void ServerInstanceSplitsHostInstanceAndPort()
        {
            var server = (ServerInstance)@"sql01\LOGS,1433";
            Assert.Equal("sql01", server.GetHost());
            Assert.Equal("LOGS", server.GetInstance());
            Assert.Equal(@"sql01\LOGS", server.ToStringWithoutPortConfig());
            Assert.False(((ServerInstance)"localhost,1433").HasInstance());
            // True makes the compare ignore case. Without it, the differing case fails.
            Assert.True(Strings.Compare(server, @"SQL01\logs,1433", true));
            Assert.False(Strings.Compare(server, @"SQL01\logs,1433"));
        }

    }
}
