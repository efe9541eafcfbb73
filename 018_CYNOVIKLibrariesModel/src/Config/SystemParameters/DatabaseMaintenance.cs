namespace CYNOVIK.Libraries.Model.Config.SystemParameters
{
    /// <summary>
    /// Defines works and interfaces in hande of the database maintenancework called 'Database Maintenance' to handle overall system data.
    /// </summary>
    public class DatabaseMaintenance
    {
        /// <summary>
        /// Defines if the Database Maintenance is blocked by a system configuration setting
        /// </summary>
        public bool Enabled { get; set; }
    }
}
