/*
 * Reads and writes alarm configuration through one alarm context. In SelectAll and CountAll the
 * first argument is true for the "All" methods and false for the "Active" ones, and the paged
 * forms also pass a filter and an ordering text. Beyond plain lookups, the context keeps a
 * recurrence for each alarm and monitor view pair, along with the last status code and time sent
 * for it. Save picks insert or update by whether AlarmId is set, and Restore loads the alarm,
 * clears IsDeleted and updates it.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    public class AlarmManager
    {
        /// <summary>
        /// The single context behind every method; it is never replaced after construction.
        /// </summary>
        readonly DAL.Config.Alarms _alarmContext;

        public AlarmManager(string connectionString, string domainUser)
        {
            _alarmContext = new DAL.Config.Alarms(connectionString, domainUser);
        }

        public IList<Alarm> GetAll()
        {
            return _alarmContext.SelectAll(true);
        }

        public IList<Alarm> GetAllActive()
        {
            return _alarmContext.SelectAll(false);
        }

        public IList<Alarm> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            // ToList enumerates the paged result at once, so the caller gets a filled list rather
            // than a deferred sequence.
            return _alarmContext.SelectAll(true, numberOfItems, page, filter, orderBy).ToList();
        }

        public IList<Alarm> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            return _alarmContext.SelectAll(false, numberOfItems, page, filter, orderBy).ToList();
        }

        public int CountAll(string filter = "")
        {
            return _alarmContext.CountAll(true, filter);
        }

        public int CountAllActive(string filter = "")
        {
            return _alarmContext.CountAll(false, filter);
        }

        [System.Obsolete("Use GetById")]
        public Alarm GetByKey(int alarmId)
        {
            return GetById(alarmId);
        }

        public Alarm GetById(int alarmId)
        {
            return _alarmContext.SelectById(alarmId);
        }

        public IList<Alarm> GetAllByMonitorView(int monitorViewId)
        {
            return _alarmContext.SelectForMonitorView(monitorViewId);
        }

        public AlarmRecurrence GetRecurrenceForAlarmInMonitorView(int alarmId, int monitorViewId)
        {
            return _alarmContext.SelectRecurrenceForAlarmInMonitorView(alarmId, monitorViewId);
        }

        /// <summary>
        /// Writes the last status code and time sent for one alarm and monitor view pair; the pair,
        /// not the alarm alone, identifies the record being updated.
        /// </summary>
        public void SetSentForAlarmInMonitorView(int alarmId, int monitorViewId, MonitorStatusCode lastSentStatusCode, System.DateTime lastSentDateTime)
        {
            _alarmContext.UpdateSentForAlarmInMonitorView(alarmId, monitorViewId, lastSentStatusCode, lastSentDateTime);
        }

        public Alarm Insert(Alarm alarm)
        {
            return _alarmContext.Insert(alarm);
        }

        public void Delete(Alarm alarm)
        {
            // Casting the nullable AlarmId to int throws InvalidOperationException when the alarm
            // has no id, so only saved alarms can be deleted.
            _alarmContext.Delete((int)alarm.AlarmId);
        }

        public Alarm Restore(int alarmId)
        {
            // This assumes the alarm exists; if GetById returned null, setting IsDeleted on the
            // next line would throw NullReferenceException.
            Alarm alarm = GetById(alarmId);
            alarm.IsDeleted = false;

            return _alarmContext.Update(alarm);
        }

        public virtual Alarm Save(Alarm alarm)
        {
            // A null AlarmId marks a new alarm and goes to Insert, while any set id goes to
            // Update; each branch returns the context's result.
            if (alarm.AlarmId.HasValue)
                return _alarmContext.Update(alarm);
            else
                return _alarmContext.Insert(alarm);
        }

        public Alarm UpdatePlugin(Alarm alarm)
        {
            return _alarmContext.UpdatePlugin(alarm);
        }
    }
}
