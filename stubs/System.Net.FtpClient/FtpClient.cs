// Stand-in for System.Net.FtpClient's FtpClient (the library is not served): the members the
// File Folder agent calls, handed on to FluentFTP's client against a real FTP server.
using System.IO;
using System.Linq;
using FluentFTP;

namespace System.Net.FtpClient
{
    public class FtpClient : IDisposable
    {
        private FluentFTP.FtpClient _client;

        public string Host { get; set; }

        public int Port { get; set; }

        public NetworkCredential Credentials { get; set; }

        public FtpEncryptionMode EncryptionMode { get; set; }

        public FtpDataConnectionType DataConnectionType { get; set; }

        public bool IsConnected => _client != null && _client.IsConnected;

        public void Connect()
        {
            _client = new FluentFTP.FtpClient(Host, Credentials, Port);
            _client.Config.EncryptionMode = (FluentFTP.FtpEncryptionMode)Enum.Parse(typeof(FluentFTP.FtpEncryptionMode), EncryptionMode.ToString());
            _client.Config.DataConnectionType = (FluentFTP.FtpDataConnectionType)Enum.Parse(typeof(FluentFTP.FtpDataConnectionType), DataConnectionType.ToString());
            // A server's own certificate is taken as it is, as System.Net.FtpClient did without a
            // ValidateCertificate handler.
            _client.Config.ValidateAnyCertificate = true;
            _client.Connect();
        }

        public FtpListItem[] GetListing(string path)
        {
            return _client.GetListing(path).Select(i => new FtpListItem
            {
                Name = i.Name,
                FullName = i.FullName,
                Size = i.Size,
                Modified = i.Modified,
                Type = i.Type == FtpObjectType.Directory ? FtpFileSystemObjectType.Directory
                     : i.Type == FtpObjectType.Link ? FtpFileSystemObjectType.Link
                     : FtpFileSystemObjectType.File
            }).ToArray();
        }

        public Stream OpenRead(string path)
        {
            return _client.OpenRead(path);
        }

        public void Disconnect()
        {
            _client?.Disconnect();
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
