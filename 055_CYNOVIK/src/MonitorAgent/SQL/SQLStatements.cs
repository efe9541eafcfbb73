/*
 * Reads SQL statement text from .sql files in the SQLStatements folder under the configured appDir
 * and caches it by name in a static dictionary, so each file is read from disk once. A lookup
 * checks the cache first. On a miss, the name is validated before the file is read.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL
{
    public static class SqlStatements
    {
        /// <summary>
        /// Only Get adds to this, after a successful read. Entries are never removed.
        /// </summary>
        private static Dictionary<string, string> DictionarySqlStatements = new Dictionary<string, string>();

        public static string Get(string name)
        {

            if (DictionarySqlStatements.ContainsKey(name))
            {
                return DictionarySqlStatements[name];
            }
            else
            {
                // IsValidFileName throws a SystemException on a bad character rather than
                // returning false. The Length > 4 check rejects a bare ".sql".
                if (name != null && IsValidFileName(name)
                    && name.Length > 4 && name.EndsWith(".sql"))
                {
                    string file = string.Format("{0}/SQLStatements/{1}",
                        ConfigurationManager.AppSettings["appDir"],
                        name);

                    if (File.Exists(file))
                    {
                        var sqlStatement = File.ReadAllText(file);
                        DictionarySqlStatements.Add(name, sqlStatement);
                        return sqlStatement;
                    }
                }
            }

            // Reached when the name fails the length or suffix test, or when the file does not
            // exist.
            throw new FormatException("Incorrect file name");
        }

        private static bool IsValidFileName(string name)
        {
            // Check for invalid characters in the path.
            char[] invalidChars = Path.GetInvalidFileNameChars();

            foreach (var invalidChar in invalidChars)
            {
                if (name.IndexOf(invalidChar) > -1)
                {
                    throw new SystemException("SQL Statement filename does not validate.");
                }
            }

            return true;
        }
    }
}
