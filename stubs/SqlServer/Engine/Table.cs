// Part of the SQL Server stand-in: a table kept in memory. Columns appear as values are written
// to them; each change is recorded for a rollback of the current transaction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServer.Engine
{
    [Serializable]
    public sealed class Table
    {
        public string Name;
        public List<string> Columns = new List<string>();
        public List<Row> Rows = new List<Row>();
        public long LastId;
        private Dictionary<string, string> _types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        [NonSerialized] internal Catalog Owner;

        public Table(string name)
        {
            Name = name;
        }

        public Type TypeOf(string column) => _types.TryGetValue(column, out var t) ? Type.GetType(t) : null;

        public bool HasColumn(string column) => Columns.Contains(column, StringComparer.OrdinalIgnoreCase);

        public void AddColumn(string column, Type type)
        {
            if (!HasColumn(column)) Columns.Add(column);
            if (type != null && !_types.ContainsKey(column)) _types[column] = type.FullName;
        }

        public int NextId()
        {
            return (int)++LastId;
        }

        public Row Insert(IEnumerable<KeyValuePair<string, object>> values)
        {
            var row = new Row();
            foreach (var kv in values)
            {
                // Writing a column the table lacks adds it here, and no type is enforced on later
                // values. SQL Server rejects an unknown column with error 207 and converts or
                // refuses a value of another type.
                AddColumn(kv.Key, kv.Value?.GetType());
                row[kv.Key] = kv.Value;
            }
            Rows.Add(row);
            Changed();
            Transaction.Record(() => Rows.Remove(row));
            return row;
        }

        public void Set(Row row, string column, object value)
        {
            AddColumn(column, value?.GetType());
            bool had = row.TryGetValue(column, out var old);
            row[column] = value;
            Changed();
            Transaction.Record(() => { if (had) row[column] = old; else row.Remove(column); });
        }

        public void Delete(Row row)
        {
            int index = Rows.IndexOf(row);
            if (index < 0) return;
            Rows.RemoveAt(index);
            Changed();
            Transaction.Record(() => Rows.Insert(Math.Min(index, Rows.Count), row));
        }

        public IEnumerable<Row> Where(string column, object value) => Rows.Where(r => Values.Equal(r.Get(column), value));

        public Row Find(string column, object value) => Where(column, value).FirstOrDefault();

        private void Changed()
        {
            if (Owner != null) Owner.Dirty = true;
        }
    }
}
