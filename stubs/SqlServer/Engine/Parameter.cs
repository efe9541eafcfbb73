// Part of the SQL Server stand-in: one parameter of an RPC call or sp_executesql statement.
using System;

namespace SqlServer.Engine
{
    public sealed class Parameter
    {
        /// <summary>The name without its leading '@'.</summary>
        public string Name;
        public object Value;
        public bool IsOutput;
        /// <summary>The CLR type the client declared (kept for a NULL value and for the output value's type).</summary>
        public Type ClrType;
        internal int TypeStart;
    }
}
