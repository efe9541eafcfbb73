/*
 * Runs one administrative database command with no parameters and rethrows any failure as a new
 * exception whose message names the base class's database and server, keeping the original as the
 * inner exception.
 */
namespace CYNOVIK.Libraries.DAL.Log
{
  using System;
  using System.Data.SqlClient;

  public class Admin : CYNOVIK.Libraries.DAL.Base.DataAccess
  {
    public Admin(string connectionString)
      : base(connectionString, "")
    {
    }

    public virtual void PurgeAllLogDatabases()
    {
      try
      {
        using (var con = GetSqlConnection())
        using (var cmd = GetSqlCommand(con, "Log_Admin_CleanUpAndShrinkAllLogDatabases", (SqlParameter)null))
        {
          cmd.ExecuteNonQuery();
        }
      }
      catch (Exception ex)
      {
        throw new Exception(string.Format("Failed to purge log databases using config database '{0} on database server '{1}'. {2}Exception details: {3}", DatabaseName, DatabaseServerName, "\r\n", ex.Message), ex);
      }
    }
  }
}
