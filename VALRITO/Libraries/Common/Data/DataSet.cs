namespace VALRITO.Libraries.Common.Data
{
    /// <summary>
    /// System.Data.DataSet helpers, also usable as extension methods.
    /// </summary>
    public static class DataSet
    {
        /// <summary>
        /// True when the set is not null and at least one of its tables has a row.
        /// </summary>
        public static bool HasData(this System.Data.DataSet dataSet)
        {
            if (dataSet == null)
            {
                return false;
            }

            foreach (System.Data.DataTable table in dataSet.Tables)
            {
                if (DataTable.HasData(table))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
