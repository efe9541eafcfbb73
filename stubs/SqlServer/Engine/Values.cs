// Part of the SQL Server stand-in: comparing cell and parameter values the way SQL Server's
// default (case-insensitive) collation and its numeric conversions do.
using System;

namespace SqlServer.Engine
{
    public static class Values
    {
        public static bool Equal(object a, object b)
        {
            if (a is DBNull) a = null;
            if (b is DBNull) b = null;
            if (a == null || b == null) return a == null && b == null;
            return Compare(a, b) == 0;
        }

        public static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            // Strings that differ only by trailing spaces compare unequal here, while SQL Server
            // pads the shorter string and treats 'a' and 'a ' as equal.
            if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            if (a is Guid || b is Guid) return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            if (a is DateTimeOffset da && b is DateTimeOffset db) return da.CompareTo(db);
            if (a is DateTime || b is DateTime) return ToDateTime(a).CompareTo(ToDateTime(b));
            if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime ToDateTime(object v) => v is DateTimeOffset o ? o.DateTime : Convert.ToDateTime(v);

        public static bool IsNumber(object v) =>
            v is bool || v is byte || v is short || v is int || v is long || v is decimal || v is double || v is float || v.GetType().IsEnum;
    }
}
