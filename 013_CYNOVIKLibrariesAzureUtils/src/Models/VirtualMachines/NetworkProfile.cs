/*
 * Lists a profile's network interfaces, each identified only by id.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    public class NetworkProfile
    {
        public List<NetworkInterface> networkInterfaces { get; set; }
    }
}
