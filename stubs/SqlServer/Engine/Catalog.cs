// Part of the SQL Server stand-in: every database of the server, saved to the data file after
// each request that changed something (so a restart keeps them), and filled from the seed
// folder (Seed/<Database>/*.json) when a database is created; a seed file added later is loaded
// at the next start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json.Linq;

namespace SqlServer.Engine
{
    [Serializable]
    public sealed class Catalog
    {
        public Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        [NonSerialized] internal bool Dirty;
        [NonSerialized] internal string SeedFolder;
        [NonSerialized] internal Registry Registry;

        public static Catalog Load(string dataFile, string seedFolder, Registry registry)
        {
            Catalog catalog;
            if (dataFile != null && File.Exists(dataFile))
            {
                using (var s = File.OpenRead(dataFile)) catalog = (Catalog)new BinaryFormatter().Deserialize(s);
            }
            else
            {
                catalog = new Catalog();
            }
            catalog.SeedFolder = seedFolder;
            catalog.Registry = registry;
            foreach (var db in catalog.Databases.Values)
            {
                db.Owner = catalog;
                foreach (var t in db.Tables.Values) t.Owner = catalog;
            }
            // The system databases, and every database the seed folder describes, exist from the start.
            var names = new List<string> { "master", "msdb" };
            if (seedFolder != null && Directory.Exists(seedFolder)) names.AddRange(Directory.GetDirectories(seedFolder).Select(Path.GetFileName));
            foreach (var name in names)
            {
                if (catalog.Get(name) == null) catalog.Create(name);
                else catalog.SeedNew(catalog.Get(name));
            }
            return catalog;
        }

        public void Save(string dataFile)
        {
            if (!Dirty || dataFile == null) return;
            var temp = dataFile + ".tmp";
            using (var s = File.Create(temp)) new BinaryFormatter().Serialize(s, this);
            if (File.Exists(dataFile)) File.Delete(dataFile);
            File.Move(temp, dataFile);
            Dirty = false;
        }

        public Database Get(string name) => name != null && Databases.TryGetValue(name, out var db) ? db : null;

        /// <summary>Creates the database with the seed rows of Seed/&lt;name&gt;/*.json.</summary>
        public Database Create(string name)
        {
            var db = new Database(name) { Owner = this };
            Databases[name] = db;
            Dirty = true;
            SeedNew(db);
            return db;
        }

        /// <summary>Loads the seed files of the database not loaded yet (a file added since the data file was written).</summary>
        private void SeedNew(Database db)
        {
            var folder = SeedFolder == null ? null : Path.Combine(SeedFolder, db.Name);
            if (folder == null || !Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!db.Seeds.Add(Path.GetFileName(file))) continue;
                Seed(db, file);
                Dirty = true;
            }
        }

        /// <summary>A seed file is { "schema.Table": [ { "Column": value, ... }, ... ], ... }; arrays and
        /// objects become their JSON text, "{StandInFolder}" in a string the folder of SqlServer.exe.</summary>
        private void Seed(Database db, string file)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            foreach (var property in json.Properties())
            {
                var table = db.Table(property.Name);
                var id = Registry?.IdOf(property.Name);
                foreach (JObject item in property.Value)
                {
                    var values = item.Properties().Select(p => new KeyValuePair<string, object>(p.Name, ToValue(p.Value))).ToList();
                    // The id column comes first (joined results split on it).
                    values = values.OrderBy(v => string.Equals(v.Key, id?.Column, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
                    // A later file naming an existing key replaces that row's cells.
                    var key = values.FirstOrDefault(v => string.Equals(v.Key, id?.Column, StringComparison.OrdinalIgnoreCase)).Value;
                    var existing = key == null ? null : table.Find(id.Column, key);
                    if (existing != null)
                    {
                        foreach (var v in values) table.Set(existing, v.Key, v.Value);
                        continue;
                    }
                    var row = table.Insert(values);
                    if (key is int n && n > table.LastId) table.LastId = n;
                }
            }
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.Integer:
                    long l = token.Value<long>();
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return token.Value<decimal>();
                case JTokenType.Boolean: return token.Value<bool>();
                case JTokenType.Date: return token.Value<DateTime>();
                case JTokenType.Object:
                case JTokenType.Array: return token.ToString(Newtonsoft.Json.Formatting.None);
                default:
                    // {StandInFolder} is the folder of SqlServer.exe (paths of files shipped beside it).
                    return token.Value<string>().Replace("{StandInFolder}", SqlServerStandIn.Folder);
            }
        }
    }
}
