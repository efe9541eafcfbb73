/*
 * Defines fixed label strings for summary and attachment values, so every use shares one exact
 * spelling.
 */
namespace VALRITO.Velbenor.BIPtoIMConverter.Helpers
{
    public static class StaticNames
    {
        public const string Summary = "Summary";
        public const string Attachment = "Attachment";
        public const string AttachmentLink = "Attachment Link";
        public const string AttachmentText = "Attachment Text";
    }
}
