using System;
using System.IO;
using SqlServer;

namespace CYNOVIK.Libraries.Core.Tests
{
    /// <summary>
    /// The SQL Server stand-in (stubs/SqlServer) on a free port with a data file of its own, seeded
    /// from its Seed folder; one per test class.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly SqlServerStandIn _server = new SqlServerStandIn();
        private readonly string _dataFile = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid() + ".data");

        public SqlServerFixture()
        {
            _server.Start(0, _dataFile);
        }

        public SqlServerStandIn Server => _server;

        /// <summary>A connection string of its own per call keeps the managers' shared caches apart.
        /// Enlist=false as the programs' settings have it: under Mono an enlisted connection's commit
        /// succeeds but TransactionScope.Dispose then throws (see SqlServerStandIn.cs).</summary>
        public string ConnectionString(string database = "Gallerel")
        {
            return "Server=127.0.0.1," + _server.Port + ";Database=" + database + ";User Id=sa;Password=stand-in;Enlist=false;Application Name=" + Guid.NewGuid();
        }

        public void Dispose()
        {
            _server.Stop();
            File.Delete(_dataFile);
        }
    }
}
