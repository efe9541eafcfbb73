/*
 * Byte-backed template kinds: XSLT is 0, the default, and Liquid is 1.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum StylesheetTemplateType : byte
    {
        XSLT = 0,

        Liquid = 1
    }
}
