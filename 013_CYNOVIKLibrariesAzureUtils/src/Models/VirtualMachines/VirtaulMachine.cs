using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    /// <summary>
    /// A virtual machine resource of a page of results.
    /// </summary>
    [Serializable]
    public class VirtaulMachine
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string location { get; set; }
    }
}
