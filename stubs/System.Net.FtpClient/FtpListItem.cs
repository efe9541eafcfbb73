// Stand-in for System.Net.FtpClient's FtpListItem (the library is not served).
namespace System.Net.FtpClient
{
    /// <summary>
    /// One entry of a server listing.
    /// </summary>
    public class FtpListItem
    {
        public FtpFileSystemObjectType Type { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }

        public long Size { get; set; }

        public DateTime Modified { get; set; }
    }
}
