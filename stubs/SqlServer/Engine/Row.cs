// Part of the SQL Server stand-in: one row of a table, its cells by column name (case-insensitive,
// as SQL Server's default collation compares names).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SqlServer.Engine
{
    [Serializable]
    public sealed class Row : Dictionary<string, object>
    {
        public Row() : base(StringComparer.OrdinalIgnoreCase) { }

        private Row(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public object Get(string column) => TryGetValue(column, out var v) ? v : null;
    }
}
