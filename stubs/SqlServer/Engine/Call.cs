// Part of the SQL Server stand-in: one procedure call or statement as a handler sees it: its
// parameters, the databases it reaches, and what it answers (result sets, output values,
// return status, rows affected).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer.Engine
{
    public sealed class Call
    {
        private static readonly HashSet<string> ControlParameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "domainUser", "correlationId", "includeDeleted", "numberOfItems", "page", "filter", "orderBy", "basicModel",
            // @s: the search text some SelectAll/CountAll take instead of @filter
            "s",
            // The log database a Log_* procedure works on (see LogDatabase)
            "logServerName", "logDatabaseName",
        };

        public Catalog Catalog;
        public Registry Registry;
        /// <summary>The database of the connection (LOGIN7 / USE).</summary>
        public Database Database;
        public string User;
        /// <summary>The procedure name (RPC) or the statement text with its whitespace folded (batch, sp_executesql).</summary>
        public string Name;
        public string Text;
        public Match Match;
        public List<Parameter> Parameters = new List<Parameter>();

        public List<ResultSet> Results = new List<ResultSet>();
        public int ReturnStatus;
        public long? RowsAffected;
        /// <summary>Set by a statement that changes the connection's database (USE).</summary>
        public Database NewDatabase;

        public bool Has(string name) => Find(name) != null;

        public object this[string name] => Find(name)?.Value;

        public T Get<T>(string name, T defaultValue = default(T))
        {
            var v = this[name];
            if (v == null) return defaultValue;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(target == typeof(Guid) && v is string s ? Guid.Parse(s) : target.IsEnum ? Enum.ToObject(target, v) : Convert.ChangeType(v, target));
        }

        public Parameter Find(string name)
        {
            name = name.TrimStart('@');
            return Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Output(string name, object value)
        {
            var p = Find(name);
            if (p != null) p.Value = value;
        }

        public void Result(ResultSet rs) => Results.Add(rs);

        /// <summary>Parameters that name columns (not paging, filtering, auditing or flags).</summary>
        public IEnumerable<Parameter> ColumnParameters => Parameters.Where(p => !ControlParameters.Contains(p.Name));

        /// <summary>The log database a Log_* procedure works on: the one named by @logDatabaseName, else
        /// the active row of cnfg.LogDatabases, else the connection's database.</summary>
        public Database LogDatabase
        {
            get
            {
                var named = this["logDatabaseName"] as string;
                if (!string.IsNullOrEmpty(named))
                {
                    return Catalog.Get(named) ?? throw new SqlErrorException(911, "Database '" + named + "' does not exist. Make sure that the name is entered correctly.");
                }
                var active = ActiveLogDatabase();
                return (active == null ? null : Catalog.Get(active.Get("Database") as string)) ?? Database;
            }
        }

        /// <summary>The row of cnfg.LogDatabases in use: not deleted, not read-only, the newest start
        /// date that has begun (else the newest); of one start date, the one registered last.</summary>
        public Row ActiveLogDatabase()
        {
            if (!Database.Tables.TryGetValue("cnfg.LogDatabases", out var logDatabases)) return null;
            var open = Enumerable.Reverse(logDatabases.Rows).Where(r => !Equals(r.Get("IsDeleted"), true) && !Equals(r.Get("IsReadOnly"), true))
                .OrderByDescending(r => r.Get("StartDate") as DateTime? ?? DateTime.MinValue).ToList();
            return open.FirstOrDefault(r => (r.Get("StartDate") as DateTime? ?? DateTime.MinValue) <= DateTime.Now) ?? open.FirstOrDefault();
        }

        /// <summary>A table by "&lt;schema&gt;.&lt;Table&gt;"; tables of the Log schema live in the log database.</summary>
        public Table Table(string name)
        {
            var db = name.StartsWith("Log.", StringComparison.OrdinalIgnoreCase) ? LogDatabase : Database;
            var table = db.Table(name);
            if (table.Columns.Count == 0)
            {
                var id = Registry.IdOf(name);
                table.AddColumn(id.Column, id.Type);
            }
            return table;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Answers with rows of a table, with the referenced rows its registered joins name.</summary>
        public void ResultRows(string tableName, IEnumerable<Row> rows)
        {
            var table = Table(tableName);
            var joins = (Name == null ? null : Registry.JoinsOf(Name)) ?? Registry.JoinsOf(tableName);
            if (joins == null)
            {
                Result(ResultSet.Of(table, rows));
                return;
            }
            var ownId = Registry.IdOf(tableName).Column;
            // Sections: 0 is the row itself; each join adds one. A Split takes its columns from the
            // section before it.
            var tables = new List<Table> { table };
            var sources = new List<int> { 0 };
            foreach (var j in joins)
            {
                sources.Add(j.Columns != null ? sources.Count - 1 : sources.Count);
                tables.Add(j.Columns != null ? tables[tables.Count - 1] : Table(j.Table));
            }
            var columns = new List<List<string>>();
            for (int i = 0; i < tables.Count; i++)
            {
                var j = i == 0 ? null : joins[i - 1];
                if (j?.Columns != null)
                {
                    columns.Add(j.Columns.ToList());
                    continue;
                }
                var id = i == 0 ? ownId : Registry.IdOf(j.Table).Column;
                var list = new[] { id }.Concat(tables[i].Columns.Where(c => !Same(c, id))).ToList();
                if (i == 0) list.RemoveAll(c => joins.Any(x => Same(x.ForeignKey, c)));
                for (int k = i + 1; k < tables.Count && joins[k - 1].Columns != null && sources[k] == i; k++) list.RemoveAll(c => joins[k - 1].Columns.Any(x => Same(x, c)));
                columns.Add(list);
            }
            var rs = new ResultSet();
            for (int i = 0; i < tables.Count; i++) foreach (var c in columns[i]) rs.AddColumn(c, tables[sources[i]].TypeOf(c));
            foreach (var row in rows)
            {
                // One result row per combination of the joined rows (nulls where there is none).
                IEnumerable<List<Row>> combos = new[] { new List<Row> { row } };
                for (int i = 1; i < tables.Count; i++)
                {
                    var j = joins[i - 1];
                    int section = i;
                    if (j.Columns != null)
                    {
                        int source = sources[i];
                        combos = combos.Select(c => c.Concat(new[] { c[source] }).ToList()).ToList();
                        continue;
                    }
                    List<Row> matches;
                    var id = Registry.IdOf(j.Table).Column;
                    if (j.ForeignKey != null)
                    {
                        var key = row.Get(j.ForeignKey);
                        matches = key == null ? new List<Row>() : tables[section].Where(id, key).Take(1).ToList();
                    }
                    else if (j.LinkTable != null)
                    {
                        matches = Table(j.LinkTable).Where(j.ParentColumn, row.Get(ownId))
                            .Select(link => tables[section].Find(id, link.Get(j.LinkChildColumn))).Where(r => r != null).ToList();
                    }
                    else
                    {
                        matches = tables[section].Where(j.ParentColumn, row.Get(ownId)).ToList();
                    }
                    if (matches.Count == 0) matches.Add(null);
                    combos = combos.SelectMany(c => matches.Select(m => c.Concat(new[] { m }).ToList())).ToList();
                }
                foreach (var combo in combos)
                {
                    rs.Rows.Add(Enumerable.Range(0, tables.Count).SelectMany(i => columns[i].Select(c => combo[i]?.Get(c))).ToArray());
                }
            }
            Result(rs);
        }
    }
}
