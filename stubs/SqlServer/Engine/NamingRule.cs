// Part of the SQL Server stand-in: the general rule for procedures named <schema>_<Table>_<Verb>
// (the DAL's naming). The table is "<schema>.<Table>", its key the singular of <Table> + "Id"
// unless an area registered another; parameters name columns (Pascal-cased, or by a registered alias).
//   Insert           adds a row (new key, IsDeleted false) and returns it
//   Update*          sets the given columns of the row the key parameter names and returns it
//   Delete, Restore  set IsDeleted on the row the key parameter names
//   Select*          returns the rows whose columns equal every column parameter
//                    (@includeDeleted = 0 leaves out deleted rows; @filter or @s, @numberOfItems/@page)
//   Count*           returns the number of those rows
// Any other verb is not known: the caller gets error 2812, as for a missing procedure.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServer.Engine
{
    public static class NamingRule
    {
        public static bool TryParse(string procedure, out string table, out string verb)
        {
            var parts = procedure.Split('_');
            table = verb = null;
            if (parts.Length < 3 || parts.Any(p => p.Length == 0)) return false;
            verb = parts[parts.Length - 1];
            table = parts[0] + "." + string.Join("_", parts.Skip(1).Take(parts.Length - 2));
            return true;
        }

        public static bool Run(Call call)
        {
            if (!TryParse(call.Name, out var table, out var verb)) return false;
            if (verb == "Insert") Insert(call, table);
            else if (verb.StartsWith("Update")) Update(call, table);
            else if (verb == "Delete") SetDeleted(call, table, true);
            else if (verb == "Restore") SetDeleted(call, table, false);
            else if (verb.StartsWith("Select")) call.ResultRows(table, Select(call, table));
            else if (verb.StartsWith("Count")) call.Result(ResultSet.Scalar("", Filter(call, table).Count()));
            else return false;
            return true;
        }

        public static Row Insert(Call call, string table)
        {
            var t = call.Table(table);
            var id = call.Registry.IdOf(table);
            var values = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>(id.Column, id.NewValue(t)) };
            foreach (var p in call.ColumnParameters)
            {
                var column = call.Registry.ColumnOf(table, p.Name);
                if (string.Equals(column, id.Column, StringComparison.OrdinalIgnoreCase)) continue;
                values.Add(new KeyValuePair<string, object>(column, p.Value));
            }
            if (!values.Any(v => string.Equals(v.Key, "IsDeleted", StringComparison.OrdinalIgnoreCase))) values.Add(new KeyValuePair<string, object>("IsDeleted", false));
            var row = t.Insert(values);
            call.RowsAffected = 1;
            call.ResultRows(table, new[] { row });
            return row;
        }

        public static Row Update(Call call, string table)
        {
            var t = call.Table(table);
            var row = ByKey(call, table);
            if (row != null)
            {
                var id = call.Registry.IdOf(table).Column;
                foreach (var p in call.ColumnParameters)
                {
                    var column = call.Registry.ColumnOf(table, p.Name);
                    if (!string.Equals(column, id, StringComparison.OrdinalIgnoreCase)) t.Set(row, column, p.Value);
                }
            }
            call.RowsAffected = row == null ? 0 : 1;
            call.ResultRows(table, row == null ? new Row[0] : new[] { row });
            return row;
        }

        public static void SetDeleted(Call call, string table, bool deleted)
        {
            var row = ByKey(call, table);
            if (row != null) call.Table(table).Set(row, "IsDeleted", deleted);
            call.RowsAffected = row == null ? 0 : 1;
        }

        /// <summary>The row the key parameter names (error when the call passes no key).</summary>
        public static Row ByKey(Call call, string table)
        {
            var id = call.Registry.IdOf(table).Column;
            var key = call.Parameters.FirstOrDefault(p => string.Equals(call.Registry.ColumnOf(table, p.Name), id, StringComparison.OrdinalIgnoreCase));
            if (key == null) throw new SqlErrorException(201, "Procedure or function '" + call.Name + "' expects parameter '@" + char.ToLowerInvariant(id[0]) + id.Substring(1) + "', which was not supplied.");
            return call.Table(table).Find(id, key.Value);
        }

        /// <summary>The rows every column parameter matches, in key order.</summary>
        public static IEnumerable<Row> Filter(Call call, string table)
        {
            var t = call.Table(table);
            IEnumerable<Row> rows = t.Rows;
            foreach (var p in call.ColumnParameters)
            {
                var column = call.Registry.ColumnOf(table, p.Name);
                var value = p.Value;
                rows = rows.Where(r => Values.Equal(r.Get(column), value));
            }
            if (call.Has("includeDeleted") && !call.Get<bool>("includeDeleted")) rows = rows.Where(r => !Equals(r.Get("IsDeleted"), true));
            var filter = (call["filter"] ?? call["s"]) as string;
            if (!string.IsNullOrEmpty(filter)) rows = rows.Where(r => r.Values.OfType<string>().Any(v => v.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
            var id = call.Registry.IdOf(table).Column;
            return rows.OrderBy(r => r.Get(id), Comparer<object>.Create(Values.Compare)).ToList();
        }

        public static IEnumerable<Row> Select(Call call, string table)
        {
            var rows = Filter(call, table);
            int size = call.Get("numberOfItems", -1), page = call.Get("page", -1);
            if (size > 0 && page > 0) rows = rows.Skip((page - 1) * size).Take(size);
            return rows;
        }
    }
}
