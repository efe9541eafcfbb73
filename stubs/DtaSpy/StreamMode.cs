// Stand-in for DtaSpy.StreamMode (the DtaSpy library is not served by any registry).
namespace DtaSpy
{
    /// <summary>
    /// Whether a BizTalkMessagePartStream unpacks stored bytes (Read) or packs new ones (Write).
    /// </summary>
    public enum StreamMode
    {
        Read,
        Write
    }
}
