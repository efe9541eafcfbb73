// Start of the SQL Server stand-in (see SqlServerStandIn.cs):
//   mono SqlServer.exe [port (default 1433)] [data file (default SqlServer.data beside the exe)]
// Runs until stopped (Ctrl+C or a signal); every change is already saved when its request ends.
using System;
using System.IO;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "SqlServer.data");
            var server = new SqlServerStandIn();
            server.Start(port, Path.GetFullPath(dataFile));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ", data file " + Path.GetFullPath(dataFile));
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Stop();
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
