using CYNOVIK.MonitorAgent.FileFolder.Helpers;
using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    /// <summary>
    /// The agent's service settings with the one NFS helper every request shares (it serialises
    /// the NFS connections with its lock).
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        internal NfsLocationsHelper nfsLocationsHelper = new NfsLocationsHelper();
    }
}
