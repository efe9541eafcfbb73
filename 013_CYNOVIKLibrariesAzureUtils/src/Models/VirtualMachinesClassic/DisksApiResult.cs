/*
 * Wrapper whose Disks list carries the disks of one response.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachinesClassic
{
    public class DisksApiResult
    {
        public List<Disk> Disks { get; set; }
    }
}
