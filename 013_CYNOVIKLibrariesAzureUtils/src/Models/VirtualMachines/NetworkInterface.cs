/*
 * Refers to a network interface only by its resource id string.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    public class NetworkInterface
    {
        public string id { get; set; }
    }
}
