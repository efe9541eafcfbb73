using CYNOVIK.Libraries.Model.Config.SystemParameters;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.SystemParameters
{
    /// <summary>
    /// Order is compared against DatabaseLocations.LastOrderDeployed.
    /// </summary>
    public class DatabaseConfiguration
    {
        public int Order { get; set; }
        public string DefaultPath { get; set; }
        public string DefaultPathLog { get; set; }
        public string CustomPathData { get; set; }
        public string CustomPathImagedata { get; set; }
        public string CustomPathIndex { get; set; }
    }
    
    /// <summary>
    /// Defines the constants or parameters used for diplaying the database locations on the client side for distributed system, high availability system deployments.
    /// </summary>
    public class DatabaseLocations
    {
        public List<DatabaseConfiguration> Configurations { get; set; }
        /// <summary>
        /// Holds the Order value of a DatabaseConfiguration entry.
        /// </summary>
        public int LastOrderDeployed { get; set; }
    }
}
