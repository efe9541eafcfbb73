/*
 * Builds notification search fragments over [DistributedNotifications] aliased [DN]. The table
 * reference comes from the base class. JoinAlarmsMonitorViews adds joins to @alarmIds and
 * @monitorViewIds only when the search lists alarms or monitor views, so the surrounding batch
 * must declare those variables in that case.
 */
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log.NotificationSearch;
using System.Linq;
using System.Text;

namespace CYNOVIK.Libraries.DAL.Log.Helpers
{
    internal class NotificationSearchHelper : BaseLogDatabaseHelper
    {
        public NotificationSearchHelper(string connectionString, string currentUser) :
            base(connectionString, currentUser)
        {
            // Loads the operator list again, replacing the list the base constructor already
            // loaded.
            _mathematicalOperatorsContext = new MathematicalOperators(connectionString, currentUser);
            _mathematicalOperators = _mathematicalOperatorsContext.SelectAll();
        }

        internal string JoinAlarmsMonitorViews(LogDatabase logDatabase, SearchParameters searchParameters)
        {
            StringBuilder sbJoin = new StringBuilder();

            // An empty list adds no join, because joining an empty table would return no rows.
            if (searchParameters.Alarms != null && searchParameters.Alarms.Count > 0)
            {
                sbJoin.Append(string.Format(@"
 JOIN @alarmIds AS [A] ON [A].[Id] = [DN].[AlarmId]"));
            }

            if (searchParameters.MonitorViews != null && searchParameters.MonitorViews.Count > 0)
            {
                sbJoin.Append(string.Format(@"
 JOIN @monitorViewIds AS [MV] ON [MV].[Id] = [DN].[MonitorViewId]"));
            }

            return sbJoin.ToString();
        }

        internal string GetLogDatabase_DistributedNotifications(LogDatabase logDatabase)
        {
            return FormatLogDatabaseString(logDatabase, "[DistributedNotifications] AS [DN]");
        }
    }
}
