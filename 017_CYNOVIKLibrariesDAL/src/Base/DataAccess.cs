/*
 * Base class for SQL Server access in which each helper opens a fresh connection through
 * GetSqlConnection, runs one stored procedure or SQL text command, and disposes the connection
 * before returning. ExecuteReader differs: it hands the open connection to the returned reader,
 * which closes it. Two parameter styles are used: SqlParameter lists, bound through the
 * GetSqlCommand overloads, and Dapper DynamicParameters for Execute, Count and their variants.
 * Subclasses supply a connection string or, when it is null or empty, the DatabaseServerName and
 * DatabaseName fields from which GetSqlConnection builds an integrated-security string. Timeouts
 * differ by helper: 300 seconds, 10800 seconds, no limit, or the default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace CYNOVIK.Libraries.DAL.Base
{
    /// <summary>
    /// Holds values only and has no behaviour; when left unset, the Guid is empty, the int fields
    /// are zero and the nullable fields are null.
    /// </summary>
    public struct DefaultContextPropertyValues
    {
        public Guid InterchangeIdGuid;
        public int? InterchangeId;
        public int? IntegrationId;
        public int? ApplicationId;
        public int MessageTypeId;
        public string LogText;
        public long? LogStatus;
        public int? SourceId;
        public int? DestinationId;
        public string ApplicationInterchangeId;
        public string ProcessingServerName;
        public int EndPointId;
        public Model.Log.ProcessingState ProcessingState;
    }


    public abstract class DataAccess
    {
        protected SqlDataReader SqlDataReader;
        protected string DatabaseServerName;
        protected string DatabaseName;

        protected readonly string connectionString;
        protected readonly string currentUser;

        /// <summary>
        /// Leaves currentUser null; only the second constructor sets it.
        /// </summary>
        protected DataAccess(string connectionString)
        {
            this.connectionString = connectionString;
        }

        protected DataAccess(string connectionString, string currentUser)
        {
            this.connectionString = connectionString;
            this.currentUser = currentUser;
        }


        /// <summary>
        /// The nested usings dispose the command and then the connection even if the procedure
        /// throws. A null parameter list fails inside GetSqlCommand after the connection has
        /// opened, and the outer using still closes that connection.
        /// </summary>
        protected virtual void ExecuteNonQuery(string storedProcedureName, List<SqlParameter> sqlParameters)
        {
            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                using (SqlCommand sqlCommand = GetSqlCommand(sqlConnection, storedProcedureName, sqlParameters))
                {
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }
        

        protected void ExecuteWithLongTimeout(DynamicParameters dynamicParameters, string procedureName)
        {
            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                // 10800 secs (3 x 1hr) = 180 minutes = 3 hours before the connection to SQL expires.
                sqlConnection.Execute(procedureName, dynamicParameters, commandTimeout: 10800, commandType: CommandType.StoredProcedure);
            }
        }


        /// <summary>
        /// Same as Count but with the three-hour timeout. The procedure must return at least one
        /// row, because First throws InvalidOperationException on an empty result; only the first
        /// column of the first row is read.
        /// </summary>
        protected int CountWithLongTimeout(DynamicParameters dynamicParameters, string procedureName)
        {
            var count = 0;

            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                // 10800 secs (3 x 1hr) = 180 minutes = 3 hours before the connection to SQL expires.
                count = sqlConnection.Query<int>(procedureName, dynamicParameters, null, false, 10800, commandType: CommandType.StoredProcedure).First();
            }

            return count;
        }


        /// <summary>
        /// No timeout is passed, so the command keeps its default instead of the 300 seconds used
        /// elsewhere. Results are unbuffered, and First stops after the first row.
        /// </summary>
        protected int Count(DynamicParameters dynamicParameters, string procedureName)
        {
            var count = 0;

            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                count = sqlConnection.Query<int>(procedureName, dynamicParameters, null, false, null, CommandType.StoredProcedure).First();
            }

            return count;
        }


        /// <summary>
        /// Runs SQL text, not a stored procedure, buffered and with a 300-second timeout; values
        /// belong in dynamicParameters, not in the sql string.
        /// </summary>
        protected int CountRawQuery(string sql, DynamicParameters dynamicParameters)
        {
            var count = 0;


            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                count = sqlConnection.Query<int>(sql, dynamicParameters, null, true, 300, CommandType.Text).First();
            }

            return count;
        }


        protected void Execute(DynamicParameters dynamicParameters, string procedureName)
        {
            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                sqlConnection.Execute(procedureName, dynamicParameters, commandTimeout: 300, commandType: CommandType.StoredProcedure);
            }
        }


        /// <summary>
        /// Returns the rows-affected figure from Dapper's Execute; when the procedure uses SET
        /// NOCOUNT ON, SQL Server reports -1 instead of a count.
        /// </summary>
        protected int ExecuteAndCount(DynamicParameters dynamicParameters, string procedureName)
        {
            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                return sqlConnection.Execute(procedureName, dynamicParameters, commandType: CommandType.StoredProcedure);
            }
        }


        protected int ExecuteRawAndCount(string command, DynamicParameters dynamicParameters)
        {
            using (SqlConnection sqlConnection = GetSqlConnection())
            {
                return sqlConnection.Execute(command, dynamicParameters, commandTimeout: 300, commandType: CommandType.Text);
            }
        }


        /// <summary>
        /// The returned reader owns the open connection: CommandBehavior.CloseConnection closes the
        /// connection when the reader is closed, so the caller must dispose the reader.
        /// </summary>
        protected virtual SqlDataReader ExecuteReader(string storedProcedureName, List<SqlParameter> sqlParameters)
        {
            SqlConnection sqlConnection = GetSqlConnection();

            try
            {
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.CommandText = storedProcedureName;
                    sqlCommand.CommandType = CommandType.StoredProcedure;

                    foreach (SqlParameter sqlParameter in sqlParameters)
                    {
                        sqlCommand.Parameters.Add(sqlParameter);
                    }

                    sqlCommand.Connection = sqlConnection;
                    return sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
                }
            }
            catch
            {
                // The connection is disposed here only on failure; on success it must stay open
                // for the reader.
                sqlConnection.Dispose();
                throw;
            }
        }


        /// <summary>
        /// A SqlParameter can belong to only one command's collection, so passing the same
        /// instances to a second command throws ArgumentException.
        /// </summary>
        protected virtual SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName, List<SqlParameter> sqlParameters)
        {
            var sqlCommand = GetSqlCommand(sqlConnection, storedProcedureName);

            foreach (SqlParameter sqlParameter in sqlParameters)
            {
                sqlCommand.Parameters.Add(sqlParameter);
            }

            return sqlCommand;
        }


        protected virtual SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName, SqlParameter sqlParameter)
        {
            var sqlCommand = GetSqlCommand(sqlConnection, storedProcedureName);

            // A null parameter is skipped, which gives a procedure call with no arguments.
            if (sqlParameter != null)
            {
                sqlCommand.Parameters.Add(sqlParameter);
            }

            return sqlCommand;
        }


        private SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName)
        {
            // A CommandTimeout of 0 means no time limit, so commands built here can wait
            // indefinitely.
            return new SqlCommand
            {
                CommandText = storedProcedureName,
                CommandType = CommandType.StoredProcedure,
                Connection = sqlConnection,
                CommandTimeout = 0
            };
        }


        /// <summary>
        /// Returns an already opened connection, and the caller owns and must dispose it.
        /// </summary>
        protected virtual SqlConnection GetSqlConnection()
        {
            SqlConnection sqlConnection;
            if(string.IsNullOrEmpty(connectionString))
            {
                 // Example: DatabaseServerName SQL01 and DatabaseName Logs give Data
                 // Source=SQL01;Initial Catalog=Logs;Integrated Security=SSPI, which connects as
                 // the process's Windows identity. A subclass must set both fields before this
                 // runs.
                 sqlConnection = new SqlConnection("Data Source=" + DatabaseServerName + ";Initial Catalog=" + DatabaseName + ";Integrated Security=SSPI");                
            }
            else
            {
                sqlConnection = new SqlConnection(connectionString);
            }

            sqlConnection.Open();
            return sqlConnection;
        }


        /// <summary>
        /// A null value becomes DBNull.Value because ADO.NET sends nothing for a parameter whose
        /// Value is null, and the procedure would then treat the parameter as not supplied.
        /// IsNullable is set in both branches.
        /// </summary>
        protected virtual void SetDBNullableValue(object value, SqlParameter sqlParameter)
        {
            sqlParameter.IsNullable = true;

            if (value == null)
            {
                sqlParameter.Value = DBNull.Value;
            }
            else
            {
                sqlParameter.Value = value;
            }
        }


        /// <summary>
        /// Applies the same null-to-DBNull mapping but returns the value instead of setting it on a
        /// parameter; any non-null value, such as 0, passes through unchanged.
        /// </summary>
        protected virtual object GetDBNullableValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            else
            {
                return value;
            }
        }
    }
}
