/*
 * Numbers the kinds of database file: row data 0, log 1, filestream 2.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public enum DatabaseFileType
    {
        Rows = 0,
        Log = 1,
        Filestream = 2
    }
}
