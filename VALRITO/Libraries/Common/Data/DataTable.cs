namespace VALRITO.Libraries.Common.Data
{
    /// <summary>
    /// System.Data.DataTable helpers, also usable as extension methods.
    /// </summary>
    public static class DataTable
    {
        /// <summary>
        /// True when the table is not null and has at least one row.
        /// </summary>
        public static bool HasData(this System.Data.DataTable dataTable)
        {
            return CountRows(dataTable) > 0;
        }

        /// <summary>
        /// The number of rows; 0 for a null table.
        /// </summary>
        public static int CountRows(this System.Data.DataTable dataTable)
        {
            return dataTable == null ? 0 : dataTable.Rows.Count;
        }
    }
}
