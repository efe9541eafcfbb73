namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachines
{
    /// <summary>
    /// The platform image a virtual machine was created from.
    /// </summary>
    public class ImageReference
    {
        public string publisher { get; set; }
        public string offer { get; set; }
        public string sku { get; set; }
        public string version { get; set; }
    }
}
