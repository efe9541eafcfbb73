// Part of the SQL Server stand-in: one result set a call answers with.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServer.Engine
{
    public sealed class ResultSet
    {
        public List<string> Columns = new List<string>();
        /// <summary>The type of each column where it is known without a value (else taken from the values).</summary>
        public List<Type> ColumnTypes = new List<Type>();
        public List<object[]> Rows = new List<object[]>();

        public ResultSet(params string[] columns)
        {
            foreach (var c in columns) AddColumn(c, null);
        }

        public int AddColumn(string name, Type type)
        {
            Columns.Add(name);
            ColumnTypes.Add(type);
            return Columns.Count - 1;
        }

        public void Add(params object[] values) => Rows.Add(values);

        /// <summary>Rows of one table, in the table's column order.</summary>
        public static ResultSet Of(Table table, IEnumerable<Row> rows)
        {
            var rs = new ResultSet();
            foreach (var c in table.Columns) rs.AddColumn(c, table.TypeOf(c));
            foreach (var row in rows) rs.Rows.Add(table.Columns.Select(c => row.Get(c)).ToArray());
            return rs;
        }

        /// <summary>Rows given as ordered name/value lists (joined rows); every row must list the same names.</summary>
        public static ResultSet Of(IList<string> columns, IEnumerable<IList<object>> rows)
        {
            var rs = new ResultSet(columns.ToArray());
            foreach (var r in rows) rs.Rows.Add(r.ToArray());
            return rs;
        }

        public static ResultSet Scalar(string column, object value)
        {
            var rs = new ResultSet(column);
            rs.Add(value);
            return rs;
        }
    }
}
