/*
 * Operating system kinds for classic virtual machines; NULL is an ordinary member.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.VirtualMachinesClassic
{
    public enum OS
    {
        Linux,
        Windows,
        NULL
    }
}
