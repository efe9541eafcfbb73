// Stand-in for System.Net.FtpClient's FtpFileSystemObjectType (the library is not served).
namespace System.Net.FtpClient
{
    public enum FtpFileSystemObjectType
    {
        File,
        Directory,
        Link
    }
}
