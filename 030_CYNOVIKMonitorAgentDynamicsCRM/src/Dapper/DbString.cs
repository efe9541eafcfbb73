using System;
using System.Data;

namespace Dapper
{
    /// <summary>
    /// Used to pass a DbString as a command parameter
    /// </summary>
    public sealed class DbString
    {
        /// <summary>
        /// Create a new DbString
        /// </summary>
        public DbString()
        {
            // -1 means no explicit length, and AddParameter then chooses the size itself.
            Length = -1;
        }
        /// <summary>
        /// Ansi vs Unicode
        /// </summary>
        public bool IsAnsi { get; set; }
        /// <summary>
        /// Fixed length
        /// </summary>
        public bool IsFixedLength { get; set; }
        /// <summary>
        /// Length of the string -1 for max
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// The value of the string
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Add the parameter to the command... internal use only
        /// </summary>
        /// <param name="command"></param>
        /// <param name="name"></param>
        public void AddParameter(IDbCommand command, string name)
        {
            // A fixed-length type needs a real size, so -1 is rejected before any parameter is
            // created.
            if (IsFixedLength && Length == -1)
            {
                throw new InvalidOperationException(
                    "If specifying IsFixedLength,  a Length must also be specified");
            }
            var param = command.CreateParameter();
            param.ParameterName = name;
            // A null Value is sent as DBNull.
            param.Value = (object)Value ?? DBNull.Value;
            // With no length set, values of up to 4000 characters all get size 4000. For example,
            // a 10-character value gets 4000. Longer or null values keep size -1.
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
