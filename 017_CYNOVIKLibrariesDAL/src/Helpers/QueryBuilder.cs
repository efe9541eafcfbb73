namespace CYNOVIK.Libraries.DAL.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Dapper;
    using Humanizer;

    using CYNOVIK.Libraries.Model.Config.Types;
    using CYNOVIK.Libraries.Model.Queries;
    using CYNOVIK.Libraries.Model.Queries.Interfaces;

    /// <summary>
    /// Builds the SQL text and its parameters for the generic queries over one configuration item
    /// type: a select (with included item types, ordering and paging), a count, or setting
    /// IsDeleted. The table of a type is its plural name (Service gives [Services]) and its key is
    /// the singular name plus Id ([ServiceId]). Every value goes in as a parameter; column names
    /// from the caller are checked or bracket-escaped.
    /// </summary>
    internal class QueryBuilder
    {
        private const string MainAlias = "T0";

        /// <summary>
        /// Item types whose rows point to another type's row: a service belongs to a system, a
        /// contract to a service. Any other included type points to the main type instead.
        /// </summary>
        private static readonly Dictionary<ConfigItemTypes, ConfigItemTypes[]> Parents = new Dictionary<ConfigItemTypes, ConfigItemTypes[]>
        {
            { ConfigItemTypes.Service, new[] { ConfigItemTypes.System } },
            { ConfigItemTypes.Contract, new[] { ConfigItemTypes.Service } }
        };

        private readonly string _currentUser;
        private readonly StringBuilder _sql = new StringBuilder();
        private int _parameterCount;

        #region :[Constructor(s)]:

        internal QueryBuilder()
        {
        }

        /// <summary>
        /// The user is recorded as ChangedBy by SetIsDelete.
        /// </summary>
        internal QueryBuilder(string currentUser)
        {
            _currentUser = currentUser;
        }

        #endregion [Constructor(s)]

        internal DynamicParameters Parameters { get; } = new DynamicParameters();

        /// <summary>
        /// Rows of the type matching the filters, each followed by the columns of its included
        /// items (LEFT JOIN, so items without children stay). Paging and ordering apply to the main
        /// rows, whose rows come out together, ordered as asked (by key when no order is given).
        /// </summary>
        internal void Select(ConfigItemTypes type, ItemSelect select, List<IQueryWhere> queryWhere, OrderedPagedResult limitResult)
        {
            var included = select?.Included ?? new List<ItemSelect>();
            var columns = new StringBuilder(MainAlias + ".*");
            var joins = new StringBuilder();
            for (int i = 0; i < included.Count; i++)
            {
                string alias = "T" + (i + 1);
                columns.Append(", " + alias + ".*");
                joins.AppendLine(string.Format("LEFT JOIN {0} AS {1} ON {2}", Table(included[i].Type), alias, JoinOn(type, included[i].Type, alias)));
            }

            _sql.AppendLine(string.Format(";WITH [PagedResult] AS (SELECT {0}.*, ROW_NUMBER() OVER (ORDER BY {1}) AS [RowNumber]", MainAlias, OrderBy(type, limitResult?.OrderBy)));
            _sql.AppendLine(string.Format("FROM {0} AS {1}{2})", Table(type), MainAlias, Where(type, queryWhere)));
            _sql.AppendLine("SELECT " + columns);
            _sql.AppendLine(string.Format("FROM [PagedResult] AS {0}", MainAlias));
            _sql.Append(joins);

            // Paging only when both a size and a page are given; -1 (or 0) means all rows.
            if (limitResult != null && limitResult.NumberOfItems > 0 && limitResult.Page > 0)
            {
                // Turns a 1-based page into row numbers, both ends inclusive: 20 items on page 3
                // gives rows 41 to 60.
                int fromNumber = (limitResult.NumberOfItems * (limitResult.Page - 1)) + 1;
                _sql.AppendLine(string.Format("WHERE {0}.[RowNumber] BETWEEN {1} AND {2}", MainAlias, AddParameter(fromNumber), AddParameter(fromNumber - 1 + limitResult.NumberOfItems)));
            }

            _sql.AppendLine(string.Format("ORDER BY {0}.[RowNumber]", MainAlias));
        }

        /// <summary>
        /// Counts the rows of the type with the same filters as Select, without paging.
        /// </summary>
        internal void Count(ConfigItemTypes type, List<IQueryWhere> queryWhere)
        {
            _sql.AppendLine(string.Format("SELECT COUNT(1) FROM {0} AS {1}{2}", Table(type), MainAlias, Where(type, queryWhere)));
        }

        /// <summary>
        /// Marks the rows matching the filters as deleted or restored, recording who changed them
        /// and when. The result of running it is the number of rows changed.
        /// </summary>
        internal void SetIsDelete(ConfigItemTypes type, List<IQueryWhere> queryWhere, bool isDeleted)
        {
            _sql.AppendLine(string.Format("UPDATE {0} SET {0}.[IsDeleted] = {1}, {0}.[ChangedBy] = {2}, {0}.[Changed] = SYSDATETIMEOFFSET()", MainAlias, AddParameter(isDeleted), AddParameter(_currentUser)));
            _sql.AppendLine(string.Format("FROM {0} AS {1}{2}", Table(type), MainAlias, Where(type, queryWhere)));
        }

        public override string ToString()
        {
            return _sql.ToString();
        }

        private static string Table(ConfigItemTypes type)
        {
            return "[" + type.ToString().Pluralize(false) + "]";
        }

        private static string Key(ConfigItemTypes type)
        {
            return "[" + type.ToString().Singularize(false) + "Id]";
        }

        private static string JoinOn(ConfigItemTypes type, ConfigItemTypes includedType, string alias)
        {
            ConfigItemTypes[] parents;
            // The main row points to its parent, e.g. a service's SystemId; otherwise the included
            // rows point to the main row, e.g. the contracts of a service.
            if (Parents.TryGetValue(type, out parents) && parents.Contains(includedType))
            {
                return string.Format("{0}.{1} = {2}.{1}", alias, Key(includedType), MainAlias);
            }

            return string.Format("{0}.{1} = {2}.{1}", alias, Key(type), MainAlias);
        }

        /// <summary>
        /// Conditions joined with AND. Conditions on the same property are joined with OR. A filter
        /// kind not handled here is skipped, as are conditions on IsDeleted for another item type.
        /// </summary>
        private string Where(ConfigItemTypes type, List<IQueryWhere> queryWhere)
        {
            var where = new List<string>();

            foreach (IQueryWhere query in queryWhere ?? new List<IQueryWhere>())
            {
                if (query is IncludeDeletedWhere)
                {
                    if (query.Type == type)
                    {
                        where.IncludeDeleted(MainAlias, query);
                    }
                }
                else if (query is ItemWhere)
                {
                    AddItemWhere(where, type, (ItemWhere)query);
                }
            }

            var propertyWheres = (queryWhere ?? new List<IQueryWhere>()).OfType<IntItemPropertyWhere>().Where(w => w.Type == type);
            foreach (var propertyGroup in propertyWheres.GroupBy(w => w.PropertyName))
            {
                // Any closing bracket in the property name is doubled so the name stays inside the
                // column brackets.
                var terms = propertyGroup.Select(w => string.Format("{0}.[{1}] = {2}", MainAlias, w.PropertyName.Replace("]", "]]"), AddParameter(w.Value))).ToList();
                where.Add(terms.Count > 1 ? "(" + string.Join(" OR ", terms) + ")" : terms[0]);
            }

            return where.Count > 0 ? "\r\nWHERE " + string.Join(" AND ", where) : string.Empty;
        }

        /// <summary>
        /// On the main type: its key, and its name and description as substrings (one search over
        /// both when they hold the same text). On another type: the main row's reference to it.
        /// </summary>
        private void AddItemWhere(List<string> where, ConfigItemTypes type, ItemWhere itemWhere)
        {
            if (itemWhere.Type != type)
            {
                if (itemWhere.Id.HasValue)
                {
                    where.Add(string.Format("{0}.{1} = {2}", MainAlias, Key(itemWhere.Type), AddParameter(itemWhere.Id.Value)));
                }

                return;
            }

            if (itemWhere.Id.HasValue)
            {
                where.Add(string.Format("{0}.{1} = {2}", MainAlias, Key(type), AddParameter(itemWhere.Id.Value)));
            }

            if (!string.IsNullOrEmpty(itemWhere.Name) && string.Equals(itemWhere.Name, itemWhere.Description, StringComparison.OrdinalIgnoreCase))
            {
                string like = LikeEscaped(itemWhere.Name);
                where.Add(string.Format("({0}.[Name] {1} OR {0}.[Description] {1})", MainAlias, like));
                return;
            }

            if (!string.IsNullOrEmpty(itemWhere.Name))
            {
                where.Add(string.Format("{0}.[Name] {1}", MainAlias, LikeEscaped(itemWhere.Name)));
            }

            if (!string.IsNullOrEmpty(itemWhere.Description))
            {
                where.Add(string.Format("{0}.[Description] {1}", MainAlias, LikeEscaped(itemWhere.Description)));
            }
        }

        /// <summary>
        /// A substring search in which %, _ and [ match themselves: "50%_a" searches %50\%\_a%.
        /// </summary>
        private string LikeEscaped(string value)
        {
            string safeValue = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
            return "LIKE " + AddParameter("%" + safeValue + "%") + " ESCAPE '\\'";
        }

        /// <summary>
        /// Comma separated terms "column" or "column ASC/DESC", an alias before the column is
        /// dropped; a column is letters, digits and underscores only, else ArgumentException. No
        /// order means by key.
        /// </summary>
        private static string OrderBy(ConfigItemTypes type, string orderBy)
        {
            if (string.IsNullOrWhiteSpace(orderBy))
            {
                return MainAlias + "." + Key(type);
            }

            return string.Join(", ", orderBy.Split(',').Select(term =>
            {
                string[] parts = term.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts.Length > 2)
                    throw new ArgumentException("Invalid order by term: " + term);

                string direction = string.Empty;
                if (parts.Length == 2)
                {
                    if (!parts[1].Equals("ASC", StringComparison.OrdinalIgnoreCase) && !parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("Invalid order by direction: " + term);
                    direction = " " + parts[1].ToUpperInvariant();
                }

                string column = parts[0].Substring(parts[0].IndexOf('.') + 1).TrimStart('[').TrimEnd(']');
                if (column.Length == 0 || !column.All(c => char.IsLetterOrDigit(c) || c == '_'))
                    throw new ArgumentException("Invalid order by column: " + term);

                return MainAlias + ".[" + column + "]" + direction;
            }));
        }

        private string AddParameter(object value)
        {
            string name = "@p" + _parameterCount++;
            Parameters.Add(name, value);
            return name;
        }
    }
}
