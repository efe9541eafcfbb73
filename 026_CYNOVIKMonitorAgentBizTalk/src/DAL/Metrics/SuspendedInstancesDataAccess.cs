/*
 * Stores and queries suspended-instance records through stored procedures, reusing the base class
 * connection and Dapper helpers. The constructor probes the connection once and exposes the
 * outcome through CanConnect. It logs rather than throws when the string is blank or unreachable,
 * so callers should check CanConnect before issuing commands. Inserts, end stamps, counts,
 * selections and cleanup each map to one procedure, and every call opens its own connection.
 */
using Dapper;
using CYNOVIK.MonitorAgent.BizTalk.DAL.Base;
using CYNOVIK.MonitorAgent.BizTalk.Models.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.DAL.Metrics
{
	public class SuspendedInstancesDataAccess : DataAccess
	{
		public bool CanConnect { get { return canConnect; } }
		private bool canConnect = false;

		public SuspendedInstancesDataAccess(string connectionString)
			: base(connectionString)
		{
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				_log.Warn("No MonitorAgentConnectionString is set will not use metrics");
				canConnect = false;
			}
			else
			{
				try
				{
					// Opening and immediately disposing the connection is the whole connectivity
					// test. Any exception from GetSqlConnection leaves canConnect false.
					using (GetSqlConnection())
					{
					}
					canConnect = true;
				}
				catch
				{
					canConnect = false;

					try
					{
						var builder = new DbConnectionStringBuilder();
						builder.ConnectionString = connectionString;
						// The builder's keys are case-insensitive, but only the "server" and
						// "database" keywords are read. A string written with other keywords logs
						// empty names, and a parse failure is swallowed so the constructor never
						// throws.
						object server; builder.TryGetValue("server", out server);
						object database; builder.TryGetValue("database", out database);
						_log.Warn(string.Format("Could not connect to {0} on server {1}", database, server));
					}
					catch { /* ignore */ }
				}
			}
		}

		#region Commands

		/// <summary>
		/// Runs through Execute, so the insert has a 300-second timeout.
		/// </summary>
		internal void Insert(SuspendedInstance item)
		{
			var p = new DynamicParameters();
			p.Add("@suspendedInstanceId", item.SuspendedInstanceId);
			p.Add("@suspendedInstanceType", item.SuspendedInstanceType);
			p.Add("@class", item.Class);
			p.Add("@creationTime", item.CreationTime);
			p.Add("@suspendTime", item.SuspendTime);
			p.Add("@application", item.Application);
			p.Add("@serviceType", item.ServiceType);
			p.Add("@serviceName", item.ServiceName);
			p.Add("@serviceURI", item.ServiceURI);
			p.Add("@errorCode", item.ErrorCode);
			p.Add("@errorDescription", item.ErrorDescription);

			Execute("SuspendedInstances_Insert", p);
		}

		internal long CountAllActive()
		{
			var p = new DynamicParameters();
			// Count returns an int, which is widened to the long return type.
			return Count(p, "SuspendedInstances_CountAllActive");
		}

		internal long CountAllCreatedAndEnded(DateTime creationTimeStart, DateTime creationTimeEnd, DateTime endTimeStart, DateTime endTimeEnd)
		{
			var p = new DynamicParameters();
			p.Add("@creationTimeStart", creationTimeStart);
			p.Add("@creationTimeEnd", creationTimeEnd);
			p.Add("@endTimeStart", endTimeStart);
			p.Add("@endTimeEnd", endTimeEnd);

			// This and the two following overloads call the same procedure with different
			// parameter subsets. Parameters not added are not sent, so the procedure's own
			// defaults apply to them.
			return Count(p, "SuspendedInstances_CountAll");
		}

		internal long CountAllCreated(DateTime creationTimeStart, DateTime creationTimeEnd)
		{
			var p = new DynamicParameters();
			p.Add("@creationTimeStart", creationTimeStart);
			p.Add("@creationTimeEnd", creationTimeEnd);

			return Count(p, "SuspendedInstances_CountAll");
		}


		internal long CountAllEnded(DateTime endTimeStart, DateTime endTimeEnd)
		{
			var p = new DynamicParameters();
			p.Add("@endTimeStart", endTimeStart);
			p.Add("@endTimeEnd", endTimeEnd);

			return Count(p, "SuspendedInstances_CountAll");
		}

		internal int CountHistory(int suspendedInstanceType, string applicationName, string serviceName = null)
		{
			var p = new DynamicParameters();
			p.Add("@suspendedInstanceType", suspendedInstanceType);
			p.Add("@application", applicationName);
			// A null serviceName is sent as a database NULL and not omitted.
			p.Add("@serviceName", serviceName);

			return Count(p, "SuspendedInstances_CountHistory");
		}

		internal List<GroupCountByApplication> GroupCountByApplication(int suspendedInstanceType, bool byServiceName = false)
		{
			var p = new DynamicParameters();
			p.Add("@suspendedInstanceType", suspendedInstanceType);
			p.Add("@byServiceName", byServiceName);

			using (var conn = GetSqlConnection())
			{
				// Dapper's default buffered query materializes every row before the connection is
				// disposed at the end of the using block.
				return new List<GroupCountByApplication>(conn.Query<GroupCountByApplication>("SuspendedInstances_GroupCountAllActiveByApplication", p, commandType: CommandType.StoredProcedure));
			}
		}

		internal HashSet<Guid> SelectActiveSuspendedInstanceIds(int suspendedInstanceType)
		{
			using (var conn = GetSqlConnection())
			{
				var p = new DynamicParameters();
				p.Add("@suspendedInstanceType", suspendedInstanceType);

				// Collecting the ids into a HashSet drops duplicate ids and gives constant-time
				// membership checks to callers.
				var items = new HashSet<Guid>(conn.Query<Guid>("SuspendedInstances_SelectAll_SuspendedInstanceId", p, commandType: CommandType.StoredProcedure));
				return items;
			}
		}

		internal void EndLogDateTime(Guid suspendedInstanceId, int suspendedInstanceType, DateTime now)
		{
			var p = new DynamicParameters();
			p.Add("@suspendedInstanceId", suspendedInstanceId);
			p.Add("@suspendedInstanceType", suspendedInstanceType);
			p.Add("@endTime", now);
			Execute("SuspendedInstances_End", p);
		}

		internal List<SuspendedInstance> SelectSuspendedInstancs(int suspendedInstanceType)
		{
			using (var conn = GetSqlConnection())
			{
				var p = new DynamicParameters();
				p.Add("@suspendedInstanceType", suspendedInstanceType);

				// ToList forces the rows into memory while the connection is still open.
				var returnValu = conn.Query<SuspendedInstance>("SuspendedInstances_SelectAll", p, commandType: CommandType.StoredProcedure).ToList();
				return returnValu;
			}
		}

		internal List<SuspendedInstance> SelectSuspendedInstancsByCreationTimeAndEndTime(int suspendedInstanceType, string application, DateTime startDate, DateTime endDate)
		{

			var p = new DynamicParameters();
			p.Add("@suspendedInstanceType", suspendedInstanceType);
			p.Add("@application", application);
			p.Add("@startDate", startDate);
			p.Add("@endDate", endDate);

			return Query("SuspendedInstances_SelectByApplicationAndCreationTimeAndEndTime", p);
		}

		/// <summary>
		/// numberOfItems and page are passed through unchanged; how pages are numbered and sized is
		/// decided by the procedure.
		/// </summary>
		internal List<SuspendedInstance> SelectHistory(int suspendedInstancesType, string application, int numberOfItems, int page, string serviceName = null)
		{
			using (var conn = GetSqlConnection())
			{
				var p = new DynamicParameters();
				p.Add("@suspendedInstanceType", suspendedInstancesType);
				p.Add("@application", application);
				p.Add("@numberOfItems", numberOfItems);
				p.Add("@page", page);
				p.Add("@serviceName", serviceName);

				var returnValu = conn.Query<SuspendedInstance>("SuspendedInstances_SelectHistory", p, commandType: CommandType.StoredProcedure).ToList();
				return returnValu;
			}
		}

		internal List<SuspendedInstance> SelectSuspendedInstancsByCreationTimeAndEndTime(int suspendedInstanceType, DateTime startDate, DateTime endDate)
		{
			var p = new DynamicParameters();
			p.Add("@suspendedInstanceType", suspendedInstanceType);
			p.Add("@startDate", startDate);
			p.Add("@endDate", endDate);

			return Query("SuspendedInstances_SelectByCreationTimeAndEndTime", p);
		}

		#region Util

		internal void Cleanup(int daysToKeepSuspendedInstances)
		{
			var p = new DynamicParameters();
			p.Add("@daysToKeepSuspendedInstances", daysToKeepSuspendedInstances);

			// Uses the 300-second timeout of Execute. The retention count in days is interpreted
			// by the procedure.
			Execute("SuspendedInstances_Cleanup", p);
		}

		#endregion

		#endregion

		#region Internals

		/// <summary>
		/// Shared by the date-range selections: it opens a connection, buffers every
		/// SuspendedInstance row into a list and disposes the connection before returning.
		/// </summary>
		private List<SuspendedInstance> Query(string storedProcedure, DynamicParameters p)
		{
			using (var conn = GetSqlConnection())
			{
				var returnValu = conn.Query<SuspendedInstance>(storedProcedure, p, commandType: CommandType.StoredProcedure).ToList();
				return returnValu;
			}
		}

		#endregion
	}
}
