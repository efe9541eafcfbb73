namespace VALRITO.Models.Generic.File
{
    /// <summary>
    /// A file sent inline in an API response: its name, MIME type, size in bytes, content and
    /// how the content is encoded.
    /// </summary>
    public class Transfer
    {
        public string Name { get; set; }

        public string ContentType { get; set; }

        public long Size { get; set; }

        public byte[] Content { get; set; }

        public FileFormat Format { get; set; }
    }
}
