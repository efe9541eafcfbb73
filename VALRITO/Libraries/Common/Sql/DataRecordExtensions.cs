using System;
using System.Data;

namespace VALRITO.Libraries.Common.Sql
{
    /// <summary>
    /// Reads columns of a data reader row that may hold NULL.
    /// </summary>
    public static class DataRecordExtensions
    {
        /// <summary>
        /// True when the named column of the current row is NULL.
        /// </summary>
        public static bool IsDBNull(this IDataRecord record, string name)
        {
            return record.IsDBNull(record.GetOrdinal(name));
        }

        public static long? GetNullableInt64(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? (long?)null : record.GetInt64(ordinal);
        }

        public static DateTime? GetNullableDateTime(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? (DateTime?)null : record.GetDateTime(ordinal);
        }

        /// <summary>The string of the column, or null when it is NULL.</summary>
        public static string GetNullOrString(this IDataRecord record, int ordinal)
        {
            return record.IsDBNull(ordinal) ? null : record.GetString(ordinal);
        }
    }
}
