// Part of the SQL Server stand-in: a table-valued parameter as the client sent it (the client
// sends no column names, so handlers read the cells by position).
using System.Collections.Generic;

namespace SqlServer.Engine
{
    public sealed class TableValue
    {
        public string Schema;
        public string TypeName;
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }
}
