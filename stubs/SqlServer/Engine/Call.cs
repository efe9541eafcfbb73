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
            "domainUser", "correlationId", "includeDeleted", "numberOfItems", "page", "filter", "orderBy", "basicModel"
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
        /// the newest active row of cnfg.LogDatabases, else the connection's database.</summary>
        public Database LogDatabase
        {
            get
            {
                var named = this["logDatabaseName"] as string;
                if (!string.IsNullOrEmpty(named))
                {
                    return Catalog.Get(named) ?? throw new SqlErrorException(911, "Database '" + named + "' does not exist. Make sure that the name is entered correctly.");
                }
                if (Database.Tables.TryGetValue("cnfg.LogDatabases", out var logDatabases))
                {
                    var active = logDatabases.Rows
                        .Where(r => !Equals(r.Get("IsDeleted"), true) && !Equals(r.Get("IsActive"), false) && !Equals(r.Get("IsReadOnly"), true))
                        .OrderByDescending(r => r.Get("StartDate") as DateTime? ?? DateTime.MinValue)
                        .Select(r => Catalog.Get(r.Get("Database") as string))
                        .FirstOrDefault(d => d != null);
                    if (active != null) return active;
                }
                return Database;
            }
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
            var rs = new ResultSet();
            var ownId = Registry.IdOf(tableName).Column;
            var own = table.Columns.Where(c => !joins.Any(j => string.Equals(j.ForeignKey, c, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var c in own) rs.AddColumn(c, table.TypeOf(c));
            var joined = joins.Select(j =>
            {
                var t = Table(j.Table);
                var id = Registry.IdOf(j.Table).Column;
                var columns = new[] { id }.Concat(t.Columns.Where(c => !string.Equals(c, id, StringComparison.OrdinalIgnoreCase))).ToList();
                foreach (var c in columns) rs.AddColumn(c, t.TypeOf(c));
                return new { Join = j, Table = t, Id = id, Columns = columns };
            }).ToList();
            foreach (var row in rows)
            {
                // One result row per combination of the joined rows (a single row of nulls when none).
                IEnumerable<List<object>> combined = new[] { own.Select(c => row.Get(c)).ToList() };
                foreach (var j in joined)
                {
                    List<Row> matches;
                    if (j.Join.ForeignKey != null)
                    {
                        var key = row.Get(j.Join.ForeignKey);
                        matches = key == null ? new List<Row>() : j.Table.Where(j.Id, key).Take(1).ToList();
                    }
                    else
                    {
                        matches = j.Table.Where(j.Join.ParentColumn, row.Get(ownId)).ToList();
                    }
                    if (matches.Count == 0) matches.Add(null);
                    var current = j;
                    combined = combined.SelectMany(prefix => matches.Select(m => prefix.Concat(current.Columns.Select(c => m?.Get(c))).ToList())).ToList();
                }
                foreach (var values in combined) rs.Rows.Add(values.ToArray());
            }
            Result(rs);
        }
    }
}
