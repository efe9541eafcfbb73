/*
 * Writes and reads object status rows for a device through stored procedures, with rows mapped by
 * Dapper onto DpObjectStatus. Writing is batched: CreateObjectStatusTableType builds an empty
 * DataTable in the shape of a SQL table type, and CreateDataRowFromObjectStatus fills one row per
 * status. The caller adds those rows to the table and passes it to BulkInsert, which sends the
 * whole table as a single table-valued parameter. The constructor tests the connection once and
 * records the result in CanConnect instead of throwing.
 */
using Dapper;
using CYNOVIK.MonitorAgent.DataPower.DAL.Base;
using CYNOVIK.MonitorAgent.DataPower.Models.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace CYNOVIK.MonitorAgent.DataPower.DAL.Data
{
    public class ObjectStatusDataAccess : DataAccess
    {
        private bool canConnect;
        public bool CanConnect { get { return canConnect; } }

        /// <summary>
        /// A failed test connection is only logged; the constructor leaves CanConnect false and
        /// returns normally.
        /// </summary>
        public ObjectStatusDataAccess(string connectionString)
            : base(connectionString)
        {
            try
            {
                GetSqlConnection().Dispose();
                canConnect = true;
            }
            catch (Exception ex)
            {
                canConnect = false;
                try
                {
                    var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                    builder.TryGetValue("server", out object server);
                    builder.TryGetValue("database", out object db);
                    _log.Error(string.Format("Could not connect to {0} on server {1}", db, server), ex);
                }
                catch
                {
                    _log.Error("ConnectionString is not correct formated", ex);
                }
            }
        }

        /// <summary>
        /// Insert a list of object status in one command
        /// </summary>
        internal void BulkInsert(DataTable data)
        {
            // The table should come from CreateObjectStatusTableType, since its type name and
            // column layout are what the procedure receives.
            using (var c = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                // Dapper sends a DataTable parameter as a table-valued parameter, so all rows
                // reach the procedure in one call.
                p.Add("@data", data);
                c.Execute("ObjectStatus_BulkInsert", p, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// The columns are added in a fixed order because table-valued parameter columns map to the
        /// SQL table type by position, so this order must match that type. Changing, adding or
        /// reordering a column here needs the same change in the database type.
        /// </summary>
        internal static DataTable CreateObjectStatusTableType()
        {
            var result = new DataTable();
            // SetTypeName is Dapper's extension that names the SQL table type the table is sent
            // as.
            result.SetTypeName("ObjectStatusTableType");
            result.Columns.Add(new DataColumn("DataPowerId", typeof(Guid)));
            result.Columns.Add(new DataColumn("Instance", typeof(string)));
            result.Columns.Add(new DataColumn("Class", typeof(int)));
            result.Columns.Add(new DataColumn("OpState", typeof(int)));
            result.Columns.Add(new DataColumn("AdminState", typeof(int)));
            // Only the five text columns from Name to Node are marked nullable; the rows below
            // store DBNull in them when a value is missing.
            result.Columns.Add(new DataColumn("Name", typeof(string)) { AllowDBNull = true });
            result.Columns.Add(new DataColumn("EventCode", typeof(string)) { AllowDBNull = true });
            result.Columns.Add(new DataColumn("ErrorCode", typeof(string)) { AllowDBNull = true });
            result.Columns.Add(new DataColumn("ConfigState", typeof(int)));
            result.Columns.Add(new DataColumn("Domain", typeof(string)) { AllowDBNull = true });
            result.Columns.Add(new DataColumn("Node", typeof(string)) { AllowDBNull = true });
            return result;
        }

        /// <summary>
        /// NewRow only creates a row in the table's shape. The caller must still add it with
        /// data.Rows.Add, or it is not sent.
        /// </summary>
        internal static DataRow CreateDataRowFromObjectStatus(DataTable data, DpObjectStatus objectStatus)
        {
            var result = data.NewRow();
            result["DataPowerId"] = objectStatus.DataPowerId;
            result["Instance"] = objectStatus.Instance;
            // Class, OpState and AdminState are cast to int to fit the int columns of the table
            // type.
            result["Class"] = (int)objectStatus.Class;
            result["OpState"] = (int)objectStatus.OpState;
            result["AdminState"] = (int)objectStatus.AdminState;

            if (objectStatus.Name != null)
            {
                result["Name"] = objectStatus.Name;
            }
            else
            {
                // A missing value is stored as DBNull.Value so that it reaches the database as SQL
                // NULL.
                result["Name"] = DBNull.Value;
            }

            if (objectStatus.EventCode != null)
            {
                result["EventCode"] = objectStatus.EventCode;
            }
            else
            {
                result["EventCode"] = DBNull.Value;
            }

            if (objectStatus.ErrorCode != null)
            {
                result["ErrorCode"] = objectStatus.ErrorCode;
            }
            else
            {
                result["ErrorCode"] = DBNull.Value;
            }

            // Assigned without a cast, unlike the three other int columns above.
            result["ConfigState"] = objectStatus.ConfigState;

            if (objectStatus.Domain != null)
            {
                result["Domain"] = objectStatus.Domain;
            }
            else
            {
                result["Domain"] = DBNull.Value;
            }

            if (objectStatus.Node != null)
            {
                result["Node"] = objectStatus.Node;
            }
            else
            {
                result["Node"] = DBNull.Value;
            }

            return result;
        }

        internal List<DpObjectStatus> SelectAll(Guid dataPowerId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@dataPowerId", dataPowerId);
            parameters.Add("@wherePart", "");

            // ToList returns an empty list when no rows come back.
            return Query("ObjectStatus_SelectAll", parameters).ToList();
        }

        /// <summary>
        /// Executes a query acording to the stored procedure and parameters given
        /// </summary>
        private IEnumerable<DpObjectStatus> Query(string storedProcedure, DynamicParameters p)
        {
            using (var c = GetSqlConnection())
            {
                // Buffered, so all rows are read before the using block disposes the connection.
                return c.Query<DpObjectStatus>(storedProcedure, p, buffered: true, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Delete a intance in a datapower
        /// </summary>
        internal void Delete(Guid dataPowerId, Guid objectStatusId)
        {
            // Opens its own connection and runs the delete procedure for one object status id on
            // one device, under the default timeout.
            using (var c = GetSqlConnection())
            {
                DynamicParameters p = new DynamicParameters();
                p.Add("@dataPowerId", dataPowerId);
                p.Add("@objectStatusId", objectStatusId);
                c.Execute("ObjectStatus_Delete", p, commandType: CommandType.StoredProcedure);
            }
        }
    }
}
