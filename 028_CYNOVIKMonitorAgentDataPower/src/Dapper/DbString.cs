/*
 * Describes one string parameter for a command: its text, whether it is ANSI and/or fixed length,
 * and its length. AddParameter turns these into an IDbCommand parameter with a matching DbType and
 * Size.
 */
using System;
using System.Data;

// ReSharper disable once CheckNamespace
namespace Dapper
{
    public sealed class DbString
    {
        public DbString()
        {
            // -1 means no length was given.
            Length = -1;
        }

        public bool IsAnsi { get; set; }
        public bool IsFixedLength { get; set; }
        public int Length { get; set; }
        public string Value { get; set; }

        public void AddParameter(IDbCommand command, string name)
        {
            if (IsFixedLength && Length == -1)
            {
                throw new InvalidOperationException(
                    "If specifying IsFixedLength,  a Length must also be specified");
            }
            var param = command.CreateParameter();
            param.ParameterName = name;
            param.Value = (object)Value ?? DBNull.Value;
            // For example, a 10-character Value with Length -1 gets Size 4000, while a
            // 5000-character or null Value keeps Size -1.
            if (Length == -1 && Value != null && Value.Length <= 4000)
            {
                param.Size = 4000;
            }
            else
            {
                param.Size = Length;
            }
            param.DbType = IsAnsi
                ? (IsFixedLength ? DbType.AnsiStringFixedLength : DbType.AnsiString)
                : (IsFixedLength ? DbType.StringFixedLength : DbType.String);
            command.Parameters.Add(param);
        }
    }
}
