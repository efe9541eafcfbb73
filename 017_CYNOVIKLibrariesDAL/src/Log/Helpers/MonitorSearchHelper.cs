/*
 * Builds T-SQL fragments for a monitor event search over [MonitorEvents] aliased [ME].
 * AddWhereCauseFilters walks the nested filter groups of the search parameters. FiltersRecursive
 * and FilterRecursive order the pieces by DisplayOrder, nest them in parentheses and join them
 * with AND or OR. CreateSQLFromFilter fills the operator template loaded by the base class with
 * the column name, looked up from a resource detail, and with the value. String values are quoted
 * and escaped; numeric values must parse as finite numbers. Other members supply the resources
 * join, a NOT NULL guard and typed column expressions for grouping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log.MonitorSearch;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.DAL.Log.Helpers
{
    internal class MonitorSearchHelper : BaseLogDatabaseHelper
    {
        /// <summary>
        /// Looks up resource details by id, to get the [ME] column name for event data filters and
        /// group-bys.
        /// </summary>
        private ResourceDetails _resourceDetailsContext;

        public MonitorSearchHelper(string connectionString, string currentUser) :
            base(connectionString, currentUser)
        {
            _resourceDetailsContext = new ResourceDetails(connectionString, currentUser);
        }

        /// <summary>
        /// Only EventData filters produce SQL; any other filter type gives an empty string.
        /// ResourceDetailId must be set. Exactly one loaded operator must match
        /// MathematicalOperatorId, or Single throws.
        /// </summary>
        private string CreateSQLFromFilter(Filter filter)
        {
            string filterSQL = "";
            if (filter.FilterType == FilterType.EventData)
            {
                ResourceDetail resourceDetail = _resourceDetailsContext.SelectById(filter.ResourceDetailId.Value);
                MathematicalOperator mathematicalOperator = _mathematicalOperators.Single(mo => mo.MathematicalOperatorId == filter.MathematicalOperatorId);
                string whereClause = string.Empty;

                KnownSearchFieldDataTypes knownSearchFieldDataType = resourceDetail.GetKnownSearchFieldDataType();
                // The value must look like "start - end", split on " - ". The start must also
                // parse as a DateTimeOffset. A value without the separator makes objs[1] throw.
                if (mathematicalOperator.Operator.IndexOf("BETWEEN") > -1)
                {
                    var objs = filter.Value.Split(new[] { " - " }, StringSplitOptions.None);

                    // The leading space keeps the fragment from running into the SQL text it is
                    // appended to.
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        whereClause += " ";
                    }
                    var date = DateTimeOffset.Parse(objs[0]);
                    // "FIELD" becomes "2", so the template's {FIELD} placeholder takes the column.
                    // {0} and {1} take the quoted start and end. A null column is replaced by the
                    // day before the start, so rows without a value fall outside the range.
                    whereClause += string.Format(mathematicalOperator.Operator.Replace("FIELD", "2"), "'" + MakeStringSafeForTSql(objs[0]) + "'", string.Format("'{0}'", MakeStringSafeForTSql(objs[1])), string.Format("ISNULL({0}, '{1}')", FormatEventField(resourceDetail.Name), MakeStringSafeForTSql(date.AddDays(-1).ToString())));
                }
                else if (mathematicalOperator.Operator.IndexOf("{FIELD}") > -1)
                {
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        whereClause += " ";
                    }

                    // For IN templates, {0} takes the comma-separated list and {1} takes the
                    // column. Numeric types are checked as numbers, and everything else is quoted.
                    if (mathematicalOperator.Operator.IndexOf(" IN (") > -1)
                    {
                        if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Int ||
                            knownSearchFieldDataType == KnownSearchFieldDataTypes.Long ||
                            knownSearchFieldDataType == KnownSearchFieldDataTypes.Float ||
                            knownSearchFieldDataType == KnownSearchFieldDataTypes.Double)
                        {
                            whereClause += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, false), FormatEventField(resourceDetail.Name));
                        }
                        else
                        {
                            whereClause += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, true), FormatEventField(resourceDetail.Name));
                        }
                    }
                    else if (mathematicalOperator.Operator.IndexOf("IS NULL") > -1 ||
                        mathematicalOperator.Operator.IndexOf("IS NOT NULL") > -1)
                    {
                        // Null tests need only the column, so {FIELD} becomes {0}.
                        whereClause += string.Format(mathematicalOperator.Operator.Replace("FIELD", "0"), FormatEventField(resourceDetail.Name));
                    }
                    else
                    {
                        // Here the value is escaped but not quoted, so the template must supply
                        // any quotes. A null value is formatted as empty text.
                        whereClause += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), filter.Value == null ? null : MakeStringSafeForTSql(filter.Value), FormatEventField(resourceDetail.Name));
                    }
                }
                else if (mathematicalOperator.Operator.IndexOf("{0}") > -1)
                {
                    string operator2 = "";
                    string value;
                    if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Int ||
                        knownSearchFieldDataType == KnownSearchFieldDataTypes.Long ||
                        knownSearchFieldDataType == KnownSearchFieldDataTypes.Float ||
                        knownSearchFieldDataType == KnownSearchFieldDataTypes.Double)
                    {
                        value = FormatInValues(mathematicalOperator.Operator, filter.Value, false);
                    }
                    else
                    {
                        value = FormatInValues(mathematicalOperator.Operator, filter.Value, true);
                        // For string values, LIKE wildcards are made literal with a backslash
                        // escape. Backslashes are doubled first, so existing ones stay literal.
                        // Example: with a template such as " LIKE '%{0}%'", the value 50% becomes
                        // " [ME].[Col] LIKE '%50\%%' ESCAPE '\'".
                        if (value.Contains("%") || value.Contains("_") || value.Contains("["))
                        {
                            operator2 = " ESCAPE '\\'";
                            value = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
                        }
                    }

                    var searchValue = string.Format(mathematicalOperator.Operator, value);
                    whereClause += string.Format(@" {0}{1}{2}", FormatEventField(resourceDetail.Name), searchValue, operator2);
                }
                else
                {
                    // Plain operators are written as column, operator, value. Example: column
                    // Code, operator "=", Int value "42" gives " [ME].[Code]=42". For a string the
                    // value is quoted, giving " [ME].[Code]='42'".
                    if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Int ||
                        knownSearchFieldDataType == KnownSearchFieldDataTypes.Long ||
                        knownSearchFieldDataType == KnownSearchFieldDataTypes.Float ||
                        knownSearchFieldDataType == KnownSearchFieldDataTypes.Double)
                    {
                        whereClause += string.Format(@" {0}{1}{2}",
                            FormatEventField(resourceDetail.Name),
                            mathematicalOperator.Operator,
                            FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                    }
                    else
                    {
                        whereClause += string.Format(@" {0}{1}'{2}'",
                            FormatEventField(resourceDetail.Name),
                            mathematicalOperator.Operator,
                            FormatInValues(mathematicalOperator.Operator, filter.Value, true));
                    }
                }

                filterSQL = whereClause;
            }

            return filterSQL;
        }

        /// <summary>
        /// For an EventData group-by, returns " AND [ME].[name] IS NOT NULL", so rows with no
        /// grouping value are left out. Any other group-by type throws.
        /// </summary>
        internal string ExcludeNullValues(SearchGroupBy groupBy)
        {
            if (groupBy.Type == FilterType.EventData)
            {
                ResourceDetail resourceDetail = _resourceDetailsContext.SelectById(groupBy.Id);
                return string.Format(" AND {0} IS NOT NULL", FormatEventField(resourceDetail.Name));
            }

            throw new Exception(string.Format("Bad groupBy type. Id: {0}", groupBy.Id));
        }

        /// <summary>
        /// Qualifies a column name with the [ME] alias used by the monitor events table reference.
        /// </summary>
        private object FormatEventField(string name)
        {
            return string.Format("[ME].[{0}]", name);
        }

        /// <summary>
        /// Same quote doubling as the base class method. Calls in this class bind to this copy.
        /// </summary>
        internal static string MakeStringSafeForTSql(string searchValue)
        {
            return searchValue.Replace("'", "''");
        }

        /// <summary>
        /// For IN operators the value is a JSON array of strings. Each element is quoted and
        /// escaped, or checked as a number, and the elements are joined with commas. Example:
        /// ["a","b'c"] as strings gives 'a','b''c'; ["1","2.5"] as numbers gives 1,2.5. An empty
        /// array makes Aggregate throw. For other operators a single value is escaped but not
        /// quoted.
        /// </summary>
        private string FormatInValues(string mathematicalOperator, string value, bool isStringValue)
        {
            if (mathematicalOperator.IndexOf(" IN (") > -1)
            {
                var list = JsonConvert.DeserializeObject<List<string>>(value);
                if (isStringValue)
                {
                    list = list.Select(v => string.Format("'{0}'", MakeStringSafeForTSql(v))).ToList();
                }
                else
                {
                    list = list.Select(FormatNumericValue).ToList();
                }
                return list.Aggregate((v, next) => string.Format("{0},{1}", v, next));
            }
            else
            {
                if (isStringValue)
                {
                    return MakeStringSafeForTSql(value);
                }
                else
                {
                    return FormatNumericValue(value);
                }
            }
        }

        /// <summary>
        /// Accepts only finite numbers in invariant culture and throws FormatException for anything
        /// else. It returns the original text trimmed, not reformatted, so " 1e3 " becomes "1e3".
        /// </summary>
        private static string FormatNumericValue(string value)
        {
            double number;
            if (value == null
                || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || double.IsNaN(number)
                || double.IsInfinity(number))
            {
                throw new FormatException(string.Format("'{0}' is not a valid number.", value));
            }

            return value.Trim();
        }

        /// <summary>
        /// Builds ISNULL(SFV{id}.[Value], x), where x is chosen so that a null value fails the
        /// comparison. For &gt; and &gt;= the value is lowered by one. For =, &lt;= and &lt; it is
        /// raised by one. For &lt;&gt; and NOT IN it stays equal to the value. For IN the first
        /// list element is raised by one. Example: Int field 5, operator "&gt;=", value "10" gives
        /// ISNULL(SFV5.[Value], 9).
        /// </summary>
        private string SfvValueNullReplace(string @operator, SearchField searchField, string value)
        {
            string str = "0";
            long num = 0;

            // Two-character operators are tested before "=", ">" and "<" because IndexOf matches
            // substrings. For the same reason, " NOT IN (" is tested before " IN (".
            if (@operator.IndexOf(">=") > -1)
            {
                num = -1;
            }
            else if (@operator.IndexOf("<=") > -1)
            {
                num = 1;
            }
            else if (@operator.IndexOf("<>") > -1)
            {
                num = 0;
            }
            else if (@operator.IndexOf("=") > -1)
            {
                num = 1;
            }
            else if (@operator.IndexOf(">") > -1)
            {
                num = -1;
            }
            else if (@operator.IndexOf("<") > -1)
            {
                num = 1;
            }
            else
            {
                if (@operator.IndexOf(" NOT IN (") > -1)
                {
                    value = JsonConvert.DeserializeObject<List<string>>(value).FirstOrDefault() ?? "";
                    num = 0;
                }
                else if (@operator.IndexOf(" IN (") > -1)
                {
                    value = JsonConvert.DeserializeObject<List<string>>(value).FirstOrDefault() ?? "";
                    num = 1;
                }
            }

            KnownSearchFieldDataTypes knownSearchFieldDataType = searchField.GetKnownSearchFieldDataType();
            // A number that fails to parse leaves the replacement at 0.
            if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Int)
            {
                if (int.TryParse(value, out int i))
                {
                    str = (i + (int)num).ToString();
                }
            }
            else if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Long)
            {
                if (long.TryParse(value, out long i))
                {
                    str = (i + num).ToString();
                }
            }
            else if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Float)
            {
                if (float.TryParse(value, out float i))
                {
                    str = (i + num).ToString();
                }
            }
            else if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Double)
            {
                if (double.TryParse(value, out double i))
                {
                    str = (i + num).ToString();
                }
            }
            else if (knownSearchFieldDataType == KnownSearchFieldDataTypes.DateTimeOffset)
            {
                // Dates move by num days and are quoted. Unparsable dates get a fixed quoted
                // fallback.
                if (DateTimeOffset.TryParse(value, out var i))
                {
                    if (num == 0)
                    {
                        str = value;
                    }
                    else
                    {
                        str = i.AddDays(num).ToString();
                    }
                }
                else
                {
                    str = "1990-01-01T00:00:00Z";
                }

                str = string.Format("'{0}'", str);
            }
            else if (knownSearchFieldDataType == KnownSearchFieldDataTypes.Guid)
            {
                // Guids cannot be offset. When a difference is needed, the all-zero guid is used,
                // unless the value is itself all zero, in which case the all-F guid is used.
                if (Guid.TryParse(value, out var i))
                {
                    if (num == 0)
                    {
                        str = value;
                    }
                    else
                    {
                        if (i != Guid.Empty)
                        {
                            str = "00000000-0000-0000-0000-000000000000";
                        }
                        else
                        {
                            str = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
                        }
                    }
                }
                else
                {
                    str = "00000000-0000-0000-0000-000000000000";
                }

                str = string.Format("'{0}'", str);
            }
            else
            {
                // Any other type, including String, has no null replacement and throws.
                throw new NotImplementedException(string.Format("MISSING NULL check for {0}", knownSearchFieldDataType));
            }

            return string.Format("ISNULL(SFV{0}.[Value], {1})", searchField.SearchFieldId.Value, str);
        }

        /// <summary>
        /// Returns a new line plus "AND (...)" for appending after an existing WHERE condition. It
        /// returns empty when the filter text holds nothing but empty parentheses, which is what
        /// groups whose filters all render empty produce.
        /// </summary>
        internal string AddWhereCauseFilters(SearchParameters searchParameters)
        {
            string filters = FiltersRecursive(searchParameters.FilterGroups);
            if (!string.IsNullOrWhiteSpace(filters.Replace("()", "")))
            {
                return string.Format(@"
AND ({0})", filters);
            }

            return string.Empty;
        }

        internal string JoinResources(LogDatabase logDatabase, SearchParameters searchParameters)
        {
            StringBuilder sbJoin = new StringBuilder();

            sbJoin.Append(string.Format(@"
 JOIN @resources AS [R] ON [R].[ResourceId] = [ME].[ResourceId]"));

            return sbJoin.ToString();
        }

        /// <summary>
        /// The [ME] alias set here is the one FormatEventField and ExcludeNullValues refer to.
        /// </summary>
        internal string GetIMLogDatabase_MonitorEvents(LogDatabase logDatabase)
        {
            return FormatLogDatabaseString(logDatabase, "[MonitorEvents] AS [ME]");
        }

        /// <summary>
        /// Top-level groups are taken in DisplayOrder. Each group's parts are joined by their own
        /// operators, and the first part's operator is ignored. Each group is wrapped in
        /// parentheses and joined by its group operator. Example: G1 with A and B (B set to OR),
        /// then G2 with C (AND) gives "(A OR B) AND (C)". A null list gives empty text.
        /// </summary>
        private string FiltersRecursive(List<FilterGroup> filterGroups)
        {
            string sql = string.Empty;

            List<OrderSqlLogicalOperator> mainOsLo = new List<OrderSqlLogicalOperator>();

            if (filterGroups != null)
            {
                foreach (var filterGroup in filterGroups.OrderBy(fg => fg.DisplayOrder))
                {
                    var osLo = FilterRecursive(filterGroup).OrderBy(rr => rr.Order).ToList();
                    // Groups with no parts are skipped. A filter whose SQL is empty still counts
                    // as a part.
                    if (osLo.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < osLo.Count; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(string.Format(" {0} ", osLo[i].LogicalOperator));
                            }
                            sb.AppendFormat("{0}", osLo[i].Sql);
                        }

                        mainOsLo.Add(new OrderSqlLogicalOperator
                        {
                            Order = filterGroup.DisplayOrder,
                            LogicalOperator = filterGroup.LogicalOperatorId == 1 ? "AND" : "OR",
                            Sql = sb.ToString()
                        });
                    }
                }
            }

            if (mainOsLo.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < mainOsLo.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(string.Format(" {0} ", mainOsLo[i].LogicalOperator));
                    }
                    sb.AppendFormat("({0})", mainOsLo[i].Sql);
                }

                sql = sb.ToString();
            }

            return sql;
        }

        /// <summary>
        /// Returns one unsorted part per filter, plus one part for each nested group that has
        /// parts. The caller sorts filters and subgroups together by DisplayOrder.
        /// LogicalOperatorId 1 means AND, and any other value means OR.
        /// </summary>
        private List<OrderSqlLogicalOperator> FilterRecursive(FilterGroup filterGroup)
        {
            List<OrderSqlLogicalOperator> groupFilter = new List<OrderSqlLogicalOperator>();
            if (filterGroup.Filters != null)
            {
                foreach (var filter in filterGroup.Filters)
                {
                    groupFilter.Add(new OrderSqlLogicalOperator
                    {
                        Order = filter.DisplayOrder,
                        Sql = CreateSQLFromFilter(filter),
                        LogicalOperator = filter.LogicalOperatorId == 1 ? "AND" : "OR"
                    });
                }
            }

            if (filterGroup.FilterGroups != null)
            {
                foreach (var filteGroup2 in filterGroup.FilterGroups)
                {
                    var osLo = FilterRecursive(filteGroup2).OrderBy(rr => rr.Order).ToList();
                    if (osLo.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < osLo.Count; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(string.Format(" {0}", osLo[i].LogicalOperator));
                            }
                            // Each part of a nested group is wrapped in its own parentheses.
                            sb.AppendFormat("({0})", osLo[i].Sql);
                        }
                        groupFilter.Add(new OrderSqlLogicalOperator
                        {
                            Order = filteGroup2.DisplayOrder,
                            Sql = sb.ToString(),
                            LogicalOperator = filteGroup2.LogicalOperatorId == 1 ? "AND" : "OR"
                        });
                    }
                }
            }

            return groupFilter;
        }

        /// <summary>
        /// A SearchFieldValue group-by gives a typed SFV{id}.[Value] expression. EventData gives
        /// the raw [ME] column. Any other type throws.
        /// </summary>
        internal string ConvertToDataType(SearchGroupBy groupBy)
        {
            string str = "";
            if (groupBy.Type == FilterType.SearchFieldValue)
            {
                str = ConvertSfvToDataType(groupBy.DataType, string.Format("SFV{0}", groupBy.Id));
            }
            else if (groupBy.Type == FilterType.EventData)
            {
                ResourceDetail resourceDetail = _resourceDetailsContext.SelectById(groupBy.Id);
                str = string.Format("[ME].[{0}]", resourceDetail.Name);
            }
            else
            {
                throw new NotImplementedException("No implementation for group by event data");
            }

            return str;
        }

        /// <summary>
        /// Example: Long and "SFV3" give "CONVERT(BIGINT, SFV3.[Value])". Float converts to
        /// NUMERIC(18,2), keeping two decimals. String and unlisted types return the raw value.
        /// </summary>
        internal string ConvertSfvToDataType(KnownSearchFieldDataTypes dataType, string sfv)
        {
            string str = "";

            if (dataType == KnownSearchFieldDataTypes.String)
            {
                str = string.Format(@"{0}.[Value]", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.Int)
            {
                str = string.Format(@"CONVERT(INT, {0}.[Value])", sfv);

            }
            else if (dataType == KnownSearchFieldDataTypes.Long)
            {
                str = string.Format(@"CONVERT(BIGINT, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.Float)
            {
                str = string.Format(@"CONVERT(NUMERIC(18,2), {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.Guid)
            {
                str = string.Format(@"CONVERT(UNIQUEIDENTIFIER, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.Double)
            {
                str = string.Format(@"CONVERT(FLOAT, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.DateTimeOffset)
            {
                str = string.Format(@"CONVERT(DATETIMEOFFSET(7), {0}.[Value])", sfv);
            }
            else
            {
                str = string.Format(@"{0}.[Value]", sfv);
            }

            return str;
        }

        /// <summary>
        /// One rendered condition with its sort position and the operator that joins it to the part
        /// before it.
        /// </summary>
        struct OrderSqlLogicalOperator
        {
            public int Order { get; set; }
            public string Sql { get; set; }
            public string LogicalOperator { get; set; }
        }
    }
}
