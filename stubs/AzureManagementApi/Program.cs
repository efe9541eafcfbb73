// Starts the Azure management stand-in (see AzureManagementServer.cs):
//   mono AzureManagementApi.exe [prefix=http://127.0.0.1:9620/] [dataFolder=Data]
using System;
using System.IO;
using System.Threading;

namespace AzureManagementApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:9620/";
            var dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

            using (var server = new AzureManagementServer(prefix, dataFolder))
            {
                server.Start();
                Console.WriteLine("Azure management stand-in on {0}, data {1}", prefix, dataFolder);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
        }
    }
}
