/*
 * Declared as a class, and its unmarked Filter property is private.
 */
namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.Interfaces
{
    public class IFilter
    {
        string Filter { get; set; }
    }
}
