/*
 * Sort direction for flow search; ASC is 0, so an unset value sorts ascending.
 */
namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearch
{
    public enum FlowSearchSort
    {
        ASC = 0,
        DESC = 1,
    }
}
