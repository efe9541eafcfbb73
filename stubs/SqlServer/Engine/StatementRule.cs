// Part of the SQL Server stand-in: the general rule for inline statements no area registered, in
// their plainest shapes, on tables that exist ("[db].[schema].[table]", "schema.table", "table"
// = dbo.table):
//   SELECT * | col [AS name], ... | COUNT(*) FROM t [WHERE a = v [AND b = v ...]]
//   INSERT INTO t (col, ...) VALUES (v, ...)
//   UPDATE t SET col = v, ... [WHERE ...]
//   DELETE FROM t [WHERE ...]
//   CREATE DATABASE [name] / DROP DATABASE [name]
// where v is @parameter, 'text', N'text', a number, NULL, GETDATE() or GETUTCDATE(). A table that
// does not exist answers error 208; any other statement error 102 (see TdsSession).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer.Engine
{
    public static class StatementRule
    {
        private const string Name = @"(?<table>(?:\[[^\]]+\]|[\w#]+)(?:\.(?:\[[^\]]+\]|[\w#]+)){0,2})";
        private const string Where = @"(?: WHERE (?<where>.+?))?";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private static readonly Regex Select = new Regex(@"^SELECT (?<columns>.+?) FROM " + Name + Where + "$", Options);
        private static readonly Regex Insert = new Regex(@"^INSERT (?:INTO )?" + Name + @" ?\((?<columns>.+?)\) VALUES ?\((?<values>.+)\)$", Options);
        private static readonly Regex Update = new Regex(@"^UPDATE " + Name + @" SET (?<set>.+?)" + Where + "$", Options);
        private static readonly Regex Delete = new Regex(@"^DELETE (?:FROM )?" + Name + Where + "$", Options);
        private static readonly Regex CreateDatabase = new Regex(@"^CREATE DATABASE (?<db>\[[^\]]+\]|\w+)", Options);
        private static readonly Regex DropDatabase = new Regex(@"^DROP DATABASE (?<db>\[[^\]]+\]|\w+)$", Options);
        private static readonly Regex Count = new Regex(@"^COUNT\((?:\*|1)\)$", Options);

        public static bool Run(Call call)
        {
            var text = call.Name;
            Match m;
            if ((m = CreateDatabase.Match(text)).Success)
            {
                var name = Unbracket(m.Groups["db"].Value);
                if (call.Catalog.Get(name) != null) throw new SqlErrorException(1801, "Database '" + name + "' already exists. Choose a different database name.");
                call.Catalog.Create(name);
                return true;
            }
            if ((m = DropDatabase.Match(text)).Success)
            {
                var name = Unbracket(m.Groups["db"].Value);
                if (call.Catalog.Get(name) == null) throw new SqlErrorException(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
                call.Catalog.Databases.Remove(name);
                call.Catalog.Dirty = true;
                return true;
            }
            if ((m = Select.Match(text)).Success)
            {
                var table = Resolve(call, m.Groups["table"].Value);
                var rows = Filter(call, table, m.Groups["where"]).ToList();
                var columns = SplitList(m.Groups["columns"].Value);
                if (columns.Count == 1 && Count.IsMatch(columns[0]))
                {
                    call.Result(ResultSet.Scalar("", rows.Count));
                    return true;
                }
                if (columns.Count == 1 && columns[0] == "*") columns = table.Columns.ToList();
                var rs = new ResultSet();
                var sources = new List<string>();
                foreach (var c in columns)
                {
                    var parts = Regex.Split(c, @"\s+AS\s+", RegexOptions.IgnoreCase);
                    var source = Unbracket(parts[0]);
                    sources.Add(source);
                    rs.AddColumn(parts.Length > 1 ? Unbracket(parts[1]) : source, table.TypeOf(source));
                }
                // A column the table lacks comes back as null in every row here, where SQL Server
                // raises error 207 (Invalid column name).
                foreach (var row in rows) rs.Rows.Add(sources.Select(s => row.Get(s)).ToArray());
                call.Result(rs);
                return true;
            }
            if ((m = Insert.Match(text)).Success)
            {
                var table = Resolve(call, m.Groups["table"].Value);
                var columns = SplitList(m.Groups["columns"].Value).Select(Unbracket).ToList();
                var values = SplitList(m.Groups["values"].Value).Select(v => Value(call, v)).ToList();
                // Any mismatch between the counts gives error 109 here, while SQL Server answers
                // error 110 when the column list is shorter than the values.
                if (columns.Count != values.Count) throw new SqlErrorException(109, "There are more columns in the INSERT statement than values specified in the VALUES clause.");
                var cells = columns.Zip(values, (c, v) => new KeyValuePair<string, object>(c, v)).ToList();
                var id = call.Registry.IdOf(table.Name).Column;
                if (table.HasColumn(id) && !columns.Contains(id, StringComparer.OrdinalIgnoreCase)) cells.Insert(0, new KeyValuePair<string, object>(id, table.NextId()));
                table.Insert(cells);
                call.RowsAffected = 1;
                return true;
            }
            if ((m = Update.Match(text)).Success)
            {
                var table = Resolve(call, m.Groups["table"].Value);
                var sets = SplitList(m.Groups["set"].Value).Select(s => Assignment(call, s)).ToList();
                var rows = Filter(call, table, m.Groups["where"]).ToList();
                foreach (var row in rows) foreach (var s in sets) table.Set(row, s.Key, s.Value);
                call.RowsAffected = rows.Count;
                return true;
            }
            if ((m = Delete.Match(text)).Success)
            {
                var table = Resolve(call, m.Groups["table"].Value);
                var rows = Filter(call, table, m.Groups["where"]).ToList();
                foreach (var row in rows) table.Delete(row);
                call.RowsAffected = rows.Count;
                return true;
            }
            return false;
        }

        /// <summary>"[db].[schema].[table]" to the existing table (error 208 when there is none).</summary>
        public static Table Resolve(Call call, string name)
        {
            var parts = SplitName(name);
            var db = parts.Count == 3 ? call.Catalog.Get(parts[0]) : call.Database;
            var key = (parts.Count >= 2 ? parts[parts.Count - 2] : "dbo") + "." + parts[parts.Count - 1];
            if (db == null || !db.Tables.TryGetValue(key, out var table)) throw new SqlErrorException(208, "Invalid object name '" + name + "'.");
            return table;
        }

        private static List<string> SplitName(string name)
        {
            return Regex.Matches(name, @"\[([^\]]+)\]|([\w#]+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        }

        private static IEnumerable<Row> Filter(Call call, Table table, Group where)
        {
            IEnumerable<Row> rows = table.Rows;
            if (!where.Success) return rows;
            foreach (var condition in Regex.Split(where.Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                var c = Assignment(call, condition);
                // A column the table lacks reads as null here, and Values.Equal treats two nulls
                // as equal. So a NULL value or null parameter matches rows whose cell is null or
                // absent. SQL Server under its default ANSI_NULLS setting matches no row with =
                // NULL, and raises error 207 for an unknown column.
                rows = rows.Where(r => Values.Equal(r.Get(c.Key), c.Value));
            }
            return rows;
        }

        private static KeyValuePair<string, object> Assignment(Call call, string text)
        {
            var m = Regex.Match(text.Trim(), @"^(?<c>\[[^\]]+\]|\w+) ?= ?(?<v>.+)$", Options);
            if (!m.Success) throw new SqlErrorException(102, "The SQL Server stand-in does not know this condition: " + text);
            return new KeyValuePair<string, object>(Unbracket(m.Groups["c"].Value), Value(call, m.Groups["v"].Value));
        }

        /// <summary>A value of a statement: @parameter, 'text', N'text', number, NULL, GETDATE().</summary>
        public static object Value(Call call, string text)
        {
            text = text.Trim();
            if (text.StartsWith("@"))
            {
                var p = call.Find(text) ?? throw new SqlErrorException(137, "Must declare the scalar variable \"" + text + "\".");
                return p.Value;
            }
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
            if (Regex.IsMatch(text, @"^N?'")) return text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'");
            if (Regex.IsMatch(text, @"^GETDATE\(\)$|^SYSDATETIME\(\)$", RegexOptions.IgnoreCase)) return DateTime.Now;
            if (Regex.IsMatch(text, @"^GETUTCDATE\(\)$|^SYSUTCDATETIME\(\)$", RegexOptions.IgnoreCase)) return DateTime.UtcNow;
            // An integer literal beyond the int range becomes a long here, while SQL Server types
            // such a constant as numeric.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
            throw new SqlErrorException(102, "The SQL Server stand-in does not know this value: " + text);
        }

        private static string Unbracket(string name)
        {
            name = name.Trim();
            return name.StartsWith("[") && name.EndsWith("]") ? name.Substring(1, name.Length - 2) : name;
        }

        /// <summary>Splits at commas outside quotes and parentheses.</summary>
        private static List<string> SplitList(string text)
        {
            var items = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (var ch in text)
            {
                if (ch == '\'') quoted = !quoted;
                else if (!quoted && ch == '(') depth++;
                else if (!quoted && ch == ')') depth--;
                if (ch == ',' && depth == 0 && !quoted)
                {
                    items.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }
                current.Append(ch);
            }
            if (current.Length > 0) items.Add(current.ToString().Trim());
            return items;
        }
    }
}
