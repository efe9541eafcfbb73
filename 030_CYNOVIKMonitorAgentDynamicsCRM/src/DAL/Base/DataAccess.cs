/*
 * Gives subclasses helpers that run SQL Server stored procedures through plain ADO.NET or Dapper.
 * Each helper opens its connection through GetSqlConnection and, except ExecuteReader, disposes it
 * before returning; ExecuteReader hands the open connection to the reader it returns. Timeouts
 * differ: none for commands from GetSqlCommand and for ExecuteWithNoTimeout, 300 seconds for
 * Execute, and the provider default for the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Base
{
    /// <summary>
    /// Base class for all Data Types
    /// </summary>
    public abstract class DataAccess
    {
        protected static readonly ILog _log = LogManager.GetLogger("IM Monitor Agent - (DataAccess)");

        protected SqlDataReader SqlDataReader;
        /// <summary>
        /// Used only when connectionString is null or empty, to build an integrated-security
        /// connection, so a subclass must set both before its first query in that case.
        /// </summary>
        protected string DatabaseServerName;
        protected string DatabaseName;
        protected readonly string connectionString;
        protected readonly string currentUser;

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
        /// Command and connection are disposed on return and on an exception alike.
        /// </summary>
        protected virtual void ExecuteNonQuery(string storedProcedureName, List<SqlParameter> sqlParameters)
        {
            using (var sqlConnection = GetSqlConnection())
            {
                using (var sqlCommand = GetSqlCommand(sqlConnection, storedProcedureName, sqlParameters))
                {
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        protected void ExecuteWithNoTimeout(string procedureName, Dapper.DynamicParameters param)
        {
            using (var c = GetSqlConnection())
            {
                c.Execute(procedureName, param, commandTimeout: 0, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Streams the result and returns the first column of the first row, e.g. a procedure that
        /// selects 42 gives 42; an empty result set makes First throw InvalidOperationException.
        /// </summary>
        protected int Count(string procedureName, Dapper.DynamicParameters param)
        {
            var result = 0;
            using (var c = GetSqlConnection())
            {
                result = c.Query<int>(procedureName, param, buffered: false, commandType: CommandType.StoredProcedure).First();
            }
            return result;
        }

        protected void Execute(string procedureName, Dapper.DynamicParameters p)
        {
            using (var c = GetSqlConnection())
            {
                c.Execute(procedureName, p, commandTimeout: 300, commandType: CommandType.StoredProcedure);
            }
        }


        /// <summary>
        /// Returns the affected-row count ADO.NET reports, which is -1 when the procedure sets
        /// NOCOUNT ON; the parameters come before the procedure name here.
        /// </summary>
        protected int ExecuteAndCount(Dapper.DynamicParameters p, string procedureName)
        {
            using (var c = GetSqlConnection())
            {
                var result = c.Execute(procedureName, p, commandType: CommandType.StoredProcedure);
                return result;
            }
        }

        protected virtual SqlDataReader ExecuteReader(string storedProcedureName, List<SqlParameter> sqlParameters)
        {

            var sqlConnection = GetSqlConnection();
            try
            {
                using (var sqlCommand = new SqlCommand())
                {
                    sqlCommand.CommandText = storedProcedureName;
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    foreach (var sqlParameter in sqlParameters)
                    {
                        sqlCommand.Parameters.Add(sqlParameter);
                    }
                    sqlCommand.Connection = sqlConnection;
                    // CloseConnection makes disposing the reader close the connection, so the
                    // caller must dispose the reader; the catch disposes the connection only if a
                    // step before this return fails.
                    return sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
                }
            }
            catch
            {
                sqlConnection.Dispose();
                throw;
            }
        }


        protected virtual SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName, List<SqlParameter> sqlParameters)
        {
            var sqlCommand = GetSqlCommand(sqlConnection, storedProcedureName);
            foreach (var sqlParameter in sqlParameters)
            {
                sqlCommand.Parameters.Add(sqlParameter);
            }
            return sqlCommand;
        }

        protected virtual SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName, SqlParameter sqlParameter)
        {
            var sqlCommand = GetSqlCommand(sqlConnection, storedProcedureName);
            // A null parameter is skipped, giving a command with no parameters.
            if (sqlParameter != null)
                sqlCommand.Parameters.Add(sqlParameter);
            return sqlCommand;
        }

        /// <summary>
        /// CommandTimeout 0 means no time limit, so commands built here wait as long as the
        /// procedure runs.
        /// </summary>
        private SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName)
        {
            var sqlCommand = new SqlCommand
            {
                CommandText = storedProcedureName,
                CommandType = CommandType.StoredProcedure,
                Connection = sqlConnection,
                CommandTimeout = 0
            };
            return sqlCommand;
        }


        protected virtual SqlConnection GetSqlConnection()
        {
            SqlConnection conn;

            // A null or empty connection string falls back to the fields, e.g. server S and
            // database D give Data Source=S;Initial Catalog=D;Integrated Security=SSPI.
            if (string.IsNullOrEmpty(connectionString))
                conn = new SqlConnection($"Data Source={DatabaseServerName};" + $"Initial Catalog={DatabaseName};" + "Integrated Security=SSPI");
            else
                conn = new SqlConnection(connectionString);

            // The connection is returned open and the caller owns it; Open throws if the server
            // cannot be reached.
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Marks the parameter nullable and stores DBNull.Value for null, since ADO.NET does not
        /// send a parameter whose Value is null.
        /// </summary>
        protected virtual void SetDBNullableValue(object value, SqlParameter sqlParameter)
        {
            sqlParameter.IsNullable = true;
            if (value == null)
                sqlParameter.Value = DBNull.Value;
            else
                sqlParameter.Value = value;
        }

        protected virtual object GetDBNullableValue(object value)
        {
            return value ?? DBNull.Value;
        }
    }
}
