namespace VALRITO.Libraries.Service.Contracts
{
    /// <summary>
    /// Settings a service and its parts share: its name, the configuration database, the
    /// environment it runs in, whether debug entries are logged and how many minutes API
    /// answers are cached.
    /// </summary>
    public interface IServiceSettings
    {
        string ServiceName { get; set; }

        string ConnectionString { get; set; }

        string Environment { get; set; }

        bool EnableDebugOutput { get; set; }

        double DefaultCacheTime { get; set; }
    }
}
