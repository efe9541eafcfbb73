// Part of the Azure management stand-in (see AzureManagementServer.cs): the data folder. A resource at
// ARM path P is the file P.json (text: P.txt); the resources of a collection P are the *.json files in
// folder P. "{base}" in a file is replaced by the stand-in's own address when served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AzureManagementApi
{
    public class DataStore
    {
        private readonly string _root;

        public DataStore(string root, string baseAddress)
        {
            _root = root;
            BaseAddress = baseAddress;
        }

        public string BaseAddress { get; private set; }

        public string FullPath(string path)
        {
            return Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
        }

        public bool IsCollection(string path)
        {
            return Directory.Exists(FullPath(path));
        }

        public JObject Read(string path)
        {
            var file = FullPath(path) + ".json";
            return File.Exists(file) ? JObject.Parse(Expand(File.ReadAllText(file))) : null;
        }

        public string ReadText(string path)
        {
            var file = FullPath(path) + ".txt";
            return File.Exists(file) ? Expand(File.ReadAllText(file)) : null;
        }

        public List<JObject> List(string path)
        {
            var folder = FullPath(path);
            if (!Directory.Exists(folder))
                return new List<JObject>();
            return Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => JObject.Parse(Expand(File.ReadAllText(f)))).ToList();
        }

        /// <summary>
        /// Writes the resource back, with the stand-in's address put back to "{base}".
        /// </summary>
        public void Write(string path, JObject value)
        {
            var file = FullPath(path) + ".json";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, value.ToString().Replace(BaseAddress, "{base}"));
        }

        public void WriteText(string path, string text)
        {
            var file = FullPath(path) + ".txt";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        private string Expand(string text)
        {
            return text.Replace("{base}", BaseAddress);
        }
    }
}
