/*
 * Exception whose message names the unreachable or invalid database and server, keeping the cause
 * as the inner exception.
 */
using System;

namespace CYNOVIK.Libraries.Core.Exceptions
{
	public class InvalidOrUnavailableLogDatabaseException : Exception
	{
		public InvalidOrUnavailableLogDatabaseException(string serverName, string databaseName, Exception ex)
			: base("Inaccessible, or invalid database configuration. Database '" + databaseName + "' on Server " + serverName + " is either unavailable or does not exist.", ex)
		{
		}
	}
}
