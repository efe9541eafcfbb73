// Part of the SQL Server stand-in: the sections a read returns after a row's own columns, as the
// LEFT JOINs of the real procedure would, for the DAL's multi-mapped reads (Dapper splits each
// result row at the first column of every section):
//   Reference(foreignKey, table): the row of `table` whose key equals the row's foreignKey
//   Children(table, parentColumn): the rows of `table` whose parentColumn equals the row's key
//   Through(link, linkParent, linkChild, table): the rows of `table` a link table pairs with the row
//   Split(columns): these columns of the previous section, moved to a section of their own
// Children and Through give one result row per joined row (one row of nulls when there is none).
namespace SqlServer.Engine
{
    public sealed class Join
    {
        public string Table;
        public string ForeignKey;
        public string ParentColumn;
        public string LinkTable;
        public string LinkChildColumn;
        public string[] Columns;

        public static Join Reference(string foreignKey, string table) => new Join { ForeignKey = foreignKey, Table = table };

        public static Join Children(string table, string parentColumn) => new Join { Table = table, ParentColumn = parentColumn };

        public static Join Through(string linkTable, string linkParentColumn, string linkChildColumn, string table) =>
            new Join { LinkTable = linkTable, ParentColumn = linkParentColumn, LinkChildColumn = linkChildColumn, Table = table };

        public static Join Split(params string[] columns) => new Join { Columns = columns };
    }
}
