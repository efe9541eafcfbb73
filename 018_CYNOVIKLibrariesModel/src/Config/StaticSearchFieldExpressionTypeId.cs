/*
 * Only ContextKey, with value 1, is defined, so 0 matches no member.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum StaticSearchFieldExpressionTypeId
    {
        ContextKey = 1,
    }
}
