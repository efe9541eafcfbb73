// Stand-in for a Windows host's own state (not this machine's): the folder that holds what a
// Windows server keeps and this Linux machine has not (scheduled tasks, event log entries).
// App setting "WindowsHostFolder", else the folder "WindowsHost" beside the program.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace WindowsHost
{
    public static class StandInFolder
    {
        private static readonly object _lock = new object();

        public static string Path
        {
            get
            {
                var folder = ConfigurationManager.AppSettings["WindowsHostFolder"];
                if (string.IsNullOrEmpty(folder))
                {
                    folder = "WindowsHost";
                }
                return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            }
        }

        public static List<T> Read<T>(string fileName)
        {
            lock (_lock)
            {
                var file = System.IO.Path.Combine(Path, fileName);
                if (!File.Exists(file))
                {
                    return new List<T>();
                }
                return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(file)) ?? new List<T>();
            }
        }

        public static void Write<T>(string fileName, List<T> items)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path);
                File.WriteAllText(System.IO.Path.Combine(Path, fileName), JsonConvert.SerializeObject(items, Formatting.Indented));
            }
        }
    }
}
