/*
 * Wraps the SQL Server and file steps the installer needs: probing a server through master with
 * Windows authentication, checking whether a database exists, reading the version that msdb
 * records for a deployed data-tier application, reading the version inside a .dacpac package, and
 * publishing a package with sqlpackage.exe. FindSqlPackage locates the executable, and
 * DeployWithSqlPackage runs it with escaped target names. The version readers return null when
 * nothing is recorded, so callers can compare old and new. All members are static and share no
 * state.
 */
namespace CYNOVIK.Installer.MonitorAgent.BizTalkDatabase.Helpers
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using Ionic.Zip;
    using Microsoft.Win32;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;


    public class DatabaseHelper
    {
        /// <summary>
        /// Opens and closes a connection to master using integrated security. It returns nothing
        /// and reports failure only by letting the exception from Open propagate, so callers treat
        /// the absence of an exception as a reachable server.
        /// </summary>
        public static void DatabaseTestConnection(string server)
        {
            string connectionStr = String.Format("Server={0};Database=master;Trusted_Connection=True;", server);
            using (SqlConnection con = new SqlConnection(connectionStr))
            {
                con.Open();
                con.Close();
            }
        }

        /// <summary>
        /// Reads type_version from msdb for the named database and parses it. If several rows
        /// match, the loop keeps the last one; if none match, it returns null. Any failure,
        /// including a connection error or a version string that Version.Parse rejects, is rethrown
        /// wrapped in a message naming the database and server.
        /// </summary>
        public static Version GetVersionOfDeployedDacPac(string connectionString, string server, string database)
        {
            // The connection string names the server itself (the caller builds it from the server,
            // or takes the server from it), so its own msdb is read; a four-part name would need a
            // linked server to itself.
            string versionQuery = "SELECT [type_version] FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name]=@database";

            Version version = null;
            try
            {
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();

                    using (SqlCommand com = new SqlCommand(versionQuery, con))
                    {
                        // A null database name is sent as SQL NULL, which matches no row, so the
                        // result is null.
                        com.Parameters.AddWithValue("@database", (object)database ?? DBNull.Value);
                        using (SqlDataReader reader = com.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                version = Version.Parse(reader.GetString(0));
                            }
                        }
                    }
                }
            }
            catch(Exception exc)
            {
                throw new Exception(String.Format("Get DACPAC version of database {0} on server {1} Check that the user have db_datareader on MSDB", database, server), exc);
            }

            return version;
        }

        /// <summary>
        /// Builds an integrated-security connection string. An empty or null database leaves out
        /// Initial Catalog, so the login's default database is used. For database X and server S
        /// the result is "Initial Catalog=X;Data Source=S;Integrated Security=SSPI;".
        /// </summary>
        public static string CreateConnectionString(string database, string server)
        {
            StringBuilder sb = new StringBuilder();

            if (!String.IsNullOrEmpty(database))
            {
                sb.Append(String.Format("Initial Catalog={0};", database));
            }

            sb.Append(String.Format("Data Source={0};", server));
            sb.Append(String.Format("Integrated Security=SSPI;", server));

            return sb.ToString();
        }

        /// <summary>
        /// Opens the .dacpac as a zip archive, finds the entry named exactly DacMetadata.xml, and
        /// parses the text of the first child of its root whose local name is Version. Returns null
        /// when the archive has no such entry. A metadata file without a Version element makes
        /// First throw, and an unparsable value makes Version.Parse throw.
        /// </summary>
        public static Version GetVersionOfDacPac(string dacPacPath)
        {
            if (!File.Exists(dacPacPath))
                throw new FileNotFoundException(String.Format("Could not find DacPac file: {0}", dacPacPath));

            using (ZipFile zip = ZipFile.Read(dacPacPath))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (entry.FileName == "DacMetadata.xml")
                    {
                        using (Ionic.Crc.CrcCalculatorStream s = entry.OpenReader())
                        {
                            using (StreamReader sr = new StreamReader(s))
                            {
                                var reader = new XmlTextReader(sr);
                                // Clearing the resolver keeps the reader from fetching any
                                // external DTD or entity that the metadata refers to.
                                reader.XmlResolver = null;
                                XDocument doc = XDocument.Load(reader);
                                Version ver = Version.Parse(doc.Root.Elements().Where(e => e.Name.LocalName == "Version").First().Value);
                                return ver;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts rows in sys.databases with exactly this name, querying through master; connection
        /// or query errors propagate to the caller.
        /// </summary>
        public static bool Exists(string server, string database)
        {
            int exists = 0;
            string connectionStr = String.Format("Server={0};Database=master;Trusted_Connection=True;", server);
            using (SqlConnection con = new SqlConnection(connectionStr))
            {
                con.Open();

                using (SqlCommand com = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", con))
                {
                    com.Parameters.AddWithValue("@name", database);
                    // COUNT returns an int that is turned into text and parsed back; if parsing
                    // failed, exists would stay 0 and the method would answer false.
                    int.TryParse(com.ExecuteScalar().ToString(), out exists);
                }
                con.Close();
            }

            return exists >= 1;
        }

        /// <summary>
        /// Runs sqlpackage's Publish action against the target and returns a transcript rather than
        /// throwing: the command line, every stdout line, the collected stderr lines and the exit
        /// code. The options register the database as a data-tier application, which updates the
        /// msdb version that GetVersionOfDeployedDacPac reads. They also let the publish proceed
        /// despite possible data loss or drift. extraProperties is appended unescaped, so it must
        /// already be valid sqlpackage syntax.
        /// </summary>
        public static string DeployWithSqlPackage(string pathToSqlPackage, string targetDatabaseName, string targetServerName, string pathToDacPac, string extraProperties = "")
        {
            string arguments = String.Format("/Action:Publish /TargetDatabaseName:\"{0}\" /TargetServerName:\"{1}\"  /SourceFile:\"{2}\" /Properties:RegisterDataTierApplication=True /Properties:BlockOnPossibleDataLoss=False /Properties:BlockWhenDriftDetected=False {3}",
                    EscapeArgument(targetDatabaseName),
                    EscapeArgument(targetServerName),
                    EscapeArgument(pathToDacPac),
                    extraProperties);

            // The transcript begins with the exact command line, so the output shows how
            // sqlpackage was invoked.
            string output = string.Format("\"{0}\" {1}", pathToSqlPackage, arguments) + Environment.NewLine;

            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = pathToSqlPackage;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardError = true;
                proc.EnableRaisingEvents = true;
                StringBuilder errors = new StringBuilder();
                // Stderr lines arrive on another thread and are added to this builder; the null
                // check skips the final null that signals end of stream.
                proc.ErrorDataReceived += (s, e) => { if (e.Data != null) errors.AppendLine(e.Data); };
                proc.Start();
                proc.BeginErrorReadLine();

                //sqlpackage does a bad job at starting in async mode
                Thread.Sleep(500);

                // Stderr is collected asynchronously while stdout is drained, so neither pipe can
                // fill and stall the process; stderr text is appended after stdout.
                while (!proc.StandardOutput.EndOfStream)
                {
                    output += proc.StandardOutput.ReadLine() + Environment.NewLine;
                }
                // Once stdout has reached end of stream, WaitForExit without a timeout also waits
                // for the asynchronous stderr handler to finish, so errors is complete when read.
                proc.WaitForExit();
                output += errors.ToString();
                if (proc.HasExited)
                {
                    output += string.Format("Exit code: {0}", proc.ExitCode);
                }
            }
            return output;
        }

        /// <summary>
        /// Backslash-escapes double quotes so a name or path cannot close the quoted argument it is
        /// placed in; null passes through and formats as empty text.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            return value == null ? null : value.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Get the path to sqlpackage.exe on the local or on a remote machine
        /// </summary>
        /// <param name="machine">"." or "localhost" or some remote machine name</param>
        /// <param name="version">100 = 2008 = 10.0, 110 = 2012 = 11.0, 120 = 2014 = 12.0, 130 = 2016 = 13.0</param>
        /// <returns>path to sqlpackage.exe if found otherwise empty string</returns>
        public static string FindSqlPackage(string machine, int version = 200)
        {
            // startVersion walks down from version in steps of 10, so the default 200 tries 200,
            // 190, and so on down to 10; the first folder holding SqlPackage.exe wins. The
            // registry is searched first. Any error there, such as a missing SQL Server key (null
            // hklm) or an unreachable remote registry, is swallowed, and the file-system search
            // below runs instead.
            int startVersion = version;
            bool found = false;
            string sqlPackagePath = String.Empty;
            bool isLocal = string.Compare(machine, ".", true) == 0 || string.Compare(machine, "localhost", true) == 0 || string.Compare(machine, "127.0.0.1", true) == 0;
            try
            {
                //64 bit
                // This machine's registry is opened directly: Mono has no OpenRemoteBaseKey (it throws
                // NotImplementedException for every machine name) and keeps HKLM in its own file store.
                RegistryKey hklm = (isLocal ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine)).OpenSubKey(@"Software\Wow6432Node\Microsoft\Microsoft SQL Server");
                while (!found && startVersion > 0)
                {
                    RegistryKey key = hklm.OpenSubKey(startVersion.ToString());

                    if (key != null)
                    {
                        // VerSpecificRootDir is the per-version install root. If the value is
                        // absent, Path.Combine throws on null and the catch ends the whole
                        // registry search, lower versions included.
                        string sqlInstallationPath = (string)key.GetValue("VerSpecificRootDir");
                        string path = Path.Combine(sqlInstallationPath, "DAC", "bin", "SqlPackage.exe");
                        if (File.Exists(path))
                        {
                            sqlPackagePath = path;
                            found = true;
                            break;
                        }
                    }
                    startVersion -= 10;
                }
            }
            catch (Exception)
            {

            }

            if (!found)
            {
                // Fallback search over fixed install roots on drives C and D, in both program
                // folders. For a remote machine these are reached through the C$ and D$ admin
                // shares.
                string[] commonPaths;
                if (isLocal)
                {
                    commonPaths = new[]
                    {
                        @"C:\Program Files (x86)\Microsoft SQL Server",
                        @"D:\Program Files (x86)\Microsoft SQL Server",
                        @"C:\Program Files\Microsoft SQL Server",
                        @"D:\Program Files\Microsoft SQL Server"
                    };
                }
                else
                {
                    commonPaths = new[]
                    {
                        String.Format(@"\\{0}\C$\Program Files (x86)\Microsoft SQL Server", machine),
                        String.Format(@"\\{0}\D$\Program Files (x86)\Microsoft SQL Server", machine),
                        String.Format(@"\\{0}\C$\Program Files\Microsoft SQL Server", machine),
                        String.Format(@"\\{0}\D$\Program Files\Microsoft SQL Server", machine)
                    };
                }

                // Restarts from the requested version. For each version every base path is tried
                // before stepping down, so 130 under Program Files is found before 120 under
                // Program Files (x86).
                startVersion = version;
                while (!found && startVersion > 0)
                {
                    foreach (string basePath in commonPaths)
                    {
                        string path = Path.Combine(basePath, startVersion.ToString(), "DAC", "bin", "SqlPackage.exe");
                        if (File.Exists(path))
                        {
                            sqlPackagePath = path;
                            found = true;
                            break;
                        }
                    }
                    startVersion -= 10;
                    if (found)
                    {
                        break;
                    }
                }
            }
            // Returns an empty string, not null, when nothing was found.
            return sqlPackagePath;
        }
    }
}
