/*
 * Lists the three outcomes an action reports; members take 0, 1 and 2 in the order declared.
 */
namespace CYNOVIK.Libraries.Model.Api.v1_0
{
    public enum ActionStatus
    {
        Saved,
        Deleted,
        Cloned
    }
}
