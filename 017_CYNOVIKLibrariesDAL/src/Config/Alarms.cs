/*
 * Reads and writes alarm configuration through stored procedures, mapping the results onto Alarm
 * and AlarmRecurrence models with Dapper. Selects, inserts and updates go through the private
 * Query helper, which builds each Alarm from a row and attaches its AlarmAssembly and Stylesheet.
 * Recurrence reads use QueryRecurrence, which attaches up to four TimeInterval objects. Delete and
 * the recurrence status update return nothing and run inside a TransactionScope; Insert, Update
 * and UpdatePlugin return the alarm mapped from the procedure's result. Writes that record who
 * made a change pass the inherited currentUser as @domainUser.
 */
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class Alarms : CYNOVIK.Libraries.DAL.Base.DataAccess
    {
        public Alarms(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        public int CountAll(bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }

            return Count(p, "cnfg_Alarms_CountAll");
        }

        /// <summary>
        /// In this paged overload, filter is skipped only when it is null or empty, but orderBy is
        /// also skipped when it is whitespace only. So a filter of spaces is still sent, while an
        /// orderBy of spaces is not.
        /// </summary>
        public System.Collections.Generic.IList<Alarm> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }

            return Query(p, "cnfg_Alarms_SelectAll").ToList();
        }

        public System.Collections.Generic.IList<Alarm> SelectAll(bool includeDeleted, string filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@s", filter);
            }

            return Query(p, "cnfg_Alarms_SelectAll").ToList();
        }

        public System.Collections.Generic.IList<Alarm> SelectAll(bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_Alarms_SelectAll").ToList();
        }

        /// <summary>
        /// The true argument turns any call to this method into a compile error; the method only
        /// forwards to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public Alarm GetByKey(int alarmId)
        {
            return SelectById(alarmId);
        }

        /// <summary>
        /// Returns null when the procedure yields no row. Insert and Update use First instead and
        /// throw InvalidOperationException on an empty result.
        /// </summary>
        public Alarm SelectById(int alarmId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@alarmId", alarmId);

            return Query(p, "cnfg_Alarms_SelectByKey").FirstOrDefault();
        }

        public void Delete(int alarmId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@alarmId", alarmId);
            p.Add("@domainUser", currentUser);

            // If the scope is left without reaching Complete, for example because Execute throws,
            // the transaction is rolled back. Required joins an ambient transaction when one
            // exists.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                using (SqlConnection cn = GetSqlConnection())
                {
                    cn.Execute("cnfg_Alarms_Delete", p, commandType: CommandType.StoredProcedure);
                }
                scope.Complete();
            }
        }

        public Alarm Insert(Alarm alarm)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", alarm.Name);
            p.Add("@pluginGUID", alarm.Assembly.PluginGUID);
            p.Add("@description", alarm.Description);
            p.Add("@website", alarm.WebSite);
            p.Add("@stylesheetId", alarm.Stylesheet == null ? null : (int?)alarm.Stylesheet.StylesheetId);
            p.Add("@settings", alarm.Settings);
            p.Add("@settingsSchema", alarm.SettingsSchema);
            p.Add("@usingStylesheet", alarm.UsingStylesheet);
            p.Add("@specificOptionsSchema", alarm.SpecificOptionsSchema);
            p.Add("@specificOptions", alarm.SpecificOptions);
            p.Add("@version", alarm.Assembly.Version);
            p.Add("@domainUser", currentUser);

            return Query(p, "cnfg_Alarms_Insert").First();
        }

        /// <summary>
        /// Sends only the description, website, deleted flag, stylesheet and settings. Name, plugin
        /// GUID, schemas, options and version are sent by UpdatePlugin instead.
        /// </summary>
        public Alarm Update(Alarm alarm)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@alarmId", alarm.AlarmId);
            p.Add("@description", alarm.Description);
            p.Add("@website", alarm.WebSite);
            p.Add("@isDeleted", ((ConfigDeletedItem)alarm).IsDeleted);
            p.Add("@stylesheetId", alarm.Stylesheet == null ? null : (int?)alarm.Stylesheet.StylesheetId);
            p.Add("@settings", alarm.Settings);
            p.Add("@domainUser", currentUser);

            return Query(p, "cnfg_Alarms_Update").First();
        }

        public Alarm UpdatePlugin(Alarm alarm)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@alarmId", alarm.AlarmId);
            p.Add("@name", alarm.Name);
            p.Add("@pluginGUID", alarm.Assembly.PluginGUID);
            p.Add("@settingsSchema", alarm.SettingsSchema);
            p.Add("@usingStylesheet", alarm.UsingStylesheet);
            p.Add("@specificOptionsSchema", alarm.SpecificOptionsSchema);
            p.Add("@specificOptions", alarm.SpecificOptions);
            p.Add("@isDeleted", ((ConfigDeletedItem)alarm).IsDeleted);
            p.Add("@version", alarm.Assembly.Version);
            p.Add("@domainUser", currentUser);

            return Query(p, "cnfg_Alarms_UpdatePlugin").First();
        }

        public System.Collections.Generic.List<Alarm> SelectForMonitorView(int monitorViewId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", monitorViewId);

            return Query(p, "cnfg_Alarms_SelectByMessageViewId").ToList();
        }

        public AlarmRecurrence SelectRecurrenceForAlarmInMonitorView(int alarmId, int monitorViewId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@alarmId", alarmId);
            p.Add("@messageViewId", monitorViewId);

            return QueryRecurrence(p, "cnfg_AlarmRecurrence_SelectByAlarmIdAndMessageViewId").FirstOrDefault();
        }

        /// <summary>
        /// The status code enum is sent as its integer value.
        /// </summary>
        public void UpdateSentForAlarmInMonitorView(int alarmId, int monitorViewId, MonitorStatusCode lastSentStatusCode, DateTime lastSentDateTime)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@alarmId", alarmId);
            p.Add("@messageViewId", monitorViewId);
            p.Add("@lastSentStatusCode", (int)lastSentStatusCode);
            p.Add("@lastSent", lastSentDateTime);

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                using (SqlConnection cn = GetSqlConnection())
                {
                    cn.Execute("cnfg_AlarmRecurrence_UpdateStatusByAlarmIdAndMessageViewId", p, commandType: CommandType.StoredProcedure);
                }
                scope.Complete();
            }
        }

        /// <summary>
        /// Each row is split at the four named id columns. Columns before WarningTimeIntervalId
        /// fill the AlarmRecurrence, and each later group fills one TimeInterval in this order:
        /// warning, error, unavailable, connection error.
        /// </summary>
        private System.Collections.Generic.IEnumerable<AlarmRecurrence> QueryRecurrence(DynamicParameters p, string procedureName)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                return cn.Query<AlarmRecurrence, TimeInterval, TimeInterval, TimeInterval, TimeInterval, AlarmRecurrence>(procedureName,
                    (ar, wti, eti, uti, sti) =>
                    {
                        // An interval is attached only when Dapper produced an object and its
                        // TimeIntervalId has a value. Otherwise the property keeps whatever value
                        // AlarmRecurrence already held.
                        if (wti != null)
                        {
                            if (wti.TimeIntervalId.HasValue)
                                ar.WarningTimeInterval = wti;
                        }
                        if (eti != null)
                        {
                            if (eti.TimeIntervalId.HasValue)
                                ar.ErrorTimeInterval = eti;
                        }
                        if (uti != null)
                        {
                            if (uti.TimeIntervalId.HasValue)
                                ar.UnavailableTimeInterval = uti;
                        }
                        if (sti != null)
                        {
                            if (sti.TimeIntervalId.HasValue)
                                ar.ConnectionErrorTimeInterval = sti;
                        }
                        return ar;
                    }, p, buffered: true, splitOn: "WarningTimeIntervalId,ErrorTimeIntervalId,UnavailableTimeIntervalId,ConnectionErrorTimeIntervalId",
                    commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Columns before PluginGUID map to Alarm, those from PluginGUID up to StylesheetId map to
        /// AlarmAssembly, and the rest map to Stylesheet. Buffering loads all rows before the
        /// connection is disposed.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Alarm> Query(DynamicParameters p, string procedureName)
        {
            using (SqlConnection cn = GetSqlConnection())
            {
                return cn.Query<Alarm, AlarmAssembly, Stylesheet, Alarm>(procedureName, (a, aa, s) =>
                {
                    a.Assembly = aa;
                    a.Stylesheet = s;
                    return a;
                }, p, buffered: true, splitOn: "PluginGUID,StylesheetId", commandType: CommandType.StoredProcedure);
            }
        }
    }
}
