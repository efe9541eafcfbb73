/*
 * Turns a tree of log-search filter groups into T-SQL text for one log database.
 * AddWhereCauseFilters walks the groups through FiltersRecursive and FilterRecursive, which call
 * CreateSQLFromFilter for each filter and join the fragments with AND or OR in display order. A
 * filter targets one of three sources: a search field value under the alias SFVn (joined by
 * JoinSearchFields), an event column under [E], or a comment column under [EC] (joined by
 * JoinEventComment). These alias names must therefore match across the join, where, group-by and
 * null-exclusion helpers. For search fields, a NULL value is replaced by a computed substitute so
 * that, for a parseable filter value, the comparison is false. The GetWith methods build common
 * table expressions that collect search values and comments from every log database with UNION,
 * and fall back to a single all-NULL row when nothing is requested.
 */
namespace CYNOVIK.Libraries.DAL.Log.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using CYNOVIK.Libraries.DAL.Config;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Model.Log.Search;

    using Newtonsoft.Json;

    /// <summary>
    /// Inherits the connection string, the current user, the shared _mathematicalOperators list and
    /// the helpers MakeStringSafeForTSql and FormatLogDatabaseString from BaseLogDatabaseHelper.
    /// Every method returns plain SQL text that is spliced into a larger query.
    /// </summary>
    internal class FlowSearchHelper : BaseLogDatabaseHelper
    {
        /// <summary>
        /// Resolves a search field id to its definition, including the per-field list of allowed
        /// mathematical operators that CreateSQLFromFilter selects from.
        /// </summary>
        private SearchFields _searchFieldsContext;
        /// <summary>
        /// Resolves event detail ids to the [E] column name and data type, for filters, group-by
        /// columns and null exclusion.
        /// </summary>
        private EventDetails _eventDetailsContext;
        /// <summary>
        /// Resolves event comment ids to the [EC] column name and data type. A name equal to
        /// TextLatest is mapped to Text before any column is written.
        /// </summary>
        private EventComments _eventCommentsContext;

        /// <summary>
        /// The three contexts get the same connection string and user as the base class, so every
        /// id lookup uses the same connection settings as the rest of the helper.
        /// </summary>
        public FlowSearchHelper(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
            _searchFieldsContext = new SearchFields(connectionString, currentUser);
            _eventDetailsContext = new EventDetails(connectionString, currentUser);
            _eventCommentsContext = new EventComments(connectionString, currentUser);
        }

        /// <summary>
        /// Builds the SQL condition for a single filter.
        /// </summary>
        /// <param name="filter">The filter to translate.</param>
        /// <param name="logDatabase">The log database the condition is built for.</param>
        /// <returns>An SQL 'where cause' friendly string </returns>
        private string CreateSQLFromFilter(Filter filter, LogDatabase logDatabase)
        {
            // The three branches below differ mainly in how the column is written: SFVn aliases
            // for search fields (often wrapped by SfvValueNullReplace), [E].[Name] for event
            // details and [EC].[Name] for comments.
            string finalResult;
            // SearchField and EventDetail are handled explicitly. Every other filter type falls to
            // the comment branch, where EventCommentId.Value throws InvalidOperationException if
            // the id is null.
            if (filter.FilterType == FilterType.SearchField)
            {
                // Grab the equivalent search field and mathematical operator
                SearchField searchField = _searchFieldsContext.SelectById(filter.SearchFieldId.Value);
                // Single throws InvalidOperationException when the chosen operator id is not in
                // this search field's own operator list or occurs more than once. A filter can
                // therefore only use operators configured for its field.
                MathematicalOperator mathematicalOperator = searchField.MathematicalOperators.Single(mo => mo.MathematicalOperatorId == filter.MathematicalOperatorId);

                // Create the string representing this "sql where cause"
                string sql = string.Empty;
                // The known data type decides between numeric and quoted formatting, and which
                // NULL substitute SfvValueNullReplace builds.
                KnownSearchFieldDataTypes searchFieldDataType = searchField.GetKnownSearchFieldDataType();
                // BETWEEN is tested first, so a BETWEEN template is never handled by the generic
                // {FIELD} branch. The branch order is: BETWEEN, {FIELD} templates, LIKE-style {0}
                // templates, typed comparisons, then plain string comparison.
                if (mathematicalOperator.Operator.IndexOf("BETWEEN") > -1)
                {
                    // Value will meet this pattern: "{StartDate} - {EndDate}"
                    string[] values = filter.Value.Split(new string[] { " - " }, StringSplitOptions.None);
                    // A space is prefixed only when the template lacks one, so the fragment never
                    // runs into the text before it.
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        sql += " ";
                    }

                    // Only the start part is parsed, and DateTimeOffset.Parse throws
                    // FormatException if it is not a date. If the ' - ' separator is missing,
                    // values[1] throws IndexOutOfRangeException.
                    DateTimeOffset filterDateTimeOffset = DateTimeOffset.Parse(values[0]);
                    // Replacing FIELD with 2 turns {FIELD} into {2}. The template then receives
                    // {0} start, {1} end and {2} the column inside ISNULL, whose fallback is the
                    // start date minus one day. That fallback lies before the range, so events
                    // without a value fail the test. In this branch the start and end parts are
                    // passed without added quotes.
                    sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "2"), MakeStringSafeForTSql(values[0]), MakeStringSafeForTSql(values[1]), string.Format("ISNULL(SFV{0}.[Value], '{1}')", searchField.SearchFieldId.Value, MakeStringSafeForTSql(filterDateTimeOffset.AddDays(-1).ToString())));
                }
                else if (mathematicalOperator.Operator.IndexOf("{FIELD}") > -1)
                {
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        sql += " ";
                    }

                    // In {FIELD} templates, FIELD becomes 1, so {0} receives the value text and
                    // {1} the ISNULL column expression from SfvValueNullReplace.
                    if (mathematicalOperator.Operator.IndexOf(" IN (") > -1)
                    {
                        // For numeric types, each JSON list item is checked by EnsureNumericValue
                        // and written unquoted. For every other type, each item is quoted.
                        if (searchFieldDataType == KnownSearchFieldDataTypes.INT || searchFieldDataType == KnownSearchFieldDataTypes.BIG_INT || searchFieldDataType == KnownSearchFieldDataTypes.NUMERIC || searchFieldDataType == KnownSearchFieldDataTypes.FLOAT)
                        {
                            // SfvValueNullReplace throws NotImplementedException for any type
                            // other than INT, BIG_INT, NUMERIC, FLOAT, DATE_TIME_OFFSET and GUID,
                            // so this call fails for search fields of any other type.
                            sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, false), this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value));
                        }
                        else
                        {
                            sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, true), this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value));
                        }
                    }
                    else if (mathematicalOperator.Operator.IndexOf("IS NULL") > -1 || mathematicalOperator.Operator.IndexOf("IS NOT NULL") > -1)
                    {
                        // IS NULL tests fill {0} with the bare SFVn.[Value] column, because
                        // wrapping it in ISNULL would replace the very NULL being tested.
                        sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "0"), string.Format("SFV{0}.[Value]", searchField.SearchFieldId.Value));
                    }
                    else
                    {
                        // A null filter value is passed as null, which string.Format writes as
                        // empty text. Otherwise the value goes through MakeStringSafeForTSql, and
                        // no quotes are added here.
                        sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), filter.Value == null ? null : MakeStringSafeForTSql(filter.Value), this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value));
                    }
                }
                else if (mathematicalOperator.Operator.IndexOf("{0}") > -1)
                {
                    // {field} LIKE '%{0}%'
                    // LIKE operators require modified first parameter.
                    int? id = searchField.SearchFieldId;
                    // This stays empty unless the value contains %, _ or [. In that case ESCAPE
                    // '\' follows the clause.
                    string likeClauseSuffix = "";
                    string likeWhereCauseParameters;
                    // Numeric fields skip wildcard escaping, and their value must parse as a
                    // number or EnsureNumericValue throws FormatException.
                    if (searchFieldDataType == KnownSearchFieldDataTypes.INT || searchFieldDataType == KnownSearchFieldDataTypes.BIG_INT || searchFieldDataType == KnownSearchFieldDataTypes.NUMERIC || searchFieldDataType == KnownSearchFieldDataTypes.FLOAT)
                    {
                        likeWhereCauseParameters = FormatInValues(mathematicalOperator.Operator, filter.Value, false);
                    }
                    else
                    {
                        // ADDING AN ESCAPE SEQUENCE FOR THIS LIKE CLAUSE
                        likeWhereCauseParameters = FormatInValues(mathematicalOperator.Operator, filter.Value, true);
                        // Backslashes are doubled first so the escapes added for %, _ and [ are
                        // not doubled themselves. ESCAPE '\' is appended only when %, _ or [ is
                        // present.
                        if (likeWhereCauseParameters.Contains("%") || likeWhereCauseParameters.Contains("_") || likeWhereCauseParameters.Contains("["))
                        {
                            // Example: text 50%_a coming out of FormatInValues becomes 50\%\_a,
                            // and the clause ends with ESCAPE '\', so % and _ match literally.
                            likeClauseSuffix = " ESCAPE '\\'";
                            likeWhereCauseParameters = likeWhereCauseParameters.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
                        }
                    }

                    // The template's {0} receives the value; for example, a template LIKE '%{0}%'
                    // with value abc gives LIKE '%abc%'.
                    string likeClause = string.Format(mathematicalOperator.Operator, likeWhereCauseParameters);
                    // The column is the raw [SFVn].[Value] without ISNULL, so events whose value
                    // is NULL never satisfy the LIKE test.
                    sql += string.Format(" [SFV{0}].[Value]{1}{2}", id.Value, likeClause, likeClauseSuffix);
                }
                else if (searchField.SearchFieldDataType != null)
                {
                    // Handles cases where the SearchField is cast
                    if (searchFieldDataType == KnownSearchFieldDataTypes.INT)
                    {
                        // The NULL-substituted column is converted to the field's SQL type before
                        // the operator, so the comparison is numeric rather than textual. Example:
                        // INT field 3, operator ' > ' and value 5 give CONVERT(INT,
                        // ISNULL(SFV3.[Value], 4)) > 5, and the substitute 4 fails the test.
                        string nullReplacementValue = this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value);
                        sql += string.Format(" CONVERT(INT, {0}){1}{2}", nullReplacementValue, mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                    }
                    else if (searchFieldDataType == KnownSearchFieldDataTypes.BIG_INT)
                    {
                        string nullReplacementValue = this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value);
                        sql += string.Format(" CONVERT(BIGINT, {0}){1}{2}", nullReplacementValue, mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                    }
                    else if (searchFieldDataType == KnownSearchFieldDataTypes.NUMERIC)
                    {
                        string nullReplacementValue = this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value);
                        // Converting to NUMERIC(18,2) rounds the stored text to two decimals
                        // before the comparison.
                        sql += string.Format(" CONVERT(NUMERIC(18,2), {0}){1}{2}", nullReplacementValue, mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                    }
                    else if (searchFieldDataType == KnownSearchFieldDataTypes.FLOAT)
                    {
                        string nullReplacementValue = this.SfvValueNullReplace(mathematicalOperator.Operator, searchField, filter.Value);
                        sql += string.Format(" CONVERT(FLOAT, {0}){1}{2}", nullReplacementValue, mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                    }
                    else
                    {
                        // Other typed fields, such as dates, GUIDs or text, compare the raw column
                        // with a quoted value and get no NULL substitute.
                        sql += string.Format(" [SFV{0}].[Value]{1}'{2}'", searchField.SearchFieldId, mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, true));
                    }
                }
                else
                {
                    // Default action, expect Value from SFV to be a string
                    sql += string.Format(" [SFV{0}].[Value]{1}'{2}'", searchField.SearchFieldId, mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, true));
                }

                // Return the sql we've crafted
                finalResult = sql;
            }
            else if (filter.FilterType == FilterType.EventDetail)
            {
                // EventDetailId.Value throws InvalidOperationException if the id is null.
                EventDetail eventDetail = this._eventDetailsContext.SelectById(filter.EventDetailId.Value);
                // Event-detail filters take their operator from the shared _mathematicalOperators
                // list of the base class, not from a per-definition list. Single throws if the id
                // is absent or duplicated there.
                MathematicalOperator mathematicalOperator = this._mathematicalOperators.Single(mo => mo.MathematicalOperatorId == filter.MathematicalOperatorId);

                string sql = string.Empty;
                KnownSearchFieldDataTypes eventDetailDataType = eventDetail.GetKnownSearchFieldDataType();
                // MULTIPE details use a template whose {0} and {1} are filled by
                // SetOperatorBitmaskAndValue instead of a quoted value.
                if (eventDetailDataType == KnownSearchFieldDataTypes.MULTIPE)
                {
                    // Only {FIELD} is replaced here, by the [E] column. {0} and {1} remain for the
                    // value and mask filled in per item.
                    string opratorExpression = mathematicalOperator.Operator.Replace("{FIELD}", FormatEventField(eventDetail.Name));

                    // need to use || if IN
                    if (mathematicalOperator.DisplayName.IndexOf("In") > -1)
                    {
                        // A DisplayName containing In (case-sensitive) means the value is a JSON
                        // string array of integers, and each item becomes its own expression.
                        List<string> inValues = JsonConvert.DeserializeObject<List<string>>(filter.Value);

                        var logicalOperator = "OR";
                        // If the display name also contains Not, the expressions are joined with
                        // AND instead of OR.
                        if (mathematicalOperator.DisplayName.IndexOf("Not") > -1)
                        {
                            logicalOperator = "AND";
                        }

                        // Example: value ["3","-5"] gives (t(3,2047) OR t(5,5)), where t is the
                        // template filled through SetOperatorBitmaskAndValue. An empty array makes
                        // Aggregate throw InvalidOperationException.
                        sql += string.Format("({0})", inValues.Select(v => SetOperatorBitmaskAndValue(opratorExpression, v)).Aggregate((v, next) => string.Format("{0} {1} {2}", v, logicalOperator, next)));
                    }
                    else
                    {
                        // For a single value, int.Parse inside SetOperatorBitmaskAndValue throws
                        // FormatException on non-integer text.
                        sql += SetOperatorBitmaskAndValue(opratorExpression, filter.Value);
                    }
                }
                else if (mathematicalOperator.Operator.IndexOf("BETWEEN") > -1)
                {
                    // Value will meet this pattern: "{StartDate} - {EndDate}"
                    string[] values = filter.Value.Split(new string[] { " - " }, StringSplitOptions.None);
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        sql += " ";
                    }

                    DateTimeOffset filterDateTimeOffset = DateTimeOffset.Parse(values[0]);
                    // Here the start and end are wrapped in quotes. A NULL column falls back to
                    // the start date minus one day, which lies outside the range.
                    sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "2"), string.Format("'{0}'", MakeStringSafeForTSql(values[0])), string.Format("'{0}'", MakeStringSafeForTSql(values[1])), string.Format("ISNULL({0}, '{1}')", FormatEventField(eventDetail.Name), MakeStringSafeForTSql(filterDateTimeOffset.AddDays(-1).ToString())));
                }
                else if (mathematicalOperator.Operator.IndexOf("{FIELD}") > -1)
                {
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        sql += " ";
                    }

                    if (mathematicalOperator.Operator.IndexOf(" IN (") > -1)
                    {
                        if (eventDetailDataType == KnownSearchFieldDataTypes.INT || eventDetailDataType == KnownSearchFieldDataTypes.BIG_INT || eventDetailDataType == KnownSearchFieldDataTypes.NUMERIC || eventDetailDataType == KnownSearchFieldDataTypes.FLOAT)
                        {
                            // {0} gets the comma-joined IN list and {1} the bare [E] column. Event
                            // details get no NULL substitute, so NULL columns drop out under SQL
                            // comparison rules.
                            sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, false), FormatEventField(eventDetail.Name));
                        }
                        else
                        {
                            sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, true), FormatEventField(eventDetail.Name));
                        }
                    }
                    else if (mathematicalOperator.Operator.IndexOf("IS NULL") > -1 || mathematicalOperator.Operator.IndexOf("IS NOT NULL") > -1)
                    {
                        // IS NULL templates take the [E] column as {0}.
                        sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "0"), FormatEventField(eventDetail.Name));
                    }
                    else
                    {
                        // A null value is written as empty text. Otherwise it passes through
                        // MakeStringSafeForTSql without added quotes, and the column fills {1}.
                        sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), filter.Value == null ? null : MakeStringSafeForTSql(filter.Value), FormatEventField(eventDetail.Name));
                    }
                }
                else if (mathematicalOperator.Operator.IndexOf("{0}") > -1)
                {
                    // {field} LIKE '%{0}%'
                    // LIKE operators require modified first parameter.
                    string likeClauseSuffix = "";
                    string likeWhereCauseParameters;
                    // Escaping matches the search-field LIKE branch: numeric details skip it, and
                    // other types escape %, _ and [ and add ESCAPE '\' only when one of them is
                    // present.
                    if (eventDetailDataType == KnownSearchFieldDataTypes.INT || eventDetailDataType == KnownSearchFieldDataTypes.BIG_INT || eventDetailDataType == KnownSearchFieldDataTypes.NUMERIC || eventDetailDataType == KnownSearchFieldDataTypes.FLOAT)
                    {
                        likeWhereCauseParameters = FormatInValues(mathematicalOperator.Operator, filter.Value, false);
                    }
                    else
                    {
                        // ADDING AN ESCAPE SEQUENCE FOR THIS LIKE CLAUSE
                        likeWhereCauseParameters = FormatInValues(mathematicalOperator.Operator, filter.Value, true);
                        if (likeWhereCauseParameters.Contains("%") || likeWhereCauseParameters.Contains("_") || likeWhereCauseParameters.Contains("["))
                        {
                            likeClauseSuffix = " ESCAPE '\\'";
                            likeWhereCauseParameters = likeWhereCauseParameters.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
                        }
                    }

                    string likeClause = string.Format(mathematicalOperator.Operator, likeWhereCauseParameters);
                    // The clause and the optional ESCAPE suffix follow the [E] column directly.
                    sql += string.Format(" {0}{1}{2}", FormatEventField(eventDetail.Name), likeClause, likeClauseSuffix);
                }
                else if (eventDetailDataType == KnownSearchFieldDataTypes.INT || eventDetailDataType == KnownSearchFieldDataTypes.BIG_INT || eventDetailDataType == KnownSearchFieldDataTypes.NUMERIC || eventDetailDataType == KnownSearchFieldDataTypes.FLOAT)
                {
                    // Numeric event details compare against the unquoted, number-checked value.
                    // For example, a detail named X with operator ' >= ' and value 3 gives [E].[X]
                    // >= 3.
                    sql += string.Format(" {0}{1}{2}", FormatEventField(eventDetail.Name), mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                }
                else
                {
                    // Default action, expect Value from SFV to be a string
                    sql += string.Format(" {0}{1}'{2}'", FormatEventField(eventDetail.Name), mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, true));
                }

                // Return the sql we've crafted
                finalResult = sql;
            }
            else
            {
                // EventCommentId.Value throws if the id is null. The Name of the returned object
                // is changed below while the SQL is built and set back before returning.
                EventComment eventComment = this._eventCommentsContext.SelectById(filter.EventCommentId.Value);
                MathematicalOperator mathematicalOperator = this._mathematicalOperators.Single(mo => mo.MathematicalOperatorId == filter.MathematicalOperatorId);

                bool hasTextLatest = false;
                // The comparison is exact and case-sensitive. TextLatest is queried as the Text
                // column and then narrowed to the newest comment by the condition appended at the
                // end.
                if (eventComment.Name == "TextLatest")
                {
                    // This is a time hack, switching TextLatest to Text.  This will cause us to query the Comments table, typically we would use a join
                    // This course of action will have to be revisited in the future, specifically when we have custom data in FlowSearchResult tables For groupBy
                    // We would join the same data query two slightly different ways.
                    eventComment.Name = "Text";
                    hasTextLatest = true;
                }

                string sql = string.Empty;
                KnownSearchFieldDataTypes dataType = eventComment.GetKnownSearchFieldDataType();
                // Branch order and placeholder numbering match the event-detail branch; only the
                // column differs, written as [EC].[Name] by FormatEventCommentField.
                if (mathematicalOperator.Operator.IndexOf("BETWEEN") > -1)
                {
                    // Value will meet this pattern: "{StartDate} - {EndDate}"
                    string[] values = filter.Value.Split(new string[] { " - " }, StringSplitOptions.None);
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        sql += " ";
                    }

                    DateTimeOffset filterDateTimeOffset = DateTimeOffset.Parse(values[0]);
                    // Start and end are quoted, and a NULL column falls back to the start date
                    // minus one day.
                    sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "2"), string.Format("'{0}'", MakeStringSafeForTSql(values[0])), string.Format("'{0}'", MakeStringSafeForTSql(values[1])), string.Format("ISNULL({0}, '{1}')", FormatEventCommentField(eventComment.Name), MakeStringSafeForTSql(filterDateTimeOffset.AddDays(-1).ToString())));
                }
                else if (mathematicalOperator.Operator.IndexOf("{FIELD}") > -1)
                {
                    if (!mathematicalOperator.Operator.StartsWith(" "))
                    {
                        sql += " ";
                    }

                    if (mathematicalOperator.Operator.IndexOf(" IN (") > -1)
                    {
                        if (dataType == KnownSearchFieldDataTypes.INT || dataType == KnownSearchFieldDataTypes.BIG_INT || dataType == KnownSearchFieldDataTypes.NUMERIC || dataType == KnownSearchFieldDataTypes.FLOAT)
                        {
                            sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, false), FormatEventCommentField(eventComment.Name));
                        }
                        else
                        {
                            sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), FormatInValues(mathematicalOperator.Operator, filter.Value, true), FormatEventCommentField(eventComment.Name));
                        }
                    }
                    else if (mathematicalOperator.Operator.IndexOf("IS NULL") > -1 || mathematicalOperator.Operator.IndexOf("IS NOT NULL") > -1)
                    {
                        sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "0"), FormatEventCommentField(eventComment.Name));
                    }
                    else
                    {
                        sql += string.Format(mathematicalOperator.Operator.Replace("FIELD", "1"), filter.Value == null ? null : MakeStringSafeForTSql(filter.Value), FormatEventCommentField(eventComment.Name));
                    }
                }
                else if (mathematicalOperator.Operator.IndexOf("{0}") > -1)
                {
                    // {field} LIKE '%{0}%'
                    // LIKE operators require modified first parameter.
                    string likeClauseSuffix = "";
                    string likeWhereCauseParameters;
                    // These follow the same numeric and escape rules as the other LIKE branches.
                    if (dataType == KnownSearchFieldDataTypes.INT || dataType == KnownSearchFieldDataTypes.BIG_INT || dataType == KnownSearchFieldDataTypes.NUMERIC || dataType == KnownSearchFieldDataTypes.FLOAT)
                    {
                        likeWhereCauseParameters = FormatInValues(mathematicalOperator.Operator, filter.Value, false);
                    }
                    else
                    {
                        // ADDING AN ESCAPE SEQUENCE FOR THIS LIKE CLAUSE
                        likeWhereCauseParameters = FormatInValues(mathematicalOperator.Operator, filter.Value, true);
                        if (likeWhereCauseParameters.Contains("%") || likeWhereCauseParameters.Contains("_") || likeWhereCauseParameters.Contains("["))
                        {
                            likeClauseSuffix = " ESCAPE '\\'";
                            likeWhereCauseParameters = likeWhereCauseParameters.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
                        }
                    }

                    string likeClause = string.Format(mathematicalOperator.Operator, likeWhereCauseParameters);
                    sql += string.Format(" {0}{1}{2}", FormatEventCommentField(eventComment.Name), likeClause, likeClauseSuffix);
                }
                else if (dataType == KnownSearchFieldDataTypes.INT || dataType == KnownSearchFieldDataTypes.BIG_INT || dataType == KnownSearchFieldDataTypes.NUMERIC || dataType == KnownSearchFieldDataTypes.FLOAT)
                {
                    // Numeric comment columns compare with the unquoted, number-checked value.
                    // Other types fall to the quoted comparison below.
                    sql += string.Format(" {0}{1}{2}", FormatEventCommentField(eventComment.Name), mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, false));
                }
                else
                {
                    // Default action, expect Value from SFV to be a string
                    sql += string.Format(" {0}{1}'{2}'", FormatEventCommentField(eventComment.Name), mathematicalOperator.Operator, FormatInValues(mathematicalOperator.Operator, filter.Value, true));
                }

                // Return the sql we've crafted
                if (hasTextLatest)
                {
                    // The name on the looked-up object is restored before the subquery is
                    // appended.
                    eventComment.Name = "TextLatest";
                    // The extra condition keeps only the row whose CommentId belongs to the most
                    // recently Created comment of the same event, read from this log database's
                    // Comments table under the alias EC2. Example: comments 7 and 9 on one event,
                    // with 9 created last, leave only the row for 9.
                    sql += string.Format(" and CommentId=(SELECT TOP 1 [EC2].[CommentId] FROM {0} WHERE ([EC2].[EventId]=[EC].EventId) ORDER BY [EC2].[Created] Desc)", FormatLogDatabaseString(logDatabase, "[Comments] AS [EC2]"));
                }

                finalResult = sql;
            }

            // Most branches start the fragment with a space, so FiltersRecursive and
            // FilterRecursive can join fragments directly after an operator.
            return finalResult;
        }

        /// <summary>
        /// Builds a CTE named EventComments that follows an earlier CTE, hence the leading comma.
        /// Each log database contributes a SELECT of its comments, limited to events in
        /// [UniqueEventIds] for that database, and UNION combines them while dropping duplicate
        /// rows. ROW_NUMBER numbers each event's comments from newest (1) to oldest in
        /// EventCommentNumber.
        /// </summary>
        internal string GetWithCommentsToDisplay(List<LogDatabase> logDatabases, List<EventComment> eventComments)
        {
            // A null or empty comment list selects the placeholder CTE at the end.
            if (eventComments != null && eventComments.Count > 0)
            {
                int count = 0;
                string eventCommentWith = string.Empty;
                foreach (LogDatabase logDatabase in logDatabases)
                {
                    string fromClause = string.Format(
                        "SELECT EC.[CommentId], EC.[EventId], EC.[Text], EC.[CreatedBy], EC.[Created], ROW_NUMBER() OVER ( PARTITION BY EC.[EventId] ORDER BY EC.[Created] DESC ) AS [EventCommentNumber] FROM {0} JOIN [UniqueEventIds] AS [EUID] ON [EUID].[LogDatabaseId] = {1} AND [EUID].[EventId] = EC.[EventId]",
                        this.FormatLogDatabaseString(logDatabase, "[Comments] AS [EC]"),
                        logDatabase.LogDatabaseId);

                    // The first SELECT is written alone and each later one is appended after
                    // UNION; three databases give (A), then UNION (B), then UNION (C), separated
                    // by line breaks.
                    if (count == 0)
                    {
                        eventCommentWith = string.Format("({0})\r\n", fromClause);
                    }
                    else
                    {
                        eventCommentWith = string.Format("{0}UNION\r\n({1})", eventCommentWith, fromClause);
                    }

                    count++;
                }

                return string.Format(", [EventComments] AS ({0})", eventCommentWith);
            }

            // The placeholder has one all-NULL row with the same column names, so later references
            // to [EventComments] still resolve when no comment is requested.
            return ", [EventComments] AS (SELECT NULL AS [CommentId], NULL AS [EventId], NULL AS [Text], NULL AS [CreatedBy], NULL AS [Created], NULL AS [EventCommentNumber])";
        }

        /// <summary>
        /// Fills a template's {0} and {1} from one integer. A positive value keeps its number and
        /// is paired with 2047; zero or a negative value is negated and used for both. Examples: 5
        /// gives (5, 2047), -4 gives (4, 4) and 0 gives (0, 0).
        /// </summary>
        private static string SetOperatorBitmaskAndValue(string opratorExpression, string inValue)
        {
            int bitmaskValue;
            int operatorValue = int.Parse(inValue);

            if (operatorValue > 0)
            {
                bitmaskValue = 2047;
            }
            else
            {
                operatorValue = -operatorValue;
                bitmaskValue = operatorValue;
            }

            return string.Format(opratorExpression, operatorValue, bitmaskValue);
        }

        /// <summary>
        /// Returns an AND clause that drops rows whose group-by column is NULL. It uses the same
        /// column names as ConvertToDataType: SFVn for search fields, [EC] for comments and [E] for
        /// every other type.
        /// </summary>
        internal string ExcludeNullValues(SearchGroupBy groupBy)
        {
            if (groupBy.Type == FilterType.SearchField)
            {
                // This uses the SFVn alias, so the field must be joined by JoinSearchFields, which
                // includes group-by search field ids.
                return string.Format(" AND [SFV{0}].[Value] IS NOT NULL", groupBy.Id);
            }

            if (groupBy.Type == FilterType.EventComment)
            {
                // TextLatest maps to Text, the same column CreateSQLFromFilter and
                // ConvertToDataType use.
                string eventCommentName = this._eventCommentsContext.SelectById(groupBy.Id).Name;
                if (eventCommentName == "TextLatest")
                {
                    eventCommentName = "Text";
                }

                return string.Format(" AND {0} IS NOT NULL", FormatEventCommentField(eventCommentName));
            }

            // Any other type is looked up as an event detail id.
            EventDetail eventDetail = this._eventDetailsContext.SelectById(groupBy.Id);
            return string.Format(" AND {0} IS NOT NULL", FormatEventField(eventDetail.Name));
        }

        /// <summary>
        /// The name comes from the event detail or comment definition and is written between
        /// brackets as it stands.
        /// </summary>
        private string FormatEventField(string name)
        {
            return string.Format("[E].[{0}]", name);
        }

        private string FormatEventCommentField(string name)
        {
            return string.Format("[EC].[{0}]", name);
        }

        /// <summary>
        /// Formats a filter value for an operator template. For IN templates the value is a JSON
        /// string array whose items are quoted after MakeStringSafeForTSql, or number-checked, then
        /// comma-joined: ["a","b"] gives 'a','b' and ["1","2"] gives 1,2. For other templates a
        /// single value is returned without quotes, and quoting is left to the caller.
        /// </summary>
        private string FormatInValues(string mathematicalOperator, string value, bool isStringValue)
        {
            if (mathematicalOperator.IndexOf(" IN (") > -1)
            {
                var inValues = JsonConvert.DeserializeObject<List<string>>(value);
                if (isStringValue)
                {
                    inValues = inValues.Select(v => string.Format("'{0}'", MakeStringSafeForTSql(v))).ToList();
                }
                else
                {
                    inValues = inValues.Select(v => EnsureNumericValue(v)).ToList();
                }

                // Aggregate throws InvalidOperationException for an empty array and returns a
                // single item unchanged.
                return inValues.Aggregate((v, next) => string.Format("{0},{1}", v, next));
            }

            return isStringValue ? MakeStringSafeForTSql(value) : EnsureNumericValue(value);
        }

        /// <summary>
        /// Ensures that a value written unquoted into SQL is a number.
        /// </summary>
        private static string EnsureNumericValue(string value)
        {
            // Null or empty text passes unchanged; any other text must parse as an
            // invariant-culture double. For example, 1.5 and 1e3 pass, while 1,5 or 5; throw
            // FormatException. The original text is returned, not a reformatted number.
            double number;
            if (!string.IsNullOrEmpty(value) && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new FormatException("A numeric filter value was expected.");
            }

            return value;
        }

        /// <summary>
        /// wrap case to null just in case no results back from search field.
        /// Show results is clicked, NULL values wont be returned.
        /// </summary>
        private string SfvValueNullReplace(string @operator, SearchField searchField, string value)
        {
            // This default is kept when the filter value does not parse for a numeric type.
            string sqlNullValue = "0";
            // The offset is added to the filter value so the substitute fails the comparison: -1
            // for > and >=, +1 for <, <=, = and IN, and 0 for <> and NOT IN.
            long operatorValue = 0;
            // The tests run in this order because longer operators contain shorter ones: >= and <=
            // must come before =, > and <, and <> before > and <. Example: operator >= with INT
            // value 10 yields 9, and 9 >= 10 is false.
            if (@operator.IndexOf(">=") > -1)
            {
                operatorValue = -1;
            }
            else if (@operator.IndexOf("<=") > -1)
            {
                operatorValue = 1;
            }
            else if (@operator.IndexOf("<>") > -1)
            {
                operatorValue = 0;
            }
            else if (@operator.IndexOf("=") > -1)
            {
                operatorValue = 1;
            }
            else if (@operator.IndexOf(">") > -1)
            {
                operatorValue = -1;
            }
            else if (@operator.IndexOf("<") > -1)
            {
                operatorValue = 1;
            }
            else if (@operator.IndexOf(" NOT IN (") > -1)
            {
                // NOT IN reuses the first listed value, which is in the list, so NOT IN is false
                // for the substitute. It is tested before IN because ' NOT IN (' contains ' IN ('.
                // An empty list gives empty text, which leaves each type's fallback.
                value = JsonConvert.DeserializeObject<List<string>>(value).FirstOrDefault() ?? string.Empty;
                operatorValue = 0;
            }
            else if (@operator.IndexOf(" IN (") > -1)
            {
                // The largest numeric listed value feeds the substitute, so adding one leaves the list.
                value = JsonConvert.DeserializeObject<List<string>>(value).OrderByDescending(v => { double d; return double.TryParse(v, out d) ? d : double.MinValue; }).FirstOrDefault() ?? string.Empty;
                // Example: ["3","10","x"] picks 10, so an INT field gets 11; x sorts last because
                // it does not parse.
                operatorValue = 1;
            }

            // Each type parses the chosen value and applies the offset. Numeric results are
            // unquoted, while date and GUID results are quoted.
            KnownSearchFieldDataTypes searchFieldDataType = searchField.GetKnownSearchFieldDataType();

            // in  T-SQL when a NULL is compared against a value, the NULL results in the expression being false.
            // the solution to issue is to check the search field value and if it is NULL modify on a "case by case" basis.
            if (searchFieldDataType == KnownSearchFieldDataTypes.INT)
            {
                int tempIntValue;
                if (int.TryParse(value, out tempIntValue))
                {
                    sqlNullValue = (tempIntValue + (int)operatorValue).ToString();
                }
            }
            else if (searchFieldDataType == KnownSearchFieldDataTypes.BIG_INT)
            {
                long tempIntValue;
                if (long.TryParse(value, out tempIntValue))
                {
                    sqlNullValue = (tempIntValue + operatorValue).ToString();
                }
            }
            else if (searchFieldDataType == KnownSearchFieldDataTypes.NUMERIC)
            {
                float tempFloatValue;
                if (float.TryParse(value, out tempFloatValue))
                {
                    sqlNullValue = (tempFloatValue + operatorValue).ToString();
                }
            }
            else if (searchFieldDataType == KnownSearchFieldDataTypes.FLOAT)
            {
                double tempDoubleValue;
                if (double.TryParse(value, out tempDoubleValue))
                {
                    sqlNullValue = (tempDoubleValue + operatorValue).ToString();
                }
            }
            else if (searchFieldDataType == KnownSearchFieldDataTypes.DATE_TIME_OFFSET)
            {
                DateTimeOffset tempDateTimeOffsetValue;
                if (DateTimeOffset.TryParse(value, out tempDateTimeOffsetValue))
                {
                    if (operatorValue != 0)
                    {
                        // Dates move by whole days: > and >= use the day before, and <, <=, = and
                        // IN the day after. The result is written with DateTimeOffset.ToString()
                        // in the current culture.
                        sqlNullValue = tempDateTimeOffsetValue.AddDays(operatorValue).ToString();
                    }
                    else
                    {
                        sqlNullValue = value;
                    }
                }
                else
                {
                    // This should be rare but would happen just in case were dealing with an invalid datetimeoffset.
                    sqlNullValue = "1990-01-01T00:00:00Z";
                }

                sqlNullValue = string.Format("'{0}'", sqlNullValue);
            }
            else if (searchFieldDataType == KnownSearchFieldDataTypes.GUID)
            {
                Guid tempGuidValue;
                if (Guid.TryParse(value, out tempGuidValue))
                {
                    // A GUID cannot be shifted like a number. A nonzero offset picks whichever of
                    // the two fixed GUIDs differs from the filter value, and a zero offset (<> or
                    // NOT IN) reuses the value.
                    if (operatorValue == 0)
                    {
                        sqlNullValue = value;
                    }
                    else
                    {
                        sqlNullValue = tempGuidValue != Guid.Empty ? "00000000-0000-0000-0000-000000000000" : "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
                    }
                }
                else
                {
                    sqlNullValue = "00000000-0000-0000-0000-000000000000";
                }

                sqlNullValue = string.Format("'{0}'", sqlNullValue);
            }
            else
            {
                // Types without a rule, NVARCHAR among them, throw NotImplementedException, so
                // only search fields of the types above can be passed here.
                throw new NotImplementedException(string.Format("MISSING NULL check for {0}", searchFieldDataType));
            }

            // Example: search field 12 of type INT, operator = and value 7 give
            // ISNULL(SFV12.[Value], 8).
            return string.Format("ISNULL(SFV{0}.[Value], {1})", searchField.SearchFieldId.Value, sqlNullValue);
        }

        /// <summary>
        /// For this portion of the 'swiss cheese' overall complete to-sql method we are building the entire 'where cause' bounding all filters provided in the
        /// search parameters.  'Filters' are comma seperated from each other and are expected to be of the LogicalOperatorId AND (i.e. max(csf.DataFrom, csf1.DataFrom) + '>' = '13000')
        /// </summary>
        internal string AddWhereCauseFilters(SearchParameters searchParameters, LogDatabase logDatabase)
        {
            // The returned text starts with a line break and AND, so it must follow an existing
            // WHERE condition. When no group yields SQL, nothing is added.
            string wherecauseFilters = FiltersRecursive(searchParameters.FilterGroups, logDatabase);
            if (!string.IsNullOrWhiteSpace(wherecauseFilters))
            {
                return string.Format("\r\nAND ({0})", wherecauseFilters);
            }

            return string.Empty;
        }

        /// <summary>
        /// This is responsible of outputing a list of 'Left Joins' to the SearchFields used in filters and group by.  Returns nothing if
        /// there are no such search fields.  The end result will look something like the following:\r\nLEFT JOIN {0} ON [SFV{1}].[SearchFieldId]={1} AND [E].[EventId] = [SFV{1}].[EventId]
        /// </summary>
        internal string JoinSearchFields(LogDatabase logDatabase, SearchParameters searchParameters)
        {
            StringBuilder sb = new StringBuilder();

            // Ids come from filters at every nesting level plus group-by search fields. The
            // HashSet keeps one LEFT JOIN per id, so each SFVn alias is defined once.
            HashSet<int> searchFieldIds = this.SearchFieldRecursive(searchParameters.FilterGroups);
            if (searchParameters.GroupBy != null)
            {
                foreach (SearchGroupBy groupBy in searchParameters.GroupBy)
                {
                    if (groupBy.Type == FilterType.SearchField)
                    {
                        searchFieldIds.Add(groupBy.Id);
                    }
                }
            }

            foreach (int searchFieldId in searchFieldIds)
            {
                // A LEFT JOIN keeps events that have no value for the field; their SFVn.[Value] is
                // NULL, which the ISNULL substitutes in the filters handle. The table text comes
                // from FormatLogDatabaseString, and id 4 gives the alias [SFV4] matched on
                // SearchFieldId=4 and EventId.
                sb.Append(string.Format("\r\nLEFT JOIN {0} ON [SFV{1}].[SearchFieldId]={1} AND [E].[EventId] = [SFV{1}].[EventId]", GetIMLogDatabase_SearchFieldValues(logDatabase, searchFieldId), searchFieldId));
            }

            return sb.ToString();
        }

        internal string JoinEventComment(LogDatabase logDatabase, SearchParameters searchParameters)
        {
            StringBuilder sb = new StringBuilder();

            // Any comment filter at any depth, or any comment group-by, adds one LEFT JOIN of the
            // Comments table as [EC]. Otherwise nothing is added, and no [EC] column may be
            // referenced.
            bool eventCommentFilters = this.EventCommentRecursive(searchParameters.FilterGroups);
            if (searchParameters.GroupBy != null)
            {
                foreach (SearchGroupBy groupBy in searchParameters.GroupBy)
                {
                    if (groupBy.Type == FilterType.EventComment)
                    {
                        eventCommentFilters = true;
                    }
                }
            }

            if (eventCommentFilters)
            {
                // This LEFT JOIN yields one row per comment for events with several comments and a
                // single NULL-comment row for events without any.
                sb.Append(string.Format("\r\nLEFT JOIN {0} ON [E].[EventId] = [EC].[EventId]", GetLogDatabase_EventComments(logDatabase)));
            }

            return sb.ToString();
        }

        /// <summary>
        /// A depth-first search that returns true at the first comment filter in a group or any
        /// nested group; null lists count as empty.
        /// </summary>
        private bool EventCommentRecursive(List<FilterGroup> filterGroups)
        {
            if (filterGroups != null)
            {
                foreach (FilterGroup filterGroup in filterGroups)
                {
                    if (filterGroup.Filters != null)
                    {
                        foreach (Filter filter in filterGroup.Filters)
                        {
                            if (filter.FilterType == FilterType.EventComment)
                            {
                                return true;
                            }
                        }
                    }

                    if (filterGroup.FilterGroups != null)
                    {
                        if (this.EventCommentRecursive(filterGroup.FilterGroups))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private string GetIMLogDatabase_SearchFieldValues(LogDatabase logDatabase, int searchFieldId)
        {
            // The alias SFV{id} matches the column names written by CreateSQLFromFilter,
            // ExcludeNullValues and ConvertToDataType.
            return this.FormatLogDatabaseString(logDatabase, string.Format("[SearchFieldValues] AS [SFV{0}]", searchFieldId));
        }

        /// <summary>
        /// Supplies the [E] alias that every event-detail column refers to.
        /// </summary>
        internal string GetLogDatabase_Events(LogDatabase logDatabase)
        {
            return this.FormatLogDatabaseString(logDatabase, "[Events] AS [E]");
        }

        internal string GetLogDatabase_EventComments(LogDatabase logDatabase)
        {
            return this.FormatLogDatabaseString(logDatabase, "[Comments] AS [EC]");
        }

        /// <summary>
        /// Builds a CTE named SearchValues that holds every value of the requested search fields
        /// for events in [UniqueEventIds], with one SELECT per log database joined by UNION.
        /// ROW_NUMBER restarts for each event and search field and orders by value (cast when all
        /// fields share a type), so SearchValueNumber 1 is the lowest value.
        /// </summary>
        internal string GetWithSearchValuesToDisplay(List<LogDatabase> logDatabases, List<SearchField> searchFields)
        {
            if (searchFields.Count > 0)
            {
                int count = 0;
                string searchValueWith = string.Empty;
                foreach (LogDatabase logDatabase in logDatabases)
                {
                    string fromClause = string.Format(
                        "SELECT SFV.*, ROW_NUMBER() OVER (PARTITION BY SFV.[EventId], SFV.[SearchFieldId] ORDER BY SFV.[SearchFieldId], {0} ASC) AS [SearchValueNumber] FROM {1} JOIN [UniqueEventIds] AS [EUID] ON [EUID].[LogDatabaseId] = {2} AND [EUID].[EventId] = SFV.[EventId] AND SFV.[SearchFieldId] IN ({3})",
                        this.CastAndCreateCase(searchFields),
                        this.FormatLogDatabaseString(logDatabase, string.Format("[SearchFieldValues] AS [SFV]")),
                        logDatabase.LogDatabaseId,
                        searchFields.OrderByDescending(sf => sf.SearchFieldId).Select(tc => tc.SearchFieldId.ToString()).Aggregate((sf, next) => string.Format("{0},{1}", next, sf)));

                    if (count == 0)
                    {
                        searchValueWith = string.Format("({0})\r\n", fromClause);
                    }
                    else
                    {
                        searchValueWith = string.Format("{0}UNION\r\n({1})", searchValueWith, fromClause);
                    }

                    count++;
                }

                return string.Format(", [SearchValues] AS ({0})", searchValueWith);
            }

            // The placeholder has one row with the named columns set to NULL, so references to
            // [SearchValues] still resolve when no field is requested.
            return ", [SearchValues] AS (SELECT NULL AS [SearchFieldValueId], NULL AS [EventId], NULL AS [SearchFieldId], NULL AS [Value], NULL AS [SearchValueNumber])";
        }

        /// <summary>
        /// Returns the ORDER BY expression for the ROW_NUMBER above. When every field shares one
        /// known type, the value is converted with ConvertSfvToDataType, so all INT gives
        /// CONVERT(INT, SFV.[Value]). Mixed types sort the raw text, because one cast cannot fit
        /// them all.
        /// </summary>
        private string CastAndCreateCase(List<SearchField> searchFields)
        {
            var searchFieldsGrouped = searchFields.GroupBy(sf => sf.GetKnownSearchFieldDataType());
            if (searchFieldsGrouped.Count() == 1)
            {
                var dataTypeGroup = searchFieldsGrouped.First();
                return this.ConvertSfvToDataType(dataTypeGroup.Key, "SFV");
            }

            // I would like to perform this CAST at the SearchField level and then perform a (CAST(COALESCE(SFV1.Value, SFV2.Value) as int)), but, sql doesnt support things not in the where clauses
            // so we fall back to qualification of a where clause and then the mathmatical operator or relational operator inside our codebase.
            return "SFV.[Value]";
        }

        /// <summary>
        /// Collects search field ids from filters at every nesting level. Duplicates merge because
        /// each level returns a HashSet.
        /// </summary>
        private HashSet<int> SearchFieldRecursive(List<FilterGroup> filterGroups)
        {
            HashSet<int> searchFields = new HashSet<int>();

            if (filterGroups != null)
            {
                foreach (FilterGroup filterGroup in filterGroups)
                {
                    if (filterGroup.Filters != null)
                    {
                        foreach (Filter filter in filterGroup.Filters)
                        {
                            if (filter.FilterType == FilterType.SearchField)
                            {
                                searchFields.Add(filter.SearchFieldId.Value);
                            }
                        }
                    }

                    if (filterGroup.FilterGroups != null)
                    {
                        var searchFieldSubGroup = this.SearchFieldRecursive(filterGroup.FilterGroups);
                        foreach (int sfId in searchFieldSubGroup)
                        {
                            searchFields.Add(sfId);
                        }
                    }
                }
            }

            return searchFields;
        }

        /// <summary>
        /// Accepts a list of filter groups and embeds them all together.
        /// the logical operator between each filter will be the same logical operator.
        /// The logical operator between each filter group is the same logical operator
        /// for each filter group.
        /// (fg AND fg) (fg1 AND fg1) (fg2 AND fg2)
        /// 
        /// within the filter groupings using same logical operator to embed the filters
        /// A1 AND A2 AND A3 OR A4 AND A5
        /// </summary>
        /// <returns>SQL string to embed Filtering within search</returns>
        private string FiltersRecursive(List<FilterGroup> filterGroups, LogDatabase logDatabase)
        {
            string result = string.Empty;
            var filterResults = new List<OrderSqlLogicalOperator>();

            if (filterGroups != null)
            {
                // Top-level groups are handled in DisplayOrder. Each group's items from
                // FilterRecursive are sorted by Order and joined, with each item's LogicalOperator
                // written before it and the first item's operator ignored.
                foreach (FilterGroup filterGroup in filterGroups.OrderBy(fg => fg.DisplayOrder))
                {
                    var rr = FilterRecursive(filterGroup, logDatabase).OrderBy(r => r.Order).ToList();
                    // Groups that produce no items are skipped, so no empty parentheses appear.
                    if (rr.Count > 0)
                    {
                        var sb = new StringBuilder();
                        for (int i = 0; i < rr.Count; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(string.Format(" {0} ", rr[i].LogicalOperator));
                            }

                            sb.AppendFormat("{0}", rr[i].Sql);
                        }

                        filterResults.Add(
                        new OrderSqlLogicalOperator()
                        {
                            Order = filterGroup.DisplayOrder,
                            LogicalOperator = filterGroup.LogicalOperatorId == 1 ? "AND" : "OR",
                            Sql = sb.ToString()
                        });
                    }
                }
            }

            if (filterResults.Count > 0)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < filterResults.Count; i++)
                {
                    if (i > 0)
                    {
                        // A group's operator joins it to the group before it, so the first group's
                        // operator is never written. Example: groups G1 and G2 (OR) give (G1) OR
                        // (G2).
                        sb.Append(string.Format(" {0} ", filterResults[i].LogicalOperator));
                    }

                    sb.AppendFormat("({0})", filterResults[i].Sql);
                }

                result = sb.ToString();
            }

            return result;
        }

        private List<OrderSqlLogicalOperator> FilterRecursive(FilterGroup filterGroup, LogDatabase logDatabase)
        {
            // Returns one entry per direct filter plus one per non-empty subgroup, each carrying
            // its DisplayOrder so the caller sorts filters and subgroups together.
            List<OrderSqlLogicalOperator> results = new List<OrderSqlLogicalOperator>();

            if (filterGroup.Filters != null)
            {
                foreach (Filter filter in filterGroup.Filters)
                {
                    // Each filter becomes one fragment from CreateSQLFromFilter, and its own
                    // operator decides how it joins the item before it.
                    results.Add(new OrderSqlLogicalOperator()
                    {
                        Order = filter.DisplayOrder,
                        Sql = this.CreateSQLFromFilter(filter, logDatabase),
                        LogicalOperator = filter.LogicalOperatorId == 1 ? "AND" : "OR"
                    });
                }
            }

            if (filterGroup.FilterGroups != null)
            {
                foreach (FilterGroup fg in filterGroup.FilterGroups)
                {
                    // Each subgroup is flattened recursively into one entry: its items are sorted
                    // by Order, wrapped in parentheses and joined by each item's operator.
                    // Example: items a and b (OR) give (a) OR(b), with no space before the
                    // parenthesis.
                    var rr = FilterRecursive(fg, logDatabase).OrderBy(r => r.Order).ToList();
                    if (rr.Count > 0)
                    {
                        var sb = new StringBuilder();
                        for (int i = 0; i < rr.Count; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(string.Format(" {0}", rr[i].LogicalOperator));
                            }

                            sb.AppendFormat("({0})", rr[i].Sql);
                        }

                        results.Add(new OrderSqlLogicalOperator()
                        {
                            Order = fg.DisplayOrder,
                            Sql = sb.ToString(),
                            LogicalOperator = fg.LogicalOperatorId == 1 ? "AND" : "OR"
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns the column expression a group-by reads, using the same aliases as the joins: the
        /// SFVn value converted with groupBy.DataType, the [E] column, or the [EC] column with
        /// TextLatest read as Text. Any other type throws NotImplementedException.
        /// </summary>
        internal string ConvertToDataType(SearchGroupBy groupBy)
        {
            string result = "";
            if (groupBy.Type == FilterType.SearchField)
            {
                result = ConvertSfvToDataType(groupBy.DataType, string.Format("SFV{0}", groupBy.Id));
            }
            else if (groupBy.Type == FilterType.EventDetail)
            {
                EventDetail eventDetail = this._eventDetailsContext.SelectById(groupBy.Id);
                result = string.Format("[E].[{0}]", eventDetail.Name);
            }
            else if (groupBy.Type == FilterType.EventComment)
            {
                string eventCommentName = this._eventCommentsContext.SelectById(groupBy.Id).Name;
                if (eventCommentName == "TextLatest")
                {
                    eventCommentName = "Text";
                }

                result = string.Format("[EC].[{0}]", eventCommentName);
            }
            else
            {
                throw new NotImplementedException("No implementation for group by event data");
            }

            return result;
        }

        /// <summary>
        /// Maps a known data type to a CONVERT of the alias's Value column; NVARCHAR and unlisted
        /// types return the raw column. Example: INT with SFV4 gives CONVERT(INT, SFV4.[Value]).
        /// </summary>
        internal string ConvertSfvToDataType(KnownSearchFieldDataTypes dataType, string sfv)
        {
            string result = "";

            if (dataType == KnownSearchFieldDataTypes.NVARCHAR)
            {
                result = string.Format("{0}.[Value]", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.INT)
            {
                result = string.Format("CONVERT(INT, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.BIG_INT)
            {
                result = string.Format("CONVERT(BIGINT, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.NUMERIC)
            {
                result = string.Format("CONVERT(NUMERIC(18,2), {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.GUID)
            {
                result = string.Format("CONVERT(UNIQUEIDENTIFIER, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.FLOAT)
            {
                result = string.Format("CONVERT(FLOAT, {0}.[Value])", sfv);
            }
            else if (dataType == KnownSearchFieldDataTypes.DATE_TIME_OFFSET)
            {
                // Casting DATETIMEOFFET to (2) doesnt work with DATEDIFF defauting to 7 which will throw mismatch errors.
                result = string.Format("CONVERT(DATETIMEOFFSET(7), {0}.[Value])", sfv);
            }
            else
            {
                // Undefined, default to SearchField datatype
                result = string.Format("{0}.[Value]", sfv);
            }

            return result;
        }

        /// <summary>
        /// A sortable SQL fragment: Order is the DisplayOrder used for sorting and Sql is its text.
        /// </summary>
        private struct OrderSqlLogicalOperator
        {
            /// <summary>
            /// Gets or sets the order.
            /// </summary>
            public int Order { get; set; }

            /// <summary>
            /// Gets or sets the sql.
            /// </summary>
            public string Sql { get; set; }

            /// <summary>
            /// AND or OR, written before this fragment when it is not the first in its list.
            /// </summary>
            public string LogicalOperator { get; set; }
        }
    }
}
