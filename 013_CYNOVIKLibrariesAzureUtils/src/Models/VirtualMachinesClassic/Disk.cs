namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachinesClassic
{
    /// <summary>
    /// A classic disk with its operating system and the role it is attached to, if any.
    /// </summary>
    public class Disk
    {
        public string Name { get; set; }
        public OS OS { get; set; }
        public AttachedTo AttachedTo { get; set; }
    }
}
