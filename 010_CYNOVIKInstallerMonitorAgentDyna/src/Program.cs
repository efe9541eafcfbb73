/*
 * Runs the console installer that makes sure the agent's database exists and matches the bundled
 * .dacpac. It first aligns the SettingsFile app setting with the host executable's configuration
 * and loads the settings. From the agent's connection string it takes the server, the database and
 * an optional SQL login, and sets DatabaseHelper.Login before any check runs. It then tests the
 * server and checks that the database exists, and either offers an install or compares the
 * deployed version with the package and offers an upgrade when the deployed one is older. The
 * /autoupdate switch answers the upgrade prompts with yes and skips the final key press, but it
 * refuses a fresh install.
 */
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using CYNOVIK.Libraries.ServiceApi;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Configuration;
using CYNOVIK.Installer.MonitorAgent.DynamicsCRMDatabase.Helpers;
using System.IO;

namespace CYNOVIK.Installer.MonitorAgent.DynamicsCRMDatabase
{
    public class Program
    {
        private static void Main(string[] args)
        {
            WriteLogo();

            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write(" DynamicsCRM ");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Monitor Agent");
            Console.WriteLine("");

            // Runs before the settings are read, so the SettingsFile value in this process already
            // matches the host's when the settings load.
            ReadConfigFromDynamicsCRMHost();
            SettingsModel settings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

            string server = null;
            string database = null;

            bool autoUpdate = false;

            ///
            /// Read in args from installer
            /// 
            if (args != null && args.Count() > 0)
            {
                // Only the part after the prefix's length is parsed, with quotes removed. Example:
                // /autoupdate="true" yields true, and a value that does not parse leaves
                // autoUpdate unchanged. The prefix is matched anywhere in the lower-cased
                // argument, but Substring cuts from the start, so the prefix must begin the
                // argument for its value to parse.
                const string autoUpdateArgUri = "/autoupdate=";
                int autoUpdateArgLength = autoUpdateArgUri.Length;
                foreach (string str in args)
                {
                    if (str.ToLower().Contains(autoUpdateArgUri))
                    {
                        bool parseResult = false;
                        if (bool.TryParse(str.Substring(autoUpdateArgLength).Replace("\"", ""),
                            out parseResult))
                        {
                            autoUpdate = parseResult;
                        }
                    }
                }
            }

            Console.WriteLine(" The Agent is require a database to be functional");
            Console.WriteLine("");
            Console.WriteLine(" Connection String: {0}", settings.MonitorAgentConnectionString);
            Console.WriteLine("");

            // DbConnectionStringBuilder keys ignore case, so the lookups below also match keys
            // written as "Server" or "Data Source" in the settings.
            DbConnectionStringBuilder connectionStringBuilder = new DbConnectionStringBuilder();
            connectionStringBuilder.ConnectionString = settings.MonitorAgentConnectionString;

            object valueInstance;
            object valueDatabase;
            // The keys "server" or "Data Source" and "database" or "Initial Catalog" are read; if
            // either is missing both stay null, and the checks below then run against a null server.
            if ((connectionStringBuilder.TryGetValue("server", out valueInstance) ||
                 connectionStringBuilder.TryGetValue("data source", out valueInstance)) &&
                (connectionStringBuilder.TryGetValue("database", out valueDatabase) ||
                 connectionStringBuilder.TryGetValue("initial catalog", out valueDatabase)))
            {
                server = (string)valueInstance;
                database = (string)valueDatabase;
            }
            // The login must be set here, before CheckServerConnection and CheckIfDatabaseExists
            // build their master connections from it.
            if (connectionStringBuilder.TryGetValue("user id", out object userId) && connectionStringBuilder.TryGetValue("password", out object password))
            {
                DatabaseHelper.Login = string.Format("User Id={0};Password={1};Enlist=false;", userId, password);
            }

            ///
            /// get path to dacpac file
            /// 
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The package is expected next to the executable under this fixed name. If it is
            // absent, GetVersionOfDacPac throws FileNotFoundException, and nothing in Main catches
            // it.
            path = Path.Combine(path, "IM_MonitorAgent_DynamicsCRM.dacpac");

            // If the connection test fails, no database work runs and control goes straight to the
            // closing prompt.
            if (CheckServerConnection(server))
            {
                if (CheckIfDatabaseExists(server, database))
                {
                    Version dacPacVersion = DatabaseHelper.GetVersionOfDacPac(path);
                    Version deployedDacPacVersion =
                        DatabaseHelper.GetVersionOfDeployedDacPac(settings.MonitorAgentConnectionString, server, database);

                    if (deployedDacPacVersion == null)
                    {
                        Console.WriteLine(" Unknown version of the current database. (old: 0.0.0.0, new: {0})", dacPacVersion);
                        Console.Write(" Update database on server ? (Y / N): ");
                        // In auto-update mode the prompt is still printed, but it is answered with
                        // yes and no input is read.
                        if (autoUpdate)
                        {
                            UpdateDatabase(server, database, path);
                        }
                        else
                        {
                            string selection = Console.ReadLine();
                            // Only y or Y confirms; any other answer, including an empty line,
                            // skips the update.
                            if (selection.ToLower() == "y")
                            {
                                UpdateDatabase(server, database, path);
                            }
                            else
                            {
                                Console.WriteLine(" Database update skipped");
                            }
                        }
                    }
                    else if (deployedDacPacVersion < dacPacVersion)
                    {
                        Console.WriteLine(" Update the the dacpac. (old: {0}, new: {1})", deployedDacPacVersion, dacPacVersion);
                        Console.Write(" Update database on server ? (Y / N): ");
                        if (autoUpdate)
                        {
                            UpdateDatabase(server, database, path);
                        }
                        else
                        {
                            string selection = Console.ReadLine();
                            if (selection.ToLower() == "y")
                            {
                                UpdateDatabase(server, database, path);
                            }
                            else
                            {
                                Console.WriteLine(" Database update skipped");
                            }
                        }
                    }
                    else
                    {
                        // Reached when the deployed version equals or exceeds the package version,
                        // so a newer database is left as it is.
                        Console.Write(" The database is already in the latest version");
                        WriteOK();
                    }
                }
                else
                {
                    // A missing database is not created in auto-update mode; the exception ends
                    // the run before the closing prompt.
                    if (autoUpdate)
                    {
                        throw new Exception("Can not install database on server, this must be done manually");
                    }
                    Console.Write(" Install database on server ? (Y / N): ");
                    string selection = Console.ReadLine();
                    if (selection.ToLower() == "y")
                    {
                        InstallDatabase(server, database, path);
                    }
                    else
                    {
                        Console.WriteLine(" No database installed");
                    }
                }
            }

            Console.WriteLine("");
            Console.WriteLine(" Press any key to quit");
            // The key press is skipped in auto-update mode so that an unattended run can end.
            if (!autoUpdate) { Console.ReadKey(true); }
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        private static void WriteLogo()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"  ==============================
   Northwind Monitoring Tools
  ==============================

 Agent Database Installer
");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Opens the configuration of the host executable that sits beside this one and reads its
        /// SettingsFile entry. When that value differs from this process's SettingsFile app
        /// setting, it is set here. If the host has no such entry, the current value stays.
        /// </summary>
        private static void ReadConfigFromDynamicsCRMHost()
        {
            /// start with reading the file location for the settings file
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            path = Path.Combine(path, "CYNOVIK.MonitorAgent.DynamicsCRMHost.exe");

            Configuration config = ConfigurationManager.OpenExeConfiguration(path);
            AppSettingsSection section = config.AppSettings;

            foreach (KeyValueConfigurationElement keyValue in section.Settings)
            {
                if (keyValue.Key == "SettingsFile")
                {
                    if (ConfigurationManager.AppSettings["SettingsFile"] != keyValue.Value)
                    {
                        ConfigurationManager.AppSettings.Set("SettingsFile", keyValue.Value);
                        break;
                    }
                }
            }
        }

        private static void WriteOK()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(" OK");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Looks for SqlPackage on the local machine only, whatever the target server is, and
        /// publishes the package next to the executable. The printed output is the only place a
        /// failed publish shows, through its error text and exit code line.
        /// </summary>
        private static void InstallDatabase(string server, string database, string path)
        {
            string sqlPackagePath = DatabaseHelper.FindSqlPackage("localhost");
            if (string.IsNullOrWhiteSpace(sqlPackagePath))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(" Could not find sqlpackage on this server");
                Console.ForegroundColor = ConsoleColor.Gray;
                return;
            }

            Console.WriteLine(" Install the database");
            string installDatabase = DatabaseHelper.DeployWithSqlPackage(sqlPackagePath, database, server, path);
            Console.WriteLine(installDatabase);
        }


        /// <summary>
        /// Does the same as InstallDatabase under a different heading; both run the same publish
        /// call.
        /// </summary>
        private static void UpdateDatabase(string server, string database, string path)
        {
            string sqlPackagePath = DatabaseHelper.FindSqlPackage("localhost");
            if (string.IsNullOrWhiteSpace(sqlPackagePath))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(" Could not find sqlpackage on this server");
                Console.ForegroundColor = ConsoleColor.Gray;
                return;
            }

            Console.WriteLine(" Upgrade the database");
            string updateDatabase = DatabaseHelper.DeployWithSqlPackage(sqlPackagePath, database, server, path);
            Console.WriteLine(updateDatabase);
        }

        /// <summary>
        /// Prints the check and its answer on one console line. Any exception from the lookup is
        /// reported in red and treated as not existing, which sends Main to the install prompt.
        /// </summary>
        private static bool CheckIfDatabaseExists(string server, string database)
        {
            Console.Write(" Check if database ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("{0}", database);
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write(" exists on server ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("{0}", server);
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write(" ...");

            try
            {
                bool retrunValue = DatabaseHelper.Exists(server, database);
                Console.ForegroundColor = ConsoleColor.Yellow;
                if (retrunValue)
                {
                    Console.WriteLine(" Yes");
                }
                else
                {
                    Console.WriteLine(" No");
                }
                Console.ForegroundColor = ConsoleColor.Gray;
                return retrunValue;
            }
            catch (Exception exception)
            {
                WriteFailed(exception.Message);
            }
            return false;
        }

        private static void WriteFailed(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(" Failed! ({0})", message);
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Prints OK on success, or the exception message on failure and returns false, in which
        /// case Main skips all database work.
        /// </summary>
        private static bool CheckServerConnection(string server)
        {
            Console.Write(" Check connection to SQL Server ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("{0}", server);
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write(" ...");
            try
            {
                DatabaseHelper.DatabaseTestConnection(server);
                WriteOK();
                return true;
            }
            catch (Exception exception)
            {
                WriteFailed(exception.Message);
            }
            return false;
        }
    }
}
