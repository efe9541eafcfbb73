// Part of the SQL Server stand-in: rows a read returns beside each row of a table, as a LEFT JOIN
// would, for the DAL's multi-mapped reads (Dapper splits the row at the joined table's key):
//   Join.Reference(foreignKey, table): the one row of `table` whose key equals the row's foreignKey
//   Join.Children(table, parentColumn): the rows of `table` whose parentColumn equals the row's key
//                                     (one result row per child; nulls when there is none)
namespace SqlServer.Engine
{
    public sealed class Join
    {
        public string Table;
        /// <summary>Column of the row (Reference) holding the referenced key; left out of the row's own columns.</summary>
        public string ForeignKey;
        /// <summary>Column of the joined table (Children) holding the row's key.</summary>
        public string ParentColumn;

        public static Join Reference(string foreignKey, string table) => new Join { ForeignKey = foreignKey, Table = table };

        public static Join Children(string table, string parentColumn) => new Join { Table = table, ParentColumn = parentColumn };
    }
}
