/*
 * Holds an Azure SQL database entry: what ConnectionBase supplies plus a size check, stored and
 * returned as given.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class AzureSqlDatabase : ConnectionBase
    {
        private AzureSqlSizeCheck _sizeCheck;
        public AzureSqlDatabase()
        {
        }

        public AzureSqlSizeCheck SizeCheck
        {
            get { return _sizeCheck; }
            set { _sizeCheck = value; }
        }
    }
}
