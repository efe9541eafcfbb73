using System;
using System.Data.SqlClient;
using CYNOVIK.Libraries.Model.Config;
using Xunit;

namespace CYNOVIK.Libraries.Core.Tests
{
    public class EventManagerTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture _sql;

        public EventManagerTests(SqlServerFixture sql)
        {
            _sql = sql;
        }

        [Fact]
        public void A_procedure_the_database_does_not_hold_fails_with_a_SqlException_naming_it()
        {
            var logDatabase = new LogDatabase { Server = "127.0.0.1", Database = "Gallerel" };

            var ex = Assert.ThrowsAny<Exception>(() => new LogDatabasesManager(_sql.ConnectionString(), "tester").GetArchiveTime(logDatabase));

            var sqlException = Assert.IsType<SqlException>(ex as SqlException ?? ex.InnerException);
            Assert.Equal(2812, sqlException.Number);
            Assert.Contains("cnfg_LogDatabases_ArchiveTime", sqlException.Message);
        }
    }
}
