/*
 * Checks how LogDatabasesManager saves, selects, probes and queries log databases on the class
 * fixture's SQL Server. A test that sends events to a second log database first creates that
 * database through master, so the rows have somewhere to land.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using Xunit;

namespace CYNOVIK.Libraries.Core.Tests
{
    public class LogDatabasesManagerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture _sql;

        public LogDatabasesManagerTests(SqlServerFixture sql)
        {
            _sql = sql;
        }

        private void CreateDatabase(string name)
        {
            // Uses master, because the database being created does not exist yet to connect to.
            using (var connection = new SqlConnection(_sql.ConnectionString("master")))
            {
                connection.Open();
                new SqlCommand("CREATE DATABASE [" + name + "]", connection).ExecuteNonQuery();
            }
        }

        [Fact]
        public void A_procedure_the_database_does_not_hold_fails_with_a_SqlException_naming_it()
        {
            var logDatabase = new LogDatabase { Server = "127.0.0.1", Database = "Gallerel" };

            // ThrowsAny is used because the manager may pass on the SqlException itself or wrap
            // it.
            var ex = Assert.ThrowsAny<Exception>(() => new LogDatabasesManager(_sql.ConnectionString(), "tester").GetArchiveTime(logDatabase));

            // Accepts the SqlException directly or as the inner exception, then checks its number
            // and that its message names the procedure.
            var sqlException = Assert.IsType<SqlException>(ex as SqlException ?? ex.InnerException);
            Assert.Equal(2812, sqlException.Number);
            Assert.Contains("cnfg_LogDatabases_ArchiveTime", sqlException.Message);
        }

        [Fact]
        public void Events_go_to_the_active_log_database_once_one_is_saved()
        {
            CreateDatabase("GallerelLog_1");
            var manager = new LogDatabasesManager(_sql.ConnectionString(), "tester");
            // The start one minute in the past means it has begun by the time
            // SelectActiveLogDatabase runs.
            manager.Save(new LogDatabase { Server = "127.0.0.1", Database = "GallerelLog_1", Description = "first", StartDate = DateTime.Now.AddMinutes(-1) }, Guid.NewGuid());

            var active = manager.SelectActiveLogDatabase();
            var eventId = new ExternalLogManager(_sql.ConnectionString(), "tester").Log(new Event { LogDateTime = DateTimeOffset.Now, AgentSourceId = 303, EndpointName = "e", EndpointUri = "u", EndpointTypeId = 1 }, (byte[])null, null);

            Assert.Equal("GallerelLog_1", active.Database);
            Assert.True(manager.IsAvailable(active));
            // The event must be in the saved log database's own Log.Events, so logging writes to
            // the active log database.
            Assert.Contains(_sql.Server.Read(c => c.Get("GallerelLog_1").Table("Log.Events").Rows.ToList()), r => Equals(r.Get("EventId"), eventId));
        }

        [Fact]
        public void An_open_log_database_starting_at_the_interval_start_is_in_the_interval()
        {
            var start = new DateTime(2001, 1, 1);
            var manager = new LogDatabasesManager(_sql.ConnectionString(), "tester");
            // An open log database with no end, starting exactly at the interval start, checks
            // that the boundary counts as inside.
            manager.Save(new LogDatabase { Server = "127.0.0.1", Database = "GallerelLog_2001", Description = "open", StartDate = start }, Guid.NewGuid());

            Assert.Contains(manager.SelectLogDatabasesInInterval(start, start.AddDays(1)), d => d.Database == "GallerelLog_2001");
        }

        [Fact]
        public void A_log_database_the_server_does_not_hold_is_not_available()
        {
            var manager = new LogDatabasesManager(_sql.ConnectionString(), "tester");

            // A database the server does not hold must give false and not throw.
            Assert.False(manager.IsAvailable(new LogDatabase { Server = "127.0.0.1", Database = "NoSuchLog" }));
        }
    }
}
