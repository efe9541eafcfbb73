/*
 * Runs database administration reports for a given server and database: index filegroup placement,
 * fragmentation above 10, last backup, blocked and expensive queries, server resources, unused
 * indexes and system properties. Each method passes its arguments unchanged to one report context
 * created in the constructor and returns its rows as dynamic objects, so callers have to know
 * which columns each report produces.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Core
{
	public class AdminReportsManager
	{
		/// <summary>
		/// Created once in the constructor and shared by every report method, so all reports run
		/// with the same connection string and user; the server and database come with each call.
		/// </summary>
		readonly DAL.Config.AdminReports _adminReportContext;

		public AdminReportsManager(string connectionString, string domainUser)
		{
			_adminReportContext = new DAL.Config.AdminReports(connectionString, domainUser);
		}

		public IEnumerable<dynamic> Indexes_Not_In_Index_FileGroup(string server, string database)
		{
			return _adminReportContext.Indexes_Not_In_Index_FileGroup(server, database);
		}

		public IEnumerable<dynamic> Indexes_With_Fragmentation_Gt_10(string server, string database)
		{
			return _adminReportContext.Indexes_With_Fragmentation_Gt_10(server, database);
		}

		public IEnumerable<dynamic> Last_Backup_Taken(string server, string database)
		{
			return _adminReportContext.Last_Backup_Taken(server, database);
		}

		public IEnumerable<dynamic> Most_Blocked_Queries(string server, string database)
		{
			return _adminReportContext.Most_Blocked_Queries(server, database);
		}

		public IEnumerable<dynamic> Most_Expensive_Queries(string server, string database)
		{
			return _adminReportContext.Most_Expensive_Queries(server, database);
		}

		public IEnumerable<dynamic> Server_Resources(string server, string database)
		{
			return _adminReportContext.Server_Resources(server, database);
		}

		public IEnumerable<dynamic> Unused_Indexes(string server, string database)
		{
			return _adminReportContext.Unused_Indexes(server, database);
		}

		public IEnumerable<dynamic> System_Properties(string server, string database)
		{
			return _adminReportContext.System_Properties(server, database);
		}
	}
}
