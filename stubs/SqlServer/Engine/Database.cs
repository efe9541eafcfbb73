// Part of the SQL Server stand-in: one database, its tables by "<schema>.<Table>" name.
using System;
using System.Collections.Generic;

namespace SqlServer.Engine
{
    [Serializable]
    public sealed class Database
    {
        public string Name;
        public DateTime CreateDate = DateTime.Now;
        public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The seed files (Seed/&lt;database&gt;/*.json) already loaded into it.</summary>
        public HashSet<string> Seeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        [NonSerialized] internal Catalog Owner;

        public Database(string name)
        {
            Name = name;
        }

        public Table Table(string name)
        {
            if (!Tables.TryGetValue(name, out var table))
            {
                table = new Table(name) { Owner = Owner };
                Tables[name] = table;
                if (Owner != null) Owner.Dirty = true;
            }
            return table;
        }
    }
}
