/*
 * A before-and-after pair of untyped values for one audited change, labeled by Type.
 */
namespace CYNOVIK.Libraries.Model.Transfigures
{
    public class AuditingItem
    {
        public string Type { get; set; }
        public object Before { get; set; }

        public object After { get; set; }

    }
}
