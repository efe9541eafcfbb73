/*
 * Describes an Azure SQL connection setting that adds a size check to the shared connection
 * fields.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class AzureSqlDatabase : ConnectionBase
    {
        public AzureSqlSizeCheck SizeCheck { get; set; }
    }
}
