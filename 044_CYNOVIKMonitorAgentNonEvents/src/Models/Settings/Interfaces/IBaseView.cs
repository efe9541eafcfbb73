/*
 * The settings shared by non-event views: name, description, URI, impersonation and log view.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces
{
    public interface IBaseView
    {
        string Description { get; set; }
        Impersonation Impersonation { get; set; }
        string Name { get; set; }
        string URI { get; set; }
        string LogViewId { get; set; }
    }
}
