/*
 * Operators for joining flow search conditions; the values start at 1, so the default 0 matches
 * neither.
 */
namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearch
{
    public enum FlowSearchLogicalOperator
    {
        AND = 1,
        OR = 2
    }
}
