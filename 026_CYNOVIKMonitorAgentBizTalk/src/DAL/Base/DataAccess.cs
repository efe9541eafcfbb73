/*
 * Base class for SQL Server stored-procedure access. Each execution helper opens a new connection
 * through GetSqlConnection, runs one procedure and disposes the connection. ExecuteReader is the
 * exception: it passes the connection's lifetime to the reader it returns. The Dapper helpers take
 * DynamicParameters, while the ADO.NET helpers take SqlParameter lists, and each helper sets its
 * own command timeout. Two small helpers map null values to DBNull.
 */
using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.DAL.Base
{
	public abstract class DataAccess
	{
		protected SqlDataReader SqlDataReader;
		protected string DatabaseServerName;
		protected string DatabaseName;
		protected readonly string connectionString;
		protected readonly string currentUser;
		protected static readonly ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (DataAccess)");

		protected DataAccess(string connectionString)
		{
			this.connectionString = connectionString;
		}

		protected DataAccess(string connectionString, string currentUser)
		{
			this.connectionString = connectionString;
			this.currentUser = currentUser;
		}

		protected virtual void ExecuteNonQuery(string storedProcedureName, List<SqlParameter> sqlParameters)
		{
			using (SqlConnection conn = GetSqlConnection())
			{
				using (SqlCommand command = GetSqlCommand(conn, storedProcedureName, sqlParameters))
				{
					command.ExecuteNonQuery();
				}
			}
		}

		protected void ExecuteWithNoTimeout(DynamicParameters param, string procedureName)
		{
			using (SqlConnection conn = GetSqlConnection())
			{
				// A commandTimeout of 0 removes the time limit, so a long-running procedure blocks
				// the caller until it finishes.
				conn.Execute(procedureName, param, commandTimeout: 0, commandType: CommandType.StoredProcedure);
			}
		}

		protected int Count(DynamicParameters param, string procedureName)
		{
			int returnValue = 0;
			using (SqlConnection conn = GetSqlConnection())
			{
				// The result is streamed (buffered: false) and only the first value is read. A
				// procedure that returns no rows makes First throw instead of yielding 0.
				returnValue = conn.Query<int>(procedureName, param, buffered: false, commandType: CommandType.StoredProcedure).First(); ;
			}

			return returnValue;
		}

		protected void Execute(string procedureName, DynamicParameters p)
		{
			using (SqlConnection conn = GetSqlConnection())
			{
				// Gives the procedure 300 seconds before the command fails with a timeout.
				conn.Execute(procedureName, p, commandTimeout: 300, commandType: CommandType.StoredProcedure);
			}
		}

		protected int ExecuteAndCount(string procedureName, DynamicParameters p)
		{
			int returnValue;

			using (SqlConnection conn = GetSqlConnection())
			{
				// Returns Dapper's affected-row count. With no timeout argument, the command's
				// default timeout applies.
				returnValue = conn.Execute(procedureName, p, commandType: CommandType.StoredProcedure);
			}

			return returnValue;
		}

		protected virtual SqlDataReader ExecuteReader(string storedProcedureName, List<SqlParameter> sqlParameters)
		{
			SqlConnection conn = GetSqlConnection();
			try
			{
				using (SqlCommand command = new SqlCommand())
				{
					command.CommandText = storedProcedureName;
					command.CommandType = CommandType.StoredProcedure;

					foreach (SqlParameter sqlParameter in sqlParameters)
					{
						command.Parameters.Add(sqlParameter);
					}

					command.Connection = conn;
					// CommandBehavior.CloseConnection ties the connection to the reader, so the
					// caller must dispose the reader to release it. On any failure before that
					// point, the catch block disposes the connection and rethrows.
					return command.ExecuteReader(CommandBehavior.CloseConnection);
				}
			}
			catch
			{
				conn.Dispose();
				throw;
			}
		}

		protected virtual SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName, List<SqlParameter> sqlParameters)
		{
			SqlCommand command = GetSqlCommand(sqlConnection, storedProcedureName);
			foreach (SqlParameter sqlParameter in sqlParameters)
			{
				command.Parameters.Add(sqlParameter);
			}

			return command;
		}

		protected virtual SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName, SqlParameter sqlParameter)
		{
			SqlCommand command = GetSqlCommand(sqlConnection, storedProcedureName);
			if (sqlParameter != null)
				command.Parameters.Add(sqlParameter);

			return command;
		}

		private SqlCommand GetSqlCommand(SqlConnection sqlConnection, string storedProcedureName)
		{
			SqlCommand command = new SqlCommand()
			{
				CommandText = storedProcedureName,
				CommandType = CommandType.StoredProcedure,
				Connection = sqlConnection,
				CommandTimeout = 0
			};

			return command;
		}

		protected virtual SqlConnection GetSqlConnection()
		{
			SqlConnection sqlConnection;
			// Without a connection string, the protected DatabaseServerName and DatabaseName
			// fields build an integrated-security string. A subclass must assign them before the
			// first call.
			if (string.IsNullOrEmpty(connectionString))
			{
				sqlConnection = new SqlConnection(string.Format("Data Source={0};Initial Catalog={1};Integrated Security=SSPI", DatabaseServerName, DatabaseName));
			}
			else
			{
				sqlConnection = new SqlConnection(connectionString);
			}
			// The connection is returned already open, and the caller owns its disposal.
			sqlConnection.Open();

			return sqlConnection;
		}

		protected virtual void SetDBNullableValue(object value, SqlParameter sqlParameter)
		{
			// Marks the parameter nullable and stores DBNull.Value for null, because ADO.NET does
			// not send a parameter whose Value is null.
			sqlParameter.IsNullable = true;
			if (value == null)
				sqlParameter.Value = DBNull.Value;
			else
				sqlParameter.Value = value;
		}

		protected virtual object GetDBNullableValue(object value)
		{
			if (value == null)
				return DBNull.Value;
			else
				return value;
		}
	}
}
