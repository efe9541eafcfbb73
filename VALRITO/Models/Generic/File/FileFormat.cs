namespace VALRITO.Models.Generic.File
{
    /// <summary>
    /// How the content of a Transfer is encoded: raw bytes, plain text, or gzip-compressed. The
    /// agents name the same encoding in several ways, so those names are aliases.
    /// </summary>
    public enum FileFormat
    {
        Bytes,
        Binary,
        Text,
        GZip,

        binary = Binary,
        Raw = Binary,
        text = Text,
        gz = GZip,
        Gz = GZip,
        GZIP = GZip,
        Compressed = GZip,
        GZipCompressedMimeText = GZip
    }
}
