/*
 * Builds the resources that report on an Azure SQL database. Its configured statements run through
 * SqlSourceHelper on a Connection copied from the database, and each resulting resource is
 * retagged with the Azure statements category. Its size is read with one query on
 * sys.database_files and judged against the size check's warning and error limits. SizeChecks and
 * GetDatabaseSize share ReadSize and Text, so the status check and the form show the same MB
 * figures.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.SQL.Models;
using CYNOVIK.MonitorAgent.SQL.Models.Settings;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    /// <summary>
    /// The checks of an Azure SQL database: its SQL statements (as SqlSourceHelper runs them on a
    /// server connection) and its size against the database's maximum size.
    /// </summary>
    public class AzureSqlDatabaseHelper
    {
        private const string SizeSql = @"SELECT DB_NAME() AS DatabaseName,
       SUM(CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint)) * 8 / 1024 AS UsedMB,
       CAST(DATABASEPROPERTYEX(DB_NAME(), 'MaxSizeInBytes') AS bigint) / 1048576 AS MaxMB
FROM sys.database_files WHERE type_desc = @typeDesc";

        private IServiceSettings _settings;

        /// <summary>
        /// The settings are kept so SQLStatements can pass them, by reference, to each
        /// SqlSourceHelper it creates.
        /// </summary>
        public AzureSqlDatabaseHelper(ref IServiceSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// One resource per statement, under Azure - SQL Statements.
        /// </summary>
        public List<Resource> SQLStatements(AzureSqlDatabase database)
        {
            var source = new Source { Resources = new List<Resource>() };
            // A null statement list is replaced by an empty one before SqlSourceHelper runs them;
            // the resources it adds to source.Resources are what this method returns.
            new SqlSourceHelper(ref _settings).SQLStatements(source, new Connection
            {
                Name = database.Name,
                ApplicationId = database.ApplicationId,
                Description = database.Description,
                ConnectionString = database.ConnectionString,
                SqlStatements = database.SqlStatements ?? new List<SqlStatement>()
            });
            // Every produced resource is moved to the Azure statements category, replacing
            // whatever category the server helper gave it.
            source.Resources.ForEach(r => r.CategoryId = (int)SqlCategoryId.AZURESQL_STATEMENTS);
            return source.Resources;
        }

        /// <summary>
        /// The database's used size against its thresholds (percent of the maximum size, or MB).
        /// </summary>
        public List<Resource> SizeChecks(AzureSqlDatabase database)
        {
            // Built before the try so a failure still yields one resource carrying the database's
            // name, application and size-check description; the catalog name only replaces Name
            // once the connection string parses.
            var resource = new Resource
            {
                Name = database.Name,
                ApplicationId = database.ApplicationId,
                CategoryId = (int)SqlCategoryId.AZURESQL_SIZECHECKS,
                Description = database.SizeCheck.Description
            };
            try
            {
                // The size check actions find the database by its catalog: the row is named after it.
                resource.Name = new SqlConnectionStringBuilder(database.ConnectionString).InitialCatalog;
                long used, max;
                ReadSize(database, out used, out max);
                // Percent is used*100/max in integer division, so 750 MB of 1024 MB → 73, and a
                // max of 0 gives 0 rather than dividing by zero; Megabyte takes the used MB as is.
                var value = database.SizeCheck.SizeEvaluationType == SizeEvaluationType.Percent ? (max == 0 ? 0 : used * 100 / max) : used;
                resource.LogText = Text(database, used, max);
                // Error is tested first, so a value reaching both limits is Error; both limits are
                // inclusive, e.g. warning 80, error 90, value 85 → Warning.
                resource.StatusCode = value >= database.SizeCheck.ErrorSize ? ResourceStatusCode.Error
                    : value >= database.SizeCheck.WarningSize ? ResourceStatusCode.Warning
                    : ResourceStatusCode.Ok;
            }
            catch (Exception e)
            {
                // Any failure, from parsing the connection string to running the query, turns the
                // single resource into an error whose log text is the exception message.
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = e.Message;
            }

            return new List<Resource> { resource };
        }

        /// <summary>
        /// The database's used and maximum size for the size check form.
        /// </summary>
        public AzureDatabaseSize GetDatabaseSize(string databaseName, AzureSqlDatabase database)
        {
            // Unlike SizeChecks, exceptions from ReadSize are not caught here and reach the
            // caller.
            long used, max;
            ReadSize(database, out used, out max);
            // databaseName is used only as the label; the size itself comes from the database's
            // connection string.
            return new AzureDatabaseSize
            {
                DatabaseName = databaseName,
                MaxSize = max + " MB",
                EvaluationSize = database.SizeCheck.SizeEvaluationType == SizeEvaluationType.Percent ? (max == 0 ? 0 : used * 100 / max) + " %" : used + " MB",
                EvaluationText = Text(database, used, max)
            };
        }

        private static string Text(AzureSqlDatabase database, long used, long max)
        {
            // Gives text such as "750 MB used of 1024 MB.".
            return $"{used} MB used of {max} MB.";
        }

        private static void ReadSize(AzureSqlDatabase database, out long used, out long max)
        {
            // Both outputs start at 0, so a query that returns no row yields 0 used of 0 max,
            // which the percent calculation turns into 0.
            used = 0;
            max = 0;
            using (var sqlConn = new SqlConnection(database.ConnectionString))
            using (var sqlCommand = sqlConn.CreateCommand())
            {
                sqlCommand.CommandText = SizeSql;
                sqlCommand.Parameters.AddWithValue("@typeDesc", "ROWS");
                sqlConn.Open();
                using (var reader = sqlCommand.ExecuteReader())
                {
                    // The aggregate query returns one row, so only the first is read.
                    if (reader.Read())
                    {
                        // A NULL column, such as SUM over no matching file, makes Convert.ToInt64
                        // throw, which SizeChecks reports as an error.
                        used = Convert.ToInt64(reader["UsedMB"]);
                        max = Convert.ToInt64(reader["MaxMB"]);
                    }
                }
            }
        }
    }
}
