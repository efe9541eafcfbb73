/*
 * None is 0, the value of an unset field; the named encodings take 1 to 6, and
 * MaxPredefinedConstant is 99.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum MessageEncodingType
    {
        None = 0,

        UTF8 = 1,

        UTF16 = 2,

        ASCII = 3,

        Windows1252 = 4,

        ISO8859_1 = 5,

        EBCDIC = 6,

        MaxPredefinedConstant = 99
    }
}
