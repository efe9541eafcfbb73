/*
 * Text is 1 and File is 2, so the default 0 matches no value type.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum CustomValueType
    {
        Text = 1,
        File = 2,
        MaxPredefinedConstant = 99
    }
}
