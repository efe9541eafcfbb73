using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access for log points: the pairs of end point and message type that events have been
    /// seen on, each with the metrics counted for it.
    /// </summary>
    public class LogPoints : DataAccess
    {
        public LogPoints(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        /// <summary>
        /// Adds the counts and first/last seen times of a processing batch to the stored log points,
        /// creating the ones not stored yet, and returns the stored log points of the batch with their
        /// metrics.
        /// </summary>
        public List<LogPoint> Merge(List<LogPoint> logPoints)
        {
            Guid correlationId = SequentialGuid.NewSequentialGuid();

            DynamicParameters p = new DynamicParameters();
            // The whole batch goes as one table-valued parameter, so a merge is a single call.
            p.Add("@data", LogPointsTableType.Create(logPoints));
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return Query(p, "cnfg_LogPoints_Merge");
        }

        /// <summary>
        /// Log points on the end point or on the message type; a null id does not filter.
        /// </summary>
        public List<LogPoint> SelectByEndPointIdOrMessageTypeId(int? endPointId, int? messageTypeId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@endPointId", endPointId);
            p.Add("@messageTypeId", messageTypeId);

            return Query(p, "cnfg_LogPoints_SelectByEndPointIdOrMessageTypeId");
        }

        /// <summary>
        /// Log points holding any of the metrics; every metric must carry its id.
        /// </summary>
        public List<LogPoint> SelectByMetrics(List<Metric> metrics)
        {
            DynamicParameters p = new DynamicParameters();
            IdArrayTableType.AddIdTable(p, metrics.Select(m => m.MetricId.Value), "metricIds");

            return Query(p, "cnfg_LogPoints_SelectByMetrics");
        }

        /// <summary>
        /// Each row holds a log point, its end point, its message type and one of its metrics (NULL
        /// columns when it has none); rows of one log point are gathered into one object.
        /// </summary>
        private List<LogPoint> Query(DynamicParameters p, string procedureName)
        {
            var logPoints = new Dictionary<int, LogPoint>();

            using (SqlConnection conn = GetSqlConnection())
            {
                conn.Query<LogPoint, EndPoint, MessageType, Metric, LogPoint>(
                    procedureName,
                    (lp, ep, mt, m) =>
                    {
                        LogPoint current;
                        if (!logPoints.TryGetValue(lp.LogPointId.Value, out current))
                        {
                            current = lp;
                            current.EndPoint = ep;
                            current.MessageType = mt;
                            current.Metrics = new List<Metric>();
                            logPoints.Add(lp.LogPointId.Value, current);
                        }

                        if (m != null)
                        {
                            current.Metrics.Add(m);
                        }

                        return current;
                    },
                    p,
                    commandType: CommandType.StoredProcedure,
                    splitOn: "EndPointId,MessageTypeId,MetricId");
            }

            return logPoints.Values.ToList();
        }
    }
}
