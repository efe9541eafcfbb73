/*
 * Display names of the monitoring categories, matching most SqlCategoryId members by name.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public static class SqlCategoryName
    {
        public const string BACKUPS = "SQL Backups";
        public const string JOBS = "SQL Jobs";
        public const string SIZECHECKS = "SQL Size Checks";

        public const string STATEMENTS = "SQL Statements";
        /// <summary>
        /// The suffix used in the specific names below, which spell it out in full; for example,
        /// SPECIFICJOBS equals JOBS followed by this text.
        /// </summary>
        private const string SPECIFIC = " - Specific";
        public const string SPECIFICBACKUPS = "SQL Backups - Specific";
        public const string SPECIFICJOBS = "SQL Jobs - Specific";
        public const string SPECIFICSIZECHECKS = "SQL Size Checks - Specific";

        public const string SSIS = "SSIS";
        public const string SSISPROJECT = "SSIS Project";

        public const string SQL_INSTANCE = "SQL Instance";
        public const string SSIS_INSTANCE = "SSIS Instance";

        /// <summary>
        /// The prefix that begins both Azure names, each of which writes it out in full.
        /// </summary>
        private const string AZURE = "Azure - ";
        public const string AZURESQL_SIZECHECKS = "Azure - SQL Size Checks";
        public const string AZURESQL_STATEMENTS = "Azure - SQL Statements";
    }
}
