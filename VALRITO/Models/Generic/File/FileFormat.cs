namespace VALRITO.Models.Generic.File
{
    /// <summary>
    /// How the content of a Transfer is encoded.
    /// </summary>
    public enum FileFormat
    {
        Bytes,
        Binary
    }
}
