using VALRITO.Libraries.Service.Contracts;

namespace VALRITO.Libraries.Service.Models
{
    /// <summary>
    /// The plain settings object; services extend it with their own settings.
    /// </summary>
    public class ServiceSettings : IServiceSettings
    {
        public string ServiceName { get; set; }

        public string ConnectionString { get; set; }

        public string Environment { get; set; }

        public bool EnableDebugOutput { get; set; }

        /// <summary>
        /// Seconds an API reply stays cached (Cache.Add); 5 unless a service sets its own.
        /// </summary>
        public double DefaultCacheTime { get; set; } = 5;
    }
}
