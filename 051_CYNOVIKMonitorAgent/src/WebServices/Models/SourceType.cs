namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    /// <summary>
    /// Where a client certificate is read from: a file or the Windows certificate store.
    /// </summary>
    public enum SourceType
    {
        File,
        Store
    }
}
