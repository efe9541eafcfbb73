// Start of the web API stand-in (see LogViewsServer.cs):
//   mono LogViewsWebApi.exe [port (default 9320)] [data file (default LogViews.data.json beside the exe)]
using System;
using System.IO;
using System.Threading;

namespace LogViewsWebApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 9320;
            var dataFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "LogViews.data.json"));
            using (var server = new LogViewsServer(port, dataFile))
            {
                server.Start();
                Console.WriteLine("Log views web API stand-in on http://127.0.0.1:{0}/, data file {1}", port, dataFile);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
        }
    }
}
