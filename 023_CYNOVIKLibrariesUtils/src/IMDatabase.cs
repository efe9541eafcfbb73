using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CYNOVIK.Libraries.Utils
{
    /// <summary>
    /// Deploys a log database package with SqlPackage.exe and finds SqlPackage.exe on the machine.
    /// </summary>
    public static class IMDatabase
    {
        /// <summary>
        /// Publishes the .dacpac as the named database on the server and returns what SqlPackage
        /// printed (standard output, then standard error).
        /// </summary>
        public static string DeployWithSqlPackage(string sqlPackagePath, string databaseName, string server, string dacPacPath, string arguments)
        {
            var startInfo = new ProcessStartInfo(sqlPackagePath,
                $"/Action:Publish /SourceFile:\"{dacPacPath}\" /TargetServerName:\"{server}\" /TargetDatabaseName:\"{databaseName}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        /// <summary>
        /// Looks for SqlPackage.exe below the folder, preferring the highest DAC version folder up
        /// to maxVersion (the number in ...\DAC\&lt;version&gt;\SqlPackage.exe); null when none is found.
        /// </summary>
        public static string FindSqlPackage(string folder, int maxVersion)
        {
            if (!Directory.Exists(folder)) return null;

            return Directory.EnumerateFiles(folder, "SqlPackage.exe", SearchOption.AllDirectories)
                .Select(path => new { path, version = int.TryParse(new DirectoryInfo(Path.GetDirectoryName(path)).Name, out var v) ? v : 0 })
                .Where(found => found.version <= maxVersion)
                .OrderByDescending(found => found.version)
                .Select(found => found.path)
                .FirstOrDefault();
        }
    }
}
