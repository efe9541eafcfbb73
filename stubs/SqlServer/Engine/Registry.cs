// Part of the SQL Server stand-in: what the areas (Procedures/*.cs) registered, by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer.Engine
{
    public sealed class Registry
    {
        private readonly Dictionary<string, Action<Call>> _procedures = new Dictionary<string, Action<Call>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<Regex, Action<Call>>> _statements = new List<KeyValuePair<Regex, Action<Call>>>();
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IdColumn> _ids = new Dictionary<string, IdColumn>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Join[]> _joins = new Dictionary<string, Join[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every ProcedureArea of this assembly.</summary>
        public static Registry Discover()
        {
            var registry = new Registry();
            foreach (var type in typeof(Registry).Assembly.GetTypes().Where(t => typeof(ProcedureArea).IsAssignableFrom(t) && !t.IsAbstract).OrderBy(t => t.FullName))
            {
                ((ProcedureArea)Activator.CreateInstance(type)).Register(registry);
            }
            return registry;
        }

        /// <summary>A procedure by its name (without schema); runs instead of the naming rule.</summary>
        public void Procedure(string name, Action<Call> handler) => Add(_procedures, name, handler, "procedure");

        /// <summary>An inline statement (SQL batch or sp_executesql text), matched case-insensitively
        /// on the text with its whitespace folded to single spaces; Call.Match holds the groups.</summary>
        public void Statement(string pattern, Action<Call> handler) =>
            _statements.Add(new KeyValuePair<Regex, Action<Call>>(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), handler));

        /// <summary>A procedure parameter written to / filtered on a column of another name.</summary>
        public void Alias(string table, string parameter, string column) => Add(_aliases, table + "|" + parameter.TrimStart('@'), column, "alias");

        /// <summary>The key column of a table when it is not the singular of the table name + "Id" (int).</summary>
        public void Id(string table, string column, Type type = null) => Add(_ids, table, new IdColumn { Column = column, Type = type ?? typeof(int) }, "key column");

        /// <summary>Reads of the table (or, by procedure name, of one procedure) return, after the
        /// row's own columns, the joined rows' columns.</summary>
        public void Joins(string table, params Join[] joins) => Add(_joins, table, joins, "joins");

        /// <summary>Two areas registering the same name is a mistake of whoever added the second: say so at start.</summary>
        private static void Add<T>(Dictionary<string, T> map, string key, T value, string what)
        {
            if (map.ContainsKey(key)) throw new InvalidOperationException("The " + what + " '" + key + "' is registered by two procedure areas.");
            map[key] = value;
        }

        public Action<Call> FindProcedure(string name) => _procedures.TryGetValue(name, out var h) ? h : null;

        public Action<Call> FindStatement(string text, out Match match)
        {
            foreach (var s in _statements)
            {
                match = s.Key.Match(text);
                if (match.Success) return s.Value;
            }
            match = null;
            return null;
        }

        public string ColumnOf(string table, string parameter)
        {
            parameter = parameter.TrimStart('@');
            return _aliases.TryGetValue(table + "|" + parameter, out var c) ? c : char.ToUpperInvariant(parameter[0]) + parameter.Substring(1);
        }

        public IdColumn IdOf(string table)
        {
            if (_ids.TryGetValue(table, out var id)) return id;
            var name = table.Substring(table.IndexOf('.') + 1);
            return new IdColumn { Column = Singular(name) + "Id", Type = typeof(int) };
        }

        public Join[] JoinsOf(string table) => _joins.TryGetValue(table, out var j) ? j : null;

        public static string Singular(string name)
        {
            if (name.EndsWith("ies")) return name.Substring(0, name.Length - 3) + "y";
            if (name.EndsWith("sses") || name.EndsWith("uses") || name.EndsWith("xes") || name.EndsWith("ches") || name.EndsWith("shes")) return name.Substring(0, name.Length - 2);
            if (name.EndsWith("s") && !name.EndsWith("ss")) return name.Substring(0, name.Length - 1);
            return name;
        }
    }
}
