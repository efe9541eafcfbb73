// Part of the Microsoft.BizTalk.ExplorerOM stand-in (BizTalk Server is not available here): GroupFolder.
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// The folder that holds the stand-in BizTalk group: the appSetting "BizTalkGroupFolder" of the
    /// program (relative to the program's folder), else the folder "BizTalkGroup" beside it. catalog.json holds the catalog
    /// (ExplorerOM), instances.json the service instances of the message box (Operations).
    /// </summary>
    public static class GroupFolder
    {
        private static readonly object FileLock = new object();

        public static string Path
        {
            get
            {
                var folder = ConfigurationManager.AppSettings["BizTalkGroupFolder"];
                return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "BizTalkGroup" : folder);
            }
        }

        public static T Read<T>(string fileName) where T : new()
        {
            lock (FileLock)
            {
                var file = System.IO.Path.Combine(Path, fileName);
                if (!File.Exists(file))
                {
                    throw new InvalidOperationException(string.Format("The BizTalk group is not reachable: {0} does not exist.", file));
                }
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) ?? new T();
            }
        }

        public static void Write<T>(string fileName, T value)
        {
            lock (FileLock)
            {
                var file = System.IO.Path.Combine(Path, fileName);
                var temporary = file + ".tmp";
                File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Formatting.Indented));
                File.Copy(temporary, file, true);
                File.Delete(temporary);
            }
        }
    }
}
