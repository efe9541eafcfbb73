namespace CYNOVIK.Libraries.Contracts.Helpers
{
    /// <summary>
    /// An HTTP entity tag; Tag holds the quoted value sent in the ETag header.
    /// </summary>
    public class ETag
    {
        public string Tag { get; set; }
    }
}
