// Stand-in for System.Management.ManagementPath (WMI, Windows only): "\\server\namespace".
namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
            var trimmed = path.TrimStart('\\');
            var end = trimmed.IndexOf('\\');
            Server = end < 0 ? trimmed : trimmed.Substring(0, end);
        }

        public string Path { get; private set; }

        public string Server { get; private set; }
    }
}
