using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Core
{
    public class LogPointManager : BaseManager
    {
        private readonly DAL.Config.LogPoints logPointContext;

        public LogPointManager(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
            logPointContext = new DAL.Config.LogPoints(connectionString, currentUser);
        }

        /// <summary>
        /// Sends the whole list to the data layer in one merge and returns its result list.
        /// </summary>
        public List<LogPoint> Merge(List<LogPoint> logPoints)
        {
            return logPointContext.Merge(logPoints);
        }

        /// <summary>
        /// Fetches list of Log Points that has designated endpoint or message type id.
        /// </summary>
        /// <param name="endPointId">Which endpoint's log points to search for.</param>
        /// <param name="messageTypeId">Which message type's log points to search for.</param>
        /// <returns>List of Log Points.</returns>
        public List<LogPoint> GetByEndPointIdOrMessageTypeId(int? endPointId, int? messageTypeId)
        {
            return logPointContext.SelectByEndPointIdOrMessageTypeId(endPointId, messageTypeId);
        }

        /// <summary>
        /// Fetches list of Log Points from designated Metrics
        /// </summary>
        /// <param name="metrics">Metrics to fetch Log Points for.</param>
        /// <returns>List of Log Points.</returns>
        public List<LogPoint> GetByMetrics(List<Metric> metrics)
        {
            return logPointContext.SelectByMetrics(metrics);
        }
    }
}
