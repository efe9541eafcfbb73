// Part of the SQL Server stand-in: the key column of a table and the type of its new values.
using System;

namespace SqlServer.Engine
{
    public sealed class IdColumn
    {
        public string Column;
        /// <summary>typeof(int) (counted up per table) or typeof(Guid) (a new guid per row).</summary>
        public Type Type;

        public object NewValue(Table table) => Type == typeof(Guid) ? (object)Guid.NewGuid() : table.NextId();
    }
}
