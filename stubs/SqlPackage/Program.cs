// Stand-in for SqlPackage.exe (DacFx), which is not served here. Takes the arguments the product
// passes (/Action:Publish /SourceFile: /TargetServerName: /TargetDatabaseName:
// [/TargetUser: /TargetPassword: | /TargetConnectionString:] /Properties:Name=Value /Variables:...)
// and publishes to the SQL Server stand-in: creates the database when it does not exist (an
// existing one is kept, i.e. upgraded), and with /Properties:RegisterDataTierApplication=True
// records the package's name and version (DacMetadata.xml in the .dacpac) in
// msdb.dbo.sysdac_instances. Prints the lines SqlPackage prints; exit code 0 on success, 1 on failure.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace SqlPackage
{
    public static class Program
    {
        private static readonly Dictionary<string, string> ShortNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "a", "Action" }, { "sf", "SourceFile" }, { "tsn", "TargetServerName" }, { "tdn", "TargetDatabaseName" },
            { "tcs", "TargetConnectionString" }, { "tu", "TargetUser" }, { "tp", "TargetPassword" }, { "p", "Properties" }, { "v", "Variables" },
        };

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args)
            {
                int colon = arg.IndexOf(':');
                if (!arg.StartsWith("/") || colon < 0) continue;
                var name = arg.Substring(1, colon - 1);
                var value = arg.Substring(colon + 1).Trim('"');
                if (ShortNames.TryGetValue(name, out var longName)) name = longName;
                // Of the /Properties values, only RegisterDataTierApplication is read later, and
                // /Variables arguments are dropped. SqlPackage applies its publish properties and
                // sets the package's SQLCMD variables from /Variables.
                if (name.Equals("Properties", StringComparison.OrdinalIgnoreCase))
                {
                    int eq = value.IndexOf('=');
                    if (eq > 0) properties[value.Substring(0, eq)] = value.Substring(eq + 1).Trim('"');
                }
                else if (!name.Equals("Variables", StringComparison.OrdinalIgnoreCase))
                {
                    options[name] = value;
                }
            }

            try
            {
                // Any other action, such as Extract, Script or DeployReport, fails here, though
                // SqlPackage runs them.
                if (!string.Equals(Get(options, "Action"), "Publish", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Only /Action:Publish is served by the SqlPackage stand-in.");
                }
                var sourceFile = Get(options, "SourceFile") ?? throw new ArgumentException("/SourceFile is missing.");
                var database = Get(options, "TargetDatabaseName") ?? throw new ArgumentException("/TargetDatabaseName is missing.");
                var package = ReadPackage(sourceFile);
                var connectionString = ConnectionString(options);
                var server = new SqlConnectionStringBuilder(connectionString).DataSource;

                Console.WriteLine("Publishing to database '{0}' on server '{1}'.", database, server);
                Console.WriteLine("Initializing deployment (Start)");
                Console.WriteLine("Initializing deployment (Complete)");
                Console.WriteLine("Analyzing deployment plan (Start)");
                Console.WriteLine("Analyzing deployment plan (Complete)");
                Console.WriteLine("Updating database (Start)");
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // No schema is deployed, because the package's model is never read. A new
                    // database is created empty and an existing one is left as it is, whereas
                    // SqlPackage brings the target's objects in line with the model.
                    if (Scalar(connection, "SELECT COUNT(1) FROM sys.databases WHERE name = @name", database) == 0)
                    {
                        Console.WriteLine("Creating {0}...", database);
                        Execute(connection, "CREATE DATABASE [" + database.Replace("]", "]]") + "]");
                    }
                    if (string.Equals(Get(properties, "RegisterDataTierApplication"), "True", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Registering data-tier application {0} {1}...", package.Key, package.Value);
                        Execute(connection, "DELETE FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name] = @name", database);
                        Execute(connection,
                            "INSERT INTO [msdb].[dbo].[sysdac_instances] ([instance_id], [instance_name], [type_name], [type_version], [description], [database_name], [date_created], [created_by]) " +
                            "VALUES (@id, @name, @typeName, @version, @description, @name, GETDATE(), @user)",
                            database, package.Key, package.Value);
                    }
                }
                Console.WriteLine("Updating database (Complete)");
                Console.WriteLine("Successfully published database.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("*** Could not deploy package.");
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        private static string Get(Dictionary<string, string> options, string name) => options.TryGetValue(name, out var v) ? v : null;

        /// <summary>The dacpac's name and version from its DacMetadata.xml.</summary>
        private static KeyValuePair<string, string> ReadPackage(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("DacMetadata.xml", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("'" + path + "' holds no DacMetadata.xml.");
                using (var stream = entry.Open())
                {
                    var root = XDocument.Load(stream).Root;
                    string Element(string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
                    var version = Element("Version") ?? throw new InvalidDataException("DacMetadata.xml of '" + path + "' holds no Version.");
                    return new KeyValuePair<string, string>(Element("Name") ?? Path.GetFileNameWithoutExtension(path), version);
                }
            }
        }

        /// <summary>The target as a connection string; "." and "localhost" are this machine.</summary>
        private static string ConnectionString(Dictionary<string, string> options)
        {
            var given = Get(options, "TargetConnectionString");
            var builder = new SqlConnectionStringBuilder(given ?? "");
            if (given == null)
            {
                var server = Get(options, "TargetServerName") ?? throw new ArgumentException("/TargetServerName is missing.");
                if (server == "." || server.Equals("(local)", StringComparison.OrdinalIgnoreCase) || server.Equals("localhost", StringComparison.OrdinalIgnoreCase)) server = "127.0.0.1";
                builder.DataSource = server;
                // Without /TargetUser the login is sa with an empty password, whereas SqlPackage
                // uses Windows authentication when no user is given.
                builder.UserID = Get(options, "TargetUser") ?? "sa";
                builder.Password = Get(options, "TargetPassword") ?? "";
            }
            builder.InitialCatalog = "master";
            builder.Enlist = false;
            return builder.ConnectionString;
        }

        private static int Scalar(SqlConnection connection, string sql, string name)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@name", name);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private static void Execute(SqlConnection connection, string sql, string name = null, string typeName = null, string version = null)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                if (name != null) command.Parameters.AddWithValue("@name", name);
                if (typeName != null)
                {
                    command.Parameters.AddWithValue("@id", Guid.NewGuid());
                    command.Parameters.AddWithValue("@typeName", typeName);
                    command.Parameters.AddWithValue("@version", version);
                    command.Parameters.AddWithValue("@description", "");
                    command.Parameters.AddWithValue("@user", Environment.UserName);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
