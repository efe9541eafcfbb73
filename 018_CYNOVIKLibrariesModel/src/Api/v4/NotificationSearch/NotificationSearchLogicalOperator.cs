/*
 * Operators for joining notification search conditions; they start at 1, so 0 matches neither.
 */
namespace CYNOVIK.Libraries.Model.Api.v4.NotificationSearch
{
    public enum NotificationSearchLogicalOperator
    {
        AND = 1,
        OR = 2
    }
}
