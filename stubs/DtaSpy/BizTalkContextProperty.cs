// Stand-in for DtaSpy.BizTalkContextProperty (the DtaSpy library is not served by any registry).
namespace DtaSpy
{
    /// <summary>
    /// One message context property: its name, the namespace of its property schema and its value.
    /// </summary>
    public class BizTalkContextProperty
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public object Value { get; set; }
    }
}
