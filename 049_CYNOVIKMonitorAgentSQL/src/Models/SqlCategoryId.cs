/*
 * Numeric ids of the monitoring categories, most of which have a text constant of the same name in
 * SqlCategoryName. The members are grouped rather than sorted, and together they cover the values
 * 1 to 14.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public enum SqlCategoryId
    {
        BACKUPS = 1,
        JOBS = 2,
        SIZECHECKS = 3,

        STATEMENTS = 4,
        SPECIFICBACKUPS = 5,
        SPECIFICJOBS = 6,
        SPECIFICSIZECHECKS = 7,

        SSIS = 11,
        SPECIFICSSIS = 12,
        SSISPROJECT = 14,

        SQL_INSTANCE = 8,
        SSIS_INSTANCE = 13,

        AZURESQL_SIZECHECKS = 9,
        AZURESQL_STATEMENTS = 10
    }
}
