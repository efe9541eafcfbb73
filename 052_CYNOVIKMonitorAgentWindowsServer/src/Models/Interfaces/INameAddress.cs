/*
 * Pairs a settable name with an address string for one entry.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces
{
    public interface INameAddress
    {
        string Name { get; set; }
        string Address { get; set; }
    }
}
