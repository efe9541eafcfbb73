// Stand-in for System.Management.ManagementScope (WMI, Windows only). Connect checks that the
// server named in the path resolves, as WMI fails on an unknown host.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(ManagementPath path)
        {
            Path = path;
        }

        public ManagementScope(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementPath Path { get; private set; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            try
            {
                System.Net.Dns.GetHostAddresses(Path.Server == "." ? "localhost" : Path.Server);
            }
            catch (Exception ex)
            {
                throw new ManagementException("The RPC server is unavailable: " + Path.Server, ex);
            }
            IsConnected = true;
        }
    }
}
