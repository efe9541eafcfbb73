/*
 * Attachment entry of an exported item, read by landscapeHelper.AddAttachments.
 */
namespace VALRITO.Velbenor.BIPtoIMConverter.Models.Config
{
    public class attachment
    {
        public string name { get; set; }
        public string type { get; set; }
        public string path { get; set; }
    }
}
