/*
 * Two flags saying whether the VM agent is provisioned and whether automatic updates are enabled.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    public class WindowsConfiguration
    {
        public bool provisionVMAgent { get; set; }
        public bool enableAutomaticUpdates { get; set; }
    }
}
