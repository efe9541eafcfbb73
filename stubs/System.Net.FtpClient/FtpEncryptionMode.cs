// Stand-in for System.Net.FtpClient's FtpEncryptionMode (the library is not served).
namespace System.Net.FtpClient
{
    /// <summary>
    /// How the control and data connections are encrypted: not at all, TLS from the first byte
    /// (FTPS, usually port 990) or TLS after AUTH TLS on the plain port.
    /// </summary>
    public enum FtpEncryptionMode
    {
        None,
        Implicit,
        Explicit
    }
}
