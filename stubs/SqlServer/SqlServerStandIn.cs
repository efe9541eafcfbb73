// Stand-in for Microsoft SQL Server, a host that cannot run here. It listens on 127.0.0.1 and
// speaks TDS 7.4 without encryption, as System.Data.SqlClient sends it: PRELOGIN, LOGIN7 (SQL
// login; the password is not checked), SQL batches, RPC (procedures by name, sp_executesql,
// sp_reset_connection), transaction-manager requests (begin/commit/rollback of a local
// transaction) and attention. Behind it, tables kept per database in memory and saved to a data
// file, so a restart keeps them. The config database is "Gallerel" (Seed/Gallerel); clients use
// "Server=127.0.0.1,1433;Database=Gallerel;User Id=sa;Password=<any>;Enlist=false": under Mono a
// connection enlisted in a TransactionScope commits, but the scope's Dispose then throws
// TransactionAbortedException (Mono's System.Transactions rolls back the SqlClient's clone of the
// committed transaction), so connections must not enlist.
//
// EXTENDING IT (add files, do not edit the existing ones):
// - Procedures and inline statements: add Procedures/<Area>.cs with a class deriving from
//   Engine.ProcedureArea; its Register(Registry) is called at start (found by reflection) and may
//   register procedures by name (registry.Procedure), statements by pattern (registry.Statement),
//   and tell the general rule about tables: parameter-to-column aliases (registry.Alias), key
//   columns (registry.Id) and joined reads (registry.Joins). A name registered twice stops the
//   start with an error naming it.
// - Procedures named <schema>_<Table>_<Verb> with Insert, Update*, Delete, Restore, Select*,
//   Count* need no code: Engine.NamingRule does them on table "<schema>.<Table>".
// - Seed rows: add Seed/<Database>/<Area>.json, { "schema.Table": [ { "Column": value } ] }; they
//   are loaded when that database is created (first start without a data file, CREATE DATABASE or
//   SqlPackage), and a file added later at the next start. A folder under Seed/ also makes that
//   database exist from the first start.
// - Inline statements in their plainest shapes (SELECT/INSERT/UPDATE/DELETE on one existing table
//   with "col = value" conditions, CREATE/DROP DATABASE) need no code: Engine.StatementRule.
// - An unknown procedure answers error 2812, an unknown statement error 102, a missing table 208,
//   so a job that calls something nobody wrote yet fails loudly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SqlServer.Engine;
using SqlServer.Tds;

namespace SqlServer
{
    /// <summary>The server; usable in-process (tests) or from Program (mono SqlServer.exe).</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        internal readonly object Lock = new object();
        private TcpListener _listener;
        private Thread _acceptThread;
        private string _dataFile;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Catalog Catalog { get; private set; }
        public Registry Registry { get; private set; }
        public int Port { get; private set; }

        /// <summary>The folder of SqlServer.exe (its original place, also when a test runner shadow-copies it).</summary>
        public static string Folder => Path.GetDirectoryName(new Uri(typeof(SqlServerStandIn).Assembly.CodeBase).LocalPath);

        /// <summary>The seed folder beside this assembly.</summary>
        public static string DefaultSeedFolder => Path.Combine(Folder, "Seed");

        public void Start(int port, string dataFile) => Start(port, dataFile, DefaultSeedFolder);

        public void Start(int port, string dataFile, string seedFolder)
        {
            _dataFile = dataFile;
            Registry = Registry.Discover();
            Catalog = Catalog.Load(dataFile, seedFolder, Registry);
            Catalog.Save(dataFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(Accept) { IsBackground = true, Name = "SqlServer accept" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
            {
                foreach (var c in _clients) c.Close();
                _clients.Clear();
            }
            lock (Lock) Catalog?.Save(_dataFile);
        }

        public void Dispose() => Stop();

        /// <summary>Reads the databases between two requests (for a test that looks at what a job stored).</summary>
        public T Read<T>(Func<Catalog, T> read)
        {
            lock (Lock) return read(Catalog);
        }

        internal void Saved()
        {
            Catalog.Save(_dataFile);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                lock (_clients) _clients.Add(client);
                var session = new TdsSession(this, client);
                new Thread(() =>
                {
                    session.Run();
                    lock (_clients) _clients.Remove(client);
                }) { IsBackground = true, Name = "SqlServer session" }.Start();
            }
        }
    }
}
