/*
 * A console installer that creates or upgrades the Monitor Agent's SQL database from the .dacpac
 * shipped beside the executable. Main first copies the SettingsFile location from the BizTalk
 * host's config and loads the agent settings. It takes the server and database either from the
 * stored connection string or from /server= and /database= arguments, asking for the server when
 * none is known. It then tests the connection, checks whether the database exists and compares the
 * deployed version with the package version to choose install, upgrade or nothing, deploying
 * through DatabaseHelper and sqlpackage. Finally it may switch on database use in the settings
 * file and save it.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using CYNOVIK.Installer.MonitorAgent.BizTalkDatabase.Helpers;
using System.Data.SqlClient;
using CYNOVIK.Libraries.ServiceApi;

namespace CYNOVIK.Installer.MonitorAgent.BizTalkDatabase
{
    public class Program
    {
        /// <summary>
        /// This installer will offer to create the database for the Monitor Agent the first time it is called.
        /// Next time it is called it will compare the version currently in the database to the version of the dacpac file included in this
        /// and update the database as needed.
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            WriteLogo();

            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write(" BizTalk ");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("Monitor Agent");
            Console.WriteLine();

            //Read step config from host (we need the path to settings file)
            ReadConfigFromBizTalkHost();
            SettingsModel settingsModel = CYNOVIK.Libraries.ServiceApi.ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

            string dbServer = null;
            string dbName = null;
            bool autoUpdate = false;

            #region Arguments

            // When the settings already point at a database, the server and name come from its
            // connection string and only /autoupdate= is read from the arguments. Otherwise
            // /server= and /database= are read, and autoUpdate stays false.
            if (settingsModel.UseMonitorAgentDatabase)
            {
                if (args != null && args.Count() > 0)
                {
                    int lenghtOfAutoUpdateParameter = "/autoupdate=".Length;
                    foreach (string argument in args)
                    {
                        if (argument.ToLower().Contains("/autoupdate="))
                        {
                            bool paramValue;
                            // Contains finds the switch anywhere, but the value is taken from a
                            // fixed offset, so it parses only when the argument starts with the
                            // switch. For example, "/AutoUpdate=\"true\"" yields "\"true\"", which
                            // is stripped to "true", so autoUpdate becomes true. Anything
                            // unparsable leaves the earlier value.
                            if (bool.TryParse(argument.Substring(lenghtOfAutoUpdateParameter).Replace("\"", ""), out paramValue))
                            {
                                autoUpdate = paramValue;
                            }
                        }
                    }
                }

                Console.WriteLine(" The Agent is configured to use a database");
                Console.WriteLine();
                Console.WriteLine(" Connection String: {0}", settingsModel.MonitorAgentConnectionString);
                Console.WriteLine();

                // The generic builder does not map synonyms, so both "server" and "data source"
                // are tried, and likewise "database" and "Initial Catalog"; its key lookups ignore
                // letter case.
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = settingsModel.MonitorAgentConnectionString;
                object o;
                if (builder.TryGetValue("server", out o))
                {
                    dbServer = (string)o;
                }
                else if (builder.TryGetValue("data source", out o))
                {
                    dbServer = (string)o;
                }

                if (builder.TryGetValue("database", out o))
                {
                    dbName = (string)o;
                }
                else if (builder.TryGetValue("Initial Catalog", out o))
                {
                    dbName = (string)o;
                }
            }
            else
            {
                if (args != null && args.Count() > 0)
                {
                    int lenghtOfServerParameter = "/server=".Length;
                    int lenghtOfDatabaseParameter = "/database=".Length;
                    foreach (string argument in args)
                    {
                        if (argument.ToLower().Contains("/server="))
                        {
                            // The value is taken from a fixed offset, as with /autoupdate=, so the
                            // switch must start the argument; a later duplicate overwrites an
                            // earlier one.
                            dbServer = argument.Substring(lenghtOfServerParameter).Replace("\"", "");
                        }
                        else if (argument.ToLower().Contains("/database="))
                        {
                            dbName = argument.Substring(lenghtOfDatabaseParameter).Replace("\"", "");
                        }
                    }
                }
            }

            if (String.IsNullOrWhiteSpace(dbServer))
            {
                Console.Write(" Enter name\\instance of the database server: ");
                String serverInput = Console.ReadLine();

                dbServer = serverInput;
                settingsModel.UseMonitorAgentDatabase = false; // if server need to be manually input we can't connect to the database either 
            }

            if (String.IsNullOrWhiteSpace(dbName))
            {
                // Falls back to a fixed default name when none was supplied.
                dbName = "IM_MonitorAgent_BizTalk";
                settingsModel.UseMonitorAgentDatabase = false; // if database name need to be manually input we can't connect to the database either 
            }

            // The package is expected beside the executing assembly. A missing file makes
            // GetVersionOfDacPac throw FileNotFoundException, and that call is made only when the
            // database already exists on the server.
            string dacPacLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            dacPacLocation = Path.Combine(dacPacLocation, "IM_MonitorAgent_BizTalk.dacpac");

            #endregion Arguments

            // Nothing is deployed when the server cannot be reached: the failure is printed and
            // Main goes straight to the exit prompt.
            if (CheckServerConnection(dbServer))
            {
                if (CheckIfDatabaseExists(dbServer, dbName))
                {
                    Version currentDacPapVersion = DatabaseHelper.GetVersionOfDacPac(dacPacLocation);

                    // A connection string read from the settings is kept; otherwise one is built
                    // from the server and name so that msdb can be queried.
                    if (!settingsModel.UseMonitorAgentDatabase)
                    {
                        settingsModel.MonitorAgentConnectionString = DatabaseHelper.CreateConnectionString(dbName, dbServer);
                    }

                    Version databaseVersion = DatabaseHelper.GetVersionOfDeployedDacPac(settingsModel.MonitorAgentConnectionString, dbServer, dbName);

                    if (databaseVersion == null)
                    {
                        Console.WriteLine(" Unknown version of the current database. (old: 0.0.0.0, new: {0})", currentDacPapVersion);
                        Console.Write(" Update database on server ? (Y / N): ");
                        // With autoUpdate the prompt is printed, but no answer is read and the
                        // deployment runs at once.
                        if (autoUpdate)
                        {
                            UpdateDatabase(dbServer, dbName, dacPacLocation);
                        }
                        else
                        {
                            String input = Console.ReadLine();

                            if (input.ToLower() == "y")
                            {
                                UpdateDatabase(dbServer, dbName, dacPacLocation);
                            }
                            else
                            {
                                Console.WriteLine(" Database update skipped");
                            }
                        }
                    }
                    else if (databaseVersion < currentDacPapVersion)
                    {
                        Console.WriteLine(" Update the the dacpac. (old: {0}, new: {1})", databaseVersion, currentDacPapVersion);
                        Console.Write(" Update database on server ? (Y / N): ");
                        if (autoUpdate)
                        {
                            UpdateDatabase(dbServer, dbName, dacPacLocation);
                        }
                        else
                        {
                            String input = Console.ReadLine();

                            if (input.ToLower() == "y")
                            {
                                UpdateDatabase(dbServer, dbName, dacPacLocation);
                                // Activation is offered only after an interactive upgrade; an
                                // automatic one leaves the settings untouched.
                                ActivateUseOfDatabase(settingsModel);
                            }
                            else
                            {
                                Console.WriteLine(" Database update skipped");
                            }
                        }
                    }
                    else
                    {
                        Console.Write(" The database is already in the latest version");
                        WriteOK();
                        // Even when no deployment is needed, database use can still be switched on
                        // if the settings had it off.
                        ActivateUseOfDatabase(settingsModel);
                    }
                }
                else
                {
                    // A missing database is never created unattended: with autoUpdate the run
                    // stops with an exception before any prompt.
                    if (autoUpdate)
                    {
                        throw new Exception("Can not install database on server, this must be done manually");
                    }

                    Console.Write(" Install database on server ? (Y / N): ");

                    String input = Console.ReadLine();

                    if (input.ToLower() == "y")
                    {
                        InstallDatabase(dbServer, dbName, dacPacLocation);
                        // The connection string is stored before activation, so the saved settings
                        // point at the server and name used for the install.
                        settingsModel.MonitorAgentConnectionString = DatabaseHelper.CreateConnectionString(dbName, dbServer);
                        ActivateUseOfDatabase(settingsModel);
                    }
                    else
                    {
                        Console.WriteLine(" No database installed");
                    }
                }
            }

            Console.WriteLine();
            Console.WriteLine(" Press any key to quit");
            // Unattended runs exit without waiting for a key, although the message is still
            // printed.
            if (!autoUpdate)
            {
                Console.ReadKey(true);
            }

            //(just in case this is a visual tool it will keep the color of the last output, so reset it just in case)
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Asks only when the flag is off. A "y" answer sets the flag and writes the whole settings
        /// model back through ServiceApiBase; any other answer changes nothing. When the flag is
        /// already on, nothing is asked or saved.
        /// </summary>
        private static void ActivateUseOfDatabase(SettingsModel settingsModel)
        {
            if (!settingsModel.UseMonitorAgentDatabase)
            {
                Console.Write(" Activate use of database for agent ? (Y / N): ");

                String input = Console.ReadLine();

                if (input.ToLower() == "y")
                {
                    settingsModel.UseMonitorAgentDatabase = true;
                    ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(settingsModel);

                    Console.Write(" Settings saved, restart the Monitor Agent for this to work ");
                }
            }
        }

        private static void WriteLogo()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"  ====================================
   Northbay Labs
  ====================================

 Agent Database Installer
");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// When BizTalk Host executable is called from the monitoragent.exe the SettingsFile variable will not follow so we need to read this variable from BizTalk Host config file
        /// </summary>
        private static void ReadConfigFromBizTalkHost()
        {
            // Locates the host executable beside this one; OpenExeConfiguration reads that
            // executable's .config file.
            string bizTalkHostFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            bizTalkHostFilePath = Path.Combine(bizTalkHostFilePath, "IM.MonitorAgent.BizTalkHost.exe");
            Configuration bizTalkHostConfig = ConfigurationManager.OpenExeConfiguration(bizTalkHostFilePath);
            var settings = bizTalkHostConfig.AppSettings;
            foreach (var key in settings.Settings)
            {
                var k = (KeyValueConfigurationElement)key;

                // Copies the host's SettingsFile value into this process's app settings when the
                // two differ, so the settings read next come from the same file the host uses; the
                // loop stops after that copy.
                if (k.Key == "SettingsFile")
                {
                    if(ConfigurationManager.AppSettings["SettingsFile"] != k.Value)
                    {
                        ConfigurationManager.AppSettings.Set("SettingsFile", k.Value);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the current status line with a green OK and restores gray.
        /// </summary>
        private static void WriteOK()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(" OK");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Looks for sqlpackage on this machine from version 200 down and publishes the package. If
        /// it is not found, only an error line is printed and the caller carries on, since no
        /// exception is raised. The returned transcript, exit code included, is printed as is.
        /// </summary>
        private static void InstallDatabase(string server, string database, string path)
        {
            string sqlPackagePath = DatabaseHelper.FindSqlPackage("localhost", 200);
            if (string.IsNullOrWhiteSpace(sqlPackagePath))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(" Could not find sqlpackage on this server");
                Console.ForegroundColor = ConsoleColor.Gray;
            }
            else
            {
                Console.WriteLine(" Install the database");
                Console.WriteLine(DatabaseHelper.DeployWithSqlPackage(sqlPackagePath, database, server, path));
            }
        }

        /// <summary>
        /// Same steps as InstallDatabase under a different heading; Publish compares the package
        /// with the existing database and applies the differences.
        /// </summary>
        private static void UpdateDatabase(string server, string database, string path)
        {
            string sqlPackagePath = DatabaseHelper.FindSqlPackage("localhost", 200);
            if (string.IsNullOrWhiteSpace(sqlPackagePath))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(" Could not find sqlpackage on this server");
                Console.ForegroundColor = ConsoleColor.Gray;
            }
            else
            {
                Console.WriteLine(" Upgrade the database");
                Console.WriteLine(DatabaseHelper.DeployWithSqlPackage(sqlPackagePath, database, server, path));
            }
        }

        /// <summary>
        /// Prints the check inline and answers Yes or No. Any error from the lookup is printed as
        /// Failed and treated as not existing, which leads Main to offer an install.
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
                bool dbExists = DatabaseHelper.Exists(server, database);
                Console.ForegroundColor = ConsoleColor.Yellow;
                if (dbExists)
                {
                    Console.WriteLine(" Yes");
                }
                else
                {
                    Console.WriteLine(" No");
                }
                Console.ForegroundColor = ConsoleColor.Gray;
                return dbExists;
            }
            catch (Exception exc)
            {
                WriteFailed(exc.Message);
            }
            return false;
        }

        /// <summary>
        /// Prints the message in red and resets the color to gray for the output that follows.
        /// </summary>
        private static void WriteFailed(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(" Failed! ({0})", message);
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Prints the probe and returns true only when DatabaseTestConnection opens master without
        /// error; on failure the exception message is shown.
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
            catch (Exception exc)
            {
                WriteFailed(exc.Message);
            }
            return false;
        }
    }
}
