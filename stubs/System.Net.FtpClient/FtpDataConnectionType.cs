// Stand-in for System.Net.FtpClient's FtpDataConnectionType (the library is not served).
namespace System.Net.FtpClient
{
    /// <summary>
    /// How the data connection of a listing or download is opened: passive modes (the client
    /// connects to the server) or active modes (the server connects back).
    /// </summary>
    public enum FtpDataConnectionType
    {
        AutoPassive,
        PASV,
        PASVEX,
        EPSV,
        AutoActive,
        PORT,
        EPRT
    }
}
