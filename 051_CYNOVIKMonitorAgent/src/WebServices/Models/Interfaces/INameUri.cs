namespace CYNOVIK.MonitorAgent.WebServices.Models.Interfaces
{
    /// <summary>
    /// A web service known by its name and address (INameUri_Comparer matches on both).
    /// </summary>
    public interface INameUri
    {
        string Name { get; set; }
        string Uri { get; set; }
    }
}
