/*
 * Runs the stored procedure cnfg_Admin_PurgeBizTalkTrackingDatabase, with a connection and command
 * from the inherited data-access helpers, and rethrows any failure wrapped in a new exception.
 */
using System;
using System.Data.SqlClient;
using valrito_IM_DAL_DA = global::CYNOVIK.Libraries.DAL.Base.DataAccess;

namespace CYNOVIK.Libraries.DAL.Config.Microsoft.BizTalk.DTA
{
    /// <summary>
    /// BizTalk tracking database administration DAO
    /// </summary>
    public class Admin : valrito_IM_DAL_DA
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        public Admin(string connectionString)
            :
            base(connectionString)
        {
        }



        /// <summary>
        /// Purges the BizTalk tracking database.
        /// </summary>

        public void Purge()
        {
            try
            {
                // The nested using blocks dispose the command and then the connection, even when
                // execution throws.
                using (var con = GetSqlConnection())
                {
                    // The cast gives the null argument a type, so the compiler picks the
                    // GetSqlCommand overload that takes one SqlParameter.
                    using (var command = GetSqlCommand(con, "cnfg_Admin_PurgeBizTalkTrackingDatabase", (SqlParameter)null))
                    {
                        // No rows are read, and the affected-row count is discarded.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                // The original exception stays as InnerException, and its message is appended to
                // the new one.
                throw new Exception("Failed to purge BizTalk tracking database " + e.Message, e);
            }

        }



    }
}
