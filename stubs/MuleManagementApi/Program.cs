// Starts the Mule management API stand-in (see MuleServer.cs):
//   mono MuleManagementApi.exe [prefix=http://127.0.0.1:9610/] [dataFile=Data/mule.json] [apiKey=1337]
using System;
using System.IO;
using System.Threading;

namespace MuleManagementApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:9610/";
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "mule.json");
            var apiKey = args.Length > 2 ? args[2] : "1337";

            using (var server = new MuleServer(prefix, dataFile, apiKey))
            {
                server.Start();
                Console.WriteLine("Mule management API stand-in on {0}, data {1}", prefix, dataFile);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
        }
    }
}
