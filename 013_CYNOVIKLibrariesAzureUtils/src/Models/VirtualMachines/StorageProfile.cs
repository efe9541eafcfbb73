/*
 * Nested storage description: a profile holds an image reference, one OS disk and a list of data
 * disks. The same Disk type serves both roles, and each disk may point to its VHD by uri.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    public class StorageProfile
    {
        public ImageReference imageReference { get; set; }
        public Disk osDisk { get; set; }
        public List<Disk> dataDisks { get; set; }

    }

    public class Disk
    {
        public string osType { get; set; }
        public string name { get; set; }
        public string createOption { get; set; }
        public VHD vhd { get; set; }
        public string caching { get; set; }

    }

    public class VHD
    {
        public string uri { get; set; }

    }
}
