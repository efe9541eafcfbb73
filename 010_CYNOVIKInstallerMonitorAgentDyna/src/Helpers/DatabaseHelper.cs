/*
 * Checks SQL Server reachability, database existence and data-tier versions, then finds
 * SqlPackage.exe and runs a publish with it. The checks against master build their connection
 * strings from the shared static Login fragment, so a caller that changes Login must do so before
 * calling them. The two version lookups return null when nothing matches, and callers compare that
 * result with the package version. Deployment does not check the exit code: it returns the tool's
 * output as text and appends the exit code to the end of it.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using Ionic.Zip;
using System.Threading;
using Microsoft.Win32;

namespace CYNOVIK.Installer.MonitorAgent.DynamicsCRMDatabase.Helpers
{
    public class DatabaseHelper
    {
        /// <summary>
        /// How the master connections log on: Windows authentication, or the SQL login of the
        /// agent's connection string when it names one (Windows authentication fails under Mono).
        /// </summary>
        public static string Login = "Trusted_Connection=True;";

        /// <summary>
        /// Opens a connection to master with Login and closes it again. Success is signalled only
        /// by returning, and a failure surfaces as the exception from Open, which callers catch and
        /// report.
        /// </summary>
        public static void DatabaseTestConnection(string server)
        {
            string connectionString = string.Format("Server={0};Database=master;{1}", server, Login);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                connection.Close();
            }
        }

        /// <summary>
        /// Reads the registered data-tier version of the named database from sysdac_instances. If
        /// several rows match, the loop keeps the last one read, and no row leaves the result null.
        /// Any failure is rethrown wrapped in a message that names the database and server,
        /// including a version string that does not parse.
        /// </summary>
        public static Version GetVersionOfDeployedDacPac(string connectionString, string server, string database)
        {
            Version ret = null;

            // The connection string names the server itself (the server is read from it), so its
            // own msdb is read; a four-part name would need a linked server to itself.
            string sqlCommand = "SELECT [type_version] FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name]=@name";

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                    {
                        // A null name is sent as an empty string, so the query still runs and
                        // simply matches no database name.
                        command.Parameters.AddWithValue("@name", database ?? string.Empty);
                        using (SqlDataReader sqlDataReader = command.ExecuteReader())
                        { 
                            while (sqlDataReader.Read())
                            {
                                ret = Version.Parse(sqlDataReader.GetString(0));
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Get DACPAC version of database {0} on server {1} Check that the user have db_datareader on MSDB", database, server), exception);
            }
            return ret;
        }

        /// <summary>
        /// Builds a Windows-authenticated connection string, adding the catalog only for a
        /// non-empty database. Example: ("Agent", "sql01") gives "Initial Catalog=Agent;Data
        /// Source=sql01;Integrated Security=SSPI;", while a null database gives a server-level
        /// string.
        /// </summary>
        public static string CreateConnectionString(string database, string server)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(database))
            {
                stringBuilder.Append(string.Format("Initial Catalog={0};", database));
            }
            stringBuilder.Append(string.Format("Data Source={0};", server));
            stringBuilder.Append(string.Format("Integrated Security=SSPI;", server));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Opens the .dacpac as a zip archive and reads the Version element directly under the root
        /// of its DacMetadata.xml entry. The entry name must match exactly, including case and its
        /// place at the archive root. With no matching entry the method returns null, while a
        /// metadata file without a Version element makes First throw.
        /// </summary>
        public static Version GetVersionOfDacPac(string dacPacPath)
        {
            if (!File.Exists(dacPacPath)) throw new FileNotFoundException(String.Format("Could not find DacPac file: {0}", dacPacPath));
            
            using (ZipFile zipFile = ZipFile.Read(dacPacPath))
            {
                foreach (ZipEntry entry in zipFile.Entries)
                {
                    if (entry.FileName == "DacMetadata.xml")
                    {
                        using (var stream = entry.OpenReader())
                        using (var reader = new StreamReader(stream))
                        {
                            XmlTextReader xmlReader = new XmlTextReader(reader);
                            // Document type declarations are refused, so metadata that carries one
                            // fails to load instead of being processed.
                            xmlReader.DtdProcessing = DtdProcessing.Prohibit;

                            XDocument root = XDocument.Load(xmlReader);
                            // Matching on the local name alone finds the Version element whatever
                            // XML namespace the metadata declares.
                            Version version = Version.Parse(root.Root.Elements()
                                .Where(e => e.Name.LocalName == "Version")
                                .First().Value);
                            return version;
                        }
                    }
                }
            }

            return null;
        }        

        /// <summary>
        /// Counts the rows in sys.databases that have the given name, through a master connection
        /// built from Login. If the scalar result does not parse, num stays 0 and the method
        /// returns false.
        /// </summary>
        public static bool Exists(string server, string database)
        {
            int num = 0;
            using (SqlConnection sqlConnection = new SqlConnection(string.Format("Server={0};Database=master;{1}", server, Login)))
            {
                sqlConnection.Open();
                using (SqlCommand sqlCommand = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", sqlConnection))
                {
                    sqlCommand.Parameters.AddWithValue("@name", database);
                    int.TryParse(sqlCommand.ExecuteScalar().ToString(), out num);
                }
                sqlConnection.Close();
            }
            return num >= 1;
        }

        /// <summary>
        /// Runs SqlPackage with the Publish action. It registers the result as a data-tier
        /// application and lets the publish go ahead even when data could be lost or the target has
        /// drifted. extraProperties is appended unchanged after the fixed switches. The returned
        /// text starts with the full command line, then standard output, then standard error, then
        /// the exit code.
        /// </summary>
        public static string DeployWithSqlPackage(
            string pathToSqlPackage,
            string targetDatabaseName,
            string targetServerName,
            string pathToDacPac,
            string extraProperties = "")
        {

            // Quotes are removed from the database, server and package path before each is wrapped
            // in quotes, so each value stays a single argument.
            string arguments = string.Format("/Action:Publish /TargetDatabaseName:\"{0}\" /TargetServerName:\"{1}\"  /SourceFile:\"{2}\" /Properties:RegisterDataTierApplication=True /Properties:BlockOnPossibleDataLoss=False /Properties:BlockWhenDriftDetected=False {3}", 
                StripQuotes(targetDatabaseName),
                StripQuotes(targetServerName),
                StripQuotes(pathToDacPac),                
                extraProperties
            );

            // arguments2 only feeds the log text; the process is given the tool path and the
            // arguments separately.
            string arguments2 = string.Format("\"{0}\" {1}", pathToSqlPackage, arguments);
            string dataReceived = arguments2 + Environment.NewLine;

            using (Process process = new Process())
            {
                process.StartInfo.FileName = pathToSqlPackage;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
                process.Start();

                StringBuilder errorReceived = new StringBuilder();
                Thread errorReader = new Thread(() =>
                {
                    while (!process.StandardError.EndOfStream)
                    {
                        string text = process.StandardError.ReadLine();
                        errorReceived.Append(text + Environment.NewLine);
                    }
                });
                errorReader.Start();

                Thread.Sleep(500);

                // Standard error is drained on a separate thread while standard output is read
                // here; the error text is appended after the output text.
                while (!process.StandardOutput.EndOfStream)
                {
                    string text = process.StandardOutput.ReadLine();
                    dataReceived += text + Environment.NewLine;
                }
                // Join waits until standard error has reached its end, so the error text is
                // complete before it is added to the log.
                errorReader.Join();
                dataReceived += errorReceived.ToString();

                // WaitForExit follows the end of both streams, and after it HasExited is true, so
                // the exit code line closes the log.
                process.WaitForExit();

                if (process.HasExited)
                {
                    dataReceived += string.Format("Exit code: {0}", process.ExitCode);
                }
            }
            return dataReceived;
        }

        /// <summary>
        /// Removes every double quote. A null value stays null, which string.Format then renders as
        /// empty.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", "");
        }

        
        /// <summary>
        /// Looks for SqlPackage.exe on the given machine, first through the registry and then by
        /// probing fixed Program Files folders. Version folders are tried from the given version
        /// downward in steps of 10, so the default 200 tries 200, 190 and so on down to 10. The
        /// first file that exists wins, and an empty string means none was found.
        /// </summary>
        public static string FindSqlPackage(string machine, int version = 200)
        {
            int num = version;
            bool flag = false;
            string result = string.Empty;
            try
            {
                // The remote base key is opened even for the local machine. Any exception in this
                // block leaves flag false, and the folder search below takes over.
                RegistryKey registryKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine).OpenSubKey("Software\\Wow6432Node\\Microsoft\\Microsoft SQL Server");
                while (!flag && num > 0)
                {
                    RegistryKey registryKey2 = registryKey.OpenSubKey(num.ToString());
                    if (registryKey2 != null)
                    {
                        // The value names the install folder for that version, and the tool is
                        // expected under DAC\bin beneath it.
                        string text = (string)registryKey2.GetValue("VerSpecificRootDir");
                        string text2 = Path.Combine(text, "DAC", "bin", "SqlPackage.exe");
                        if (File.Exists(text2))
                        {
                            result = text2;
                            flag = true;
                            break;
                        }
                    }
                    num -= 10;
                }
            }
            catch (Exception)
            {
            }
            if (!flag)
            {
                string[] array;
                if (string.Compare(machine, ".", true) == 0 || string.Compare(machine, "localhost", true) == 0 || string.Compare(machine, "127.0.0.1", true) == 0)
                {
                    array = new string[]
                    {
                        "C:\\Program Files (x86)\\Microsoft SQL Server",
                        "D:\\Program Files (x86)\\Microsoft SQL Server",
                        "C:\\Program Files\\Microsoft SQL Server",
                        "D:\\Program Files\\Microsoft SQL Server"
                    };
                }
                else
                {
                    array = new string[]
                    {
                        string.Format("\\\\{0}\\C$\\Program Files (x86)\\Microsoft SQL Server", machine),
                        string.Format("\\\\{0}\\D$\\Program Files (x86)\\Microsoft SQL Server", machine),
                        string.Format("\\\\{0}\\C$\\Program Files\\Microsoft SQL Server", machine),
                        string.Format("\\\\{0}\\D$\\Program Files\\Microsoft SQL Server", machine)
                    };
                }
                // The counter restarts at the requested version, and for each version all four
                // base folders are probed in order, so a higher version in any folder beats a
                // lower one in the first folder. Example: with 200, ...\200\DAC\bin\SqlPackage.exe
                // is tried in all four folders before 190 is tried.
                num = version;
                while (!flag && num > 0)
                {
                    string[] array2 = array;
                    for (int i = 0; i < array2.Length; i++)
                    {
                        string text = array2[i];
                        string text2 = Path.Combine(new string[]
                        {
                            text,
                            num.ToString(),
                            "DAC",
                            "bin",
                            "SqlPackage.exe"
                        });
                        if (File.Exists(text2))
                        {
                            // Off Windows the drive paths are relative to the working folder: the full path lets Process start it.
                            result = Path.GetFullPath(text2);
                            flag = true;
                            break;
                        }
                    }
                    num -= 10;
                    // The inner break leaves only the folder loop, so this check also ends the
                    // version loop.
                    if (flag)
                    {
                        break;
                    }
                }
            }
            return result;
        }
    }
}
