// Part of the stand-in for XrmTooling's CrmServiceClient: runs a QueryExpression (criteria,
// nested filters, order, paging) over the records of the folder organization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    internal static class QueryRunner
    {
        /// <summary>
        /// The query's ColumnSet and LinkEntities are not applied, so each matching record comes
        /// back with all its attributes. The organization service returns only the requested
        /// columns and joins the linked entities.
        /// </summary>
        public static EntityCollection Run(List<Entity> entities, QueryExpression query)
        {
            IEnumerable<Entity> rows = entities.Where(e => Matches(e, query.Criteria));
            IOrderedEnumerable<Entity> ordered = null;
            foreach (OrderExpression order in query.Orders)
            {
                Func<Entity, object> key = e => Comparable(e.Attributes.Contains(order.AttributeName) ? e[order.AttributeName] : null);
                if (ordered == null)
                {
                    ordered = order.OrderType == OrderType.Ascending ? rows.OrderBy(key, Comparer<object>.Default) : rows.OrderByDescending(key, Comparer<object>.Default);
                }
                else
                {
                    ordered = order.OrderType == OrderType.Ascending ? ordered.ThenBy(key, Comparer<object>.Default) : ordered.ThenByDescending(key, Comparer<object>.Default);
                }
            }
            List<Entity> all = (ordered ?? rows).ToList();

            var result = new EntityCollection { EntityName = query.EntityName };
            int count = query.PageInfo != null && query.PageInfo.Count > 0 ? query.PageInfo.Count : 5000;
            int page = query.PageInfo != null && query.PageInfo.PageNumber > 0 ? query.PageInfo.PageNumber : 1;
            result.Entities.AddRange(all.Skip((page - 1) * count).Take(count));
            result.MoreRecords = all.Count > page * count;
            result.PagingCookie = result.MoreRecords ? string.Format("<cookie page=\"{0}\" />", page) : null;
            // This is set for every query here, whereas the organization service fills
            // TotalRecordCount only when PageInfo.ReturnTotalRecordCount is true and gives -1
            // otherwise.
            result.TotalRecordCount = all.Count;
            return result;
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            if (filter == null)
            {
                return true;
            }
            var results = filter.Conditions.Select(c => Matches(entity, c)).Concat(filter.Filters.Select(f => Matches(entity, f))).ToList();
            if (results.Count == 0)
            {
                return true;
            }
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Any(r => r);
        }

        private static bool Matches(Entity entity, ConditionExpression condition)
        {
            object value = Comparable(entity.Attributes.Contains(condition.AttributeName) ? entity[condition.AttributeName] : null);
            var values = condition.Values.Select(Comparable).ToList();
            switch (condition.Operator)
            {
                case ConditionOperator.Null: return value == null;
                case ConditionOperator.NotNull: return value != null;
                case ConditionOperator.Equal: return value != null && Compare(value, values[0]) == 0;
                case ConditionOperator.NotEqual: return value == null || Compare(value, values[0]) != 0;
                case ConditionOperator.In: return value != null && values.Any(v => Compare(value, v) == 0);
                case ConditionOperator.NotIn: return value == null || values.All(v => Compare(value, v) != 0);
                case ConditionOperator.GreaterThan: return value != null && Compare(value, values[0]) > 0;
                case ConditionOperator.GreaterEqual: return value != null && Compare(value, values[0]) >= 0;
                case ConditionOperator.LessThan: return value != null && Compare(value, values[0]) < 0;
                case ConditionOperator.LessEqual: return value != null && Compare(value, values[0]) <= 0;
                case ConditionOperator.Between: return value != null && Compare(value, values[0]) >= 0 && Compare(value, values[1]) <= 0;
                // Operators such as Like, or the date operators, throw here, though the
                // organization service evaluates them.
                default: throw new NotSupportedException("The stand-in organization does not evaluate " + condition.Operator);
            }
        }

        /// <summary>
        /// Option values compare by number, references by id, dates in UTC, the rest as given.
        /// </summary>
        private static object Comparable(object value)
        {
            switch (value)
            {
                case OptionSetValue option: return option.Value;
                case EntityReference reference: return reference.Id;
                case DateTime date: return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
                case DateTimeOffset offset: return offset.UtcDateTime;
                case Enum e: return Convert.ToInt32(e);
                default: return value;
            }
        }

        private static int Compare(object a, object b)
        {
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string) && !(a is DateTime) && !(b is DateTime) && !(a is bool))
            {
                return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            }
            if (a is Guid ga && b is string sb && Guid.TryParse(sb, out Guid gb))
            {
                return ga.CompareTo(gb);
            }
            return Comparer.Default.Compare(a, b);
        }
    }
}
