/*
 * Reads and writes metric values and metric log points through stored procedures. Writes and the
 * log point insert use Dapper with DynamicParameters. Value selects use SqlParameter lists, either
 * filling a DataTable that MetricValuesTableType turns back into metrics, or reading rows one by
 * one into MetricValue objects. Each helper gets its own connection from GetSqlConnection and
 * disposes it when its using block ends, so no connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model;
using Dapper;
using VALRITO.Models.Generic.Base.Time;
using VALRITO.Models.Generic.Base;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access class for leveled metrics
    /// </summary>
    public class Metrics : DataAccess
    {
        /// <summary>
        /// Metrics constructor
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="currentUser"></param>
        public Metrics(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        /// <summary>
        /// Merge Metric Values for metric log points
        /// </summary>
        /// <param name="metricsWithValues"></param>
        /// <param name="correlationId"></param>
        public void MergeValues(List<Metric> metricsWithValues, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            // The whole list goes to the procedure as one table-valued parameter, so a merge is a
            // single round trip however many metrics and values it holds.
            var dt = MetricValuesTableType.Create(metricsWithValues);
            p.Add("@data", dt);

            using (var conn = GetSqlConnection())
            {
                Execute(p, "cnfg_MetricValues_Merge");
            }
        }


        /// <summary>
        /// Select the values of the given metrics for the interval type and date time range
        /// </summary>
        /// <param name="metrics"></param>
        /// <param name="metricIntervalType"></param>
        /// <param name="dateTimeRange"></param>
        /// <returns></returns>
        public List<Metric> SelectValues(List<Metric> metrics, MetricIntervalTypes metricIntervalType, DateTimeRange dateTimeRange)
        {
            var sp = new List<SqlParameter>();
            // Only the ids go to the procedure. MetricId.Value is read for each metric, so every
            // metric passed in needs its id set.
            IdArrayTableType.AddIdTable(sp, metrics.Select(m => m.MetricId.Value), "metricIds");
            // The enum is sent as its integer value to match the Int parameter type.
            sp.Add(new SqlParameter("@metricIntervalType", SqlDbType.Int) { Value = Convert.ToInt32(metricIntervalType) });
            sp.Add(new SqlParameter("@dateTimeStart", DbType.DateTime2) { Value = dateTimeRange.Start });
            sp.Add(new SqlParameter("@dateTimeEnd", DbType.DateTime2) { Value = dateTimeRange.End });
            // The raw table is handed back with the original metrics and interval type, and
            // GetMetrics builds the returned list from them.
            var dt = QueryDataTable(sp, "cnfg_MetricValues_SelectByIds");

            return MetricValuesTableType.GetMetrics(metrics, dt, metricIntervalType);
        }

        /// <summary>
        /// Select values for the metric intervals that snap to the metric interval log points
        /// </summary>
        /// <param name="metricIntervalType"></param>
        /// <param name="dateTimeRange"></param>
        /// <returns></returns>
        public List<MetricValue> SelectValuesInLogPoints(MetricIntervalTypes metricIntervalType, DateTimeRange dateTimeRange)
        {
            var sp = new List<SqlParameter>()
            {
                new SqlParameter("@metricIntervalType", SqlDbType.Int) { Value = Convert.ToInt32(metricIntervalType) },
                new SqlParameter("@dateTimeStart", DbType.DateTime2) { Value = dateTimeRange.Start },
                new SqlParameter("@dateTimeEnd", DbType.DateTime2) { Value = dateTimeRange.End }
            };

            // The three-argument overload is chosen here. It stamps metricIntervalType on every
            // returned value instead of reading it from the rows.
            return Query(sp, "cnfg_MetricValues_SelectInLogPoints", metricIntervalType);
        }

        /// <summary>
        /// Insert single metric value with the given log point into the DB.
        /// Used on startup to initialize facility evaluation metric log points with possible expansion for other types
        /// </summary>
        /// <param name="logPoint"></param>
        /// <param name="metric"></param>
        /// <param name="correlationId"></param>
        /// <returns></returns>
        public Metric InsertInLogPoint(LogPoint logPoint, Metric metric, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@logPointId", logPoint.LogPointId.Value);
            p.Add("@name", metric.Name);
            // The metric's MetricIntervalTypes property is passed as is.
            p.Add("@metricIntervalTypes", metric.MetricIntervalTypes);
            p.Add("@metricDataType", metric.MetricDataType);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            // Single throws unless the procedure returns exactly one row, so an insert that yields
            // no row or several rows fails here.
            return Query(p, "cnfg_MetricsInLogPoints_Insert").Single();
        }

        /// <summary>
        /// Runs a Dapper stored procedure call and maps each row to a Metric by column name.
        /// </summary>
        private List<Metric> Query(DynamicParameters p, string procedureName)
        {
            using (var conn = GetSqlConnection())
            {
                // buffered: true reads every row into memory before the using block disposes the
                // connection, so the returned list stays usable afterwards.
                return conn.Query<Metric>(
                    procedureName,
                    p,
                    commandType: System.Data.CommandType.StoredProcedure,
                    buffered: true).ToList();
            }
        }

        /// <summary>
        /// Runs a procedure and copies its whole result set into a DataTable.
        /// </summary>
        private DataTable QueryDataTable(List<SqlParameter> p, string procedureName)
        {
            var dt = new DataTable();

            using (var conn = GetSqlConnection())
            {
                using (var command = new SqlCommand(procedureName, conn))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddRange(p.ToArray());
                    // The timeout is set to 300 seconds, well above the SqlCommand default of 30,
                    // to allow for large id lists and wide date ranges.
                    command.CommandTimeout = 300;

                    using (SqlDataAdapter da = new SqlDataAdapter(command))
                    {
                        da.Fill(dt);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Streams rows from a procedure into MetricValue objects.
        /// </summary>
        private List<MetricValue> Query(List<SqlParameter> sqlParameters, string procedureName, MetricIntervalTypes metricIntervalType)
        {
            var output = new List<MetricValue>();

            using (var conn = GetSqlConnection())
            {
                using (var command = GetSqlCommand(conn, procedureName, sqlParameters))
                {
                    // Columns are read by position, so the procedure must return the date time
                    // first and the value second.
                    var r = command.ExecuteReader();
                    while (r.Read())
                    {
                        var datetime = r.GetDateTime(0);
                        // Reading the value is left to MetricValuesTableType, which decodes column
                        // 1.
                        var value = MetricValuesTableType.ReadValue(r, 1);

                        output.Add(new MetricValue()
                        {
                            Value = value,
                            MetricIntervalType = metricIntervalType,
                            DateTime = datetime
                        });
                    }
                }
            }

            // If the procedure returns no rows, an empty list is returned rather than null.
            return output;
        }
    }
}
