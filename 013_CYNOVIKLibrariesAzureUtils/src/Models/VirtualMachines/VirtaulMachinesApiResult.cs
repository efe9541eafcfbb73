/*
 * Serializable wrapper whose value list carries the virtual machines of one response.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    [Serializable]
    public class VirtaulMachinesApiResult 
    {
        public List<VirtaulMachine> value { get; set; }
    }
}
