/*
 * Finds and reads SQL text files kept in a Statements folder beside the executing assembly; the
 * constants name the job history files.
 */
using System.IO;
using System.Reflection;

namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    public static class SqlStatements
    {
        private static string BasePath = "Statements";

        public const string JobHistory = "JobHistory.sql";
        public const string JobHistoryPaging = "JobHistoryPaging.sql";
        public const string JobHistoryCount = "JobHistoryCount.sql";
        public const string JobHistoryDescription = "JobHistoryDescription.sql";

        public static string GetFullPath(string statementFile)
        {
            // CodeBase is a file URI, so it goes through Uri.LocalPath to become a plain path
            // before its directory is taken.
            var localPath = System.IO.Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            var filePath = Path.Combine(localPath, BasePath, statementFile);

            return filePath;
        }

        public static string Get(string statementFile)
        {
            // Reads the whole file on every call, and ReadAllText throws if the file is missing.
            return File.ReadAllText(GetFullPath(statementFile));
        }
    }
}
