/*
 * Two edit form models for size checks, one for Azure databases and one for SQL Server databases.
 * Each holds the settings being edited, the target server and database, the selectable
 * applications and the current size figures.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class AzureSqlSizeCheckEditViewModel
    {
        /// <summary>
        /// Both select lists start empty, while SizeCheck and DatabaseSize stay null until they are
        /// set.
        /// </summary>
        public AzureSqlSizeCheckEditViewModel()
        {
            this.Applications = new List<FormSelectValue>();
            this.SizeEvaluationTypes = new List<FormSelectValue>();
        }

        public string Description { get; set; }

        public DatabaseConnection DatabaseConnection { get; set; }

        public AzureSqlSizeCheck SizeCheck { get; set; }

        public List<FormSelectValue> Applications { get; set; }

        public List<FormSelectValue> SizeEvaluationTypes { get; set; }

        public AzureDatabaseSize DatabaseSize { get; set; }
    }

    public class SqlSizeCheckEditViewModel
    {
        public SqlSizeCheckEditViewModel()
        {
            this.Applications = new List<FormSelectValue>();
        }

        public DatabaseConnection DatabaseConnection { get; set; }

        public SpecificSizeCheck SizeCheck { get; set; }

        public List<FormSelectValue> Applications { get; set; }

        /// <summary>
        /// The data files and the log each get their own DatabaseSize entry.
        /// </summary>
        public DatabaseSize DatabaseSize { get; set; }
        public DatabaseSize LogSize { get; set; }
    }
}
