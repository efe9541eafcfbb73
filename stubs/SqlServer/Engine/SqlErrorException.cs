// Part of the SQL Server stand-in: an error a call answers with (sent as an ERROR token, so the
// client throws a SqlException carrying this number and text).
using System;

namespace SqlServer.Engine
{
    public sealed class SqlErrorException : Exception
    {
        public int Number { get; }
        public byte Severity { get; }

        public SqlErrorException(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Severity = severity;
        }

        public static SqlErrorException UnknownProcedure(string name) =>
            new SqlErrorException(2812, "Could not find stored procedure '" + name + "'.");
    }
}
