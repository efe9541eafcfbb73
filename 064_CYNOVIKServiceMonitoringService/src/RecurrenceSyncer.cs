/*
 * Resends recurring alarms for monitor views once the interval set for the last reported status
 * has passed. The constructor builds one set of data managers from the service connection string
 * and user. Sync walks every view with recurrences and derives the view's status from its
 * resources. For each alarm that allows recurrence, it picks the interval that matches the
 * recurrence's last sent status. When ResendIntervalDateCheck finds that interval elapsed,
 * ExecuteAlarm sends the alarm through the matching plugin, saves history and records the new sent
 * status and UTC time, which the next pass compares against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Service.MonitoringService.Models;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.ProductSecurity;
using VALRITO.Libraries.Common.ProductSecurity;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Service.MonitoringService
{
    /// <summary>
    /// Handles synchronizing recurrences with Monitor Views
    /// </summary>
    public class RecurrenceSyncer
    {
        /// <summary>
        /// The managers are created once per instance in the constructor, all with the same
        /// connection string and user, and are reused on every Sync pass.
        /// </summary>
        private AlarmManager alarmManager;            
        private DistributedNotificationManager distributedNotificationManager;
        protected readonly AuditManager auditManager;
        private readonly SystemParameterManager systemParameterManager;
        private MonitorViewManager monitorViewManager;
        private ResourceManager resourceManager;
        private StylesheetManager stylesheetManager;

        /// <summary>
        /// Cast from the interface in the constructor; ExecuteAlarm reads AlarmPlugins from it and
        /// passes it on to the alarm object helper.
        /// </summary>
        private ExtendedServiceSettings _settings;

        public RecurrenceSyncer(ref IServiceSettings settings, string currentUser)
        {
            // An InvalidCastException here ends construction if the settings passed in are not the
            // extended type.
            _settings = (ExtendedServiceSettings)settings;

            // The stopwatch times only the manager creation below, and the elapsed milliseconds go
            // to trace output.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            alarmManager = new AlarmManager(settings.ConnectionString, currentUser);
            distributedNotificationManager = new DistributedNotificationManager(settings.ConnectionString, currentUser);
            auditManager = new AuditManager(settings.ConnectionString, currentUser);
            monitorViewManager = new MonitorViewManager(settings.ConnectionString, currentUser);
            resourceManager = new ResourceManager(settings.ConnectionString, currentUser);
            stylesheetManager = new StylesheetManager(settings.ConnectionString, currentUser);

            stopwatch.Stop();
            Log(string.Format("Time elapsed in constructor: {0} ms", stopwatch.Elapsed.TotalMilliseconds));
            stopwatch.Reset();
        }

        /// <summary>
        /// Synchronize recurrences with Monitor Views
        /// </summary>
        /// <returns></returns>
        public bool Sync()
        {
            // Every exception is traced and false is returned; a failure in one view does not
            // stop the rest of this pass.
            bool synced = true;
            // This outer try covers loading the view list; if that load fails, nothing is
            // processed and false is returned at once, while failures inside one view let the loop
            // go on.
            try
            {
                // Get all Monitor Views which have recurrences
                var monitorViews = this.monitorViewManager.GetMonitorViewsByRecurrence();

                // If there are any monitor views with recurrences check if their send time has past, if so, send an alarm and delete/update the database entity
                if (monitorViews.Count > 0)
                {
                    foreach (var monitorView in monitorViews)
                    {
                        try
                        {
                            // Starting from NotSet means a view with no resources, or only NotSet
                            // ones, keeps NotSet and is skipped below.
                            MonitorStatusCode latestMonitorViewStatusCode = MonitorStatusCode.NotSet;

                            var resources = resourceManager.GetAllByMessageViewId(monitorView.MonitorViewId.Value).ToList();
                            //Logic to find out the worst monitor view status code
                            //Problem here is that the Monitor View's status code is not set yet when the recurrence procesor runs
                            foreach (var r in resources) {
                                // Codes are compared by enum value, so the highest expected code
                                // among the resources wins; for example, resources at NotSet, at a
                                // lower code and at a higher code give the view the higher code.
                                if (r.ExpectedStatusCode > latestMonitorViewStatusCode) {
                                    latestMonitorViewStatusCode = r.ExpectedStatusCode;
                                }
                            }
                            monitorView.StatusCode = latestMonitorViewStatusCode;
                            // Only resources with a code above NotSet are kept; ExecuteAlarm logs
                            // their count and builds the alarm object from this filtered list.
                            monitorView.Resources = resources.Where(r => r.ExpectedStatusCode > MonitorStatusCode.NotSet).ToList();

                            //This ensures no alarm will be sent for this Monitor View.
                            if (MonitorStatusCode.NotSet == monitorView.StatusCode) {
                                continue;
                            }

                            // The alarms come from the view itself, and alarms without
                            // AllowRecurrence are never resent here.
                            foreach (var alarm in monitorView.Alarms)
                            {
                                if (alarm.AllowRecurrence)
                                {
                                    // The alarm is reloaded by id, then the view's own options and
                                    // stylesheet id are laid over it, so the send uses the
                                    // settings of this view.
                                    var currentAlarm = this.alarmManager.GetById(alarm.AlarmId.Value);
                                    currentAlarm.SpecificOptions = alarm.SpecificOptions; // set the thorttling value to the alarm so AlarmConvertModelContract works :P
                                    currentAlarm.SpecificStylesheetId = alarm.SpecificStylesheetId;

                                    // A recurrence is stored per alarm and view pair, so the same
                                    // alarm can have different intervals and last sent data in
                                    // different views.
                                    currentAlarm.Recurrence = this.alarmManager.GetRecurrenceForAlarmInMonitorView(currentAlarm.AlarmId.Value, monitorView.MonitorViewId.Value);
                                    if (currentAlarm.Recurrence != null && !currentAlarm.Recurrence.TemporarilyDisableRecurrence)
                                    {
                                        // The branch follows the status recorded when the alarm
                                        // was last sent, not the status just derived. A null
                                        // interval for that status means no resend, and a last
                                        // sent code outside these four cases sends nothing.
                                        if (currentAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.Warning) // Warning
                                        { // Check if recurrence warning interval has past since last sent date
                                            if (currentAlarm.Recurrence.WarningTimeInterval != null)
                                            {
                                                // True once LastSent plus the warning interval is at
                                                // or before the current UTC time; ExecuteAlarm
                                                // writes LastSent in UTC, so both sides use the same
                                                // clock.
                                                if (ResendIntervalDateCheck(currentAlarm.Recurrence.WarningTimeInterval, currentAlarm.Recurrence.LastSent))
                                                {
                                                    this.ExecuteAlarm(monitorView, currentAlarm);
                                                }
                                            }
                                        }
                                        else if (currentAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.Error) // Error
                                        { // Check if recurrence error interval has past since last sent date
                                            if (currentAlarm.Recurrence.ErrorTimeInterval != null)
                                            {
                                                if (ResendIntervalDateCheck(currentAlarm.Recurrence.ErrorTimeInterval, currentAlarm.Recurrence.LastSent))
                                                {
                                                    this.ExecuteAlarm(monitorView, currentAlarm);
                                                }
                                            }
                                        }
                                        else if (currentAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.NotAvailable) // Not available
                                        {
                                            if (currentAlarm.Recurrence.UnavailableTimeInterval != null)
                                            {
                                                if (ResendIntervalDateCheck(currentAlarm.Recurrence.UnavailableTimeInterval, currentAlarm.Recurrence.LastSent))
                                                {
                                                    this.ExecuteAlarm(monitorView, currentAlarm);
                                                }
                                            }
                                        }
                                        else if (currentAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.NoConnectionMonitorAgent) // No connection to Monitor Agent
                                        {
                                            {
                                                if (currentAlarm.Recurrence.ConnectionErrorTimeInterval != null)
                                                {
                                                    if (ResendIntervalDateCheck(currentAlarm.Recurrence.ConnectionErrorTimeInterval, currentAlarm.Recurrence.LastSent))
                                                    {
                                                        this.ExecuteAlarm(monitorView, currentAlarm);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing view is traced and the pass goes on with the next one.
                            this.Log(ex.ToString());
                            // The flag only ever turns false, so one failing view makes the whole
                            // pass report false even if other views, or earlier alarms of the same
                            // view, were sent.
                            synced = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log(ex.ToString());
                return false;
            }

            return synced;
        }

        /// <summary>
        /// Execute the alarm
        /// </summary>
        /// <param name="monitorView"></param>
        /// <param name="alarm"></param>
        private void ExecuteAlarm(MonitorView monitorView, Alarm alarm)
        {
            // Version, environment and customer are read before the try, so a failure here, like
            // the product status check below, goes up to Sync instead of being audited.
            var productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string environment = this.systemParameterManager.GetByKey(SystemParameterKeys.EnvironmentName).Value;
            var customer = this.systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value;
            // Throws when the product key is invalid; this happens before the try, so the
            // exception goes up to Sync and ends this view's part of the pass.
            var productStatus = this.GetProductStatus();
            // The plugin is matched by an AlarmPluginId equal to the alarm id. First throws when
            // none matches, and because this is outside the try, that exception reaches the
            // per-view handler in Sync.
            var alarmPlugin = _settings.AlarmPlugins.Where(ap => ap.AlarmPluginId == alarm.AlarmId).First();
            // A new sequential id is made for each execution and is passed to SaveHistory as the
            // delivery id.
            var deliveryId = (Guid)SequentialGuid.NewSequentialGuid();

            try
            {
                this.Log(string.Format("Executing alarm [Id={0}].", alarmPlugin.AlarmPluginId));
                this.Log(string.Format("Number of resources '{0}', Environment '{1}', Customer '{2}', Version '{3}'.", monitorView.Resources.Count, environment, customer, productVersion));

                // The helper gets a one-view list and the view's filtered resources; a null result
                // is turned into an exception below so that it is audited.
                AlarmObject alarmObject = Helpers.AlarmConvertModelContractHelper.CreateAlarmObject(new List<MonitorView>() { monitorView }, monitorView.Resources.ToList(), environment, customer, productVersion, _settings); // set the alarmObject status to check if recurrence

                if (alarmObject != null)
                {
                    alarmObject.ProductStatus = productStatus;

                    Stylesheet stylesheet = null;

                    // With UsingStylesheet off, no stylesheet is used. Otherwise the view-specific
                    // stylesheet is loaded by id when one is set, else the alarm's own is used,
                    // and either is reduced by CreateLightStylesheet before sending.
                    if (alarm.UsingStylesheet)
                    {
                        if (alarm.SpecificStylesheetId.HasValue)
                        {
                            stylesheet = this.stylesheetManager.GetById(alarm.SpecificStylesheetId.Value);
                        }
                        else
                        {
                            stylesheet = alarm.Stylesheet;
                        }
                    }

                    var alarmDistribution = Helpers.DistributeAlarmHelper.SendAlarm(alarmPlugin, alarm, alarmObject, Helpers.DistributeAlarmHelper.CreateLightStylesheet(stylesheet));

                    // History and the sent record are saved before the distribution exception is
                    // checked, so even a failed send updates LastSent and the last sent status,
                    // and the interval starts again from now.
                    Helpers.DistributeAlarmHelper.SaveHistory(this.distributedNotificationManager, alarmDistribution, monitorView, alarm, deliveryId);
                    // The view's derived status becomes LastSentStatusCode, which picks the
                    // interval branch in the next Sync pass; a null status is stored as NotSet.
                    this.alarmManager.SetSentForAlarmInMonitorView(alarm.AlarmId.Value, monitorView.MonitorViewId.Value, monitorView.StatusCode.HasValue ? monitorView.StatusCode.Value : MonitorStatusCode.NotSet, DateTime.UtcNow);

                    this.Log("Alarm executed.");

                    // A failure captured during delivery is thrown here only so that the catch
                    // below logs and audits it.
                    if (alarmDistribution != null && alarmDistribution.Exception != null) // If alarmdistribution != null it caught an exception - throw that
                    {
                        throw alarmDistribution.Exception;
                    }
                }
                else
                {
                    throw new System.IO.InvalidDataException("AlarmObject is null...");
                }
            }
            catch (Exception ex)
            {
                // The exception is traced and audited at Error level but not rethrown, so Sync
                // counts the view as handled.
                this.Log(string.Format("Exception while executing alarm: {0}", ex.ToString()));
                this.auditManager.Save(string.Format("Alarm plugin failed to handle distributed alarm from IM. AlarmId={0} Exception={1}", alarmPlugin.AlarmPluginId, ex.ToString()), CYNOVIK.Libraries.Model.Log.LogAuditLevel.Error);
            }
        }

        /// <summary>
        /// Check if it's time to send a recurrence based on the time interval since last sent
        /// </summary>
        /// <param name="timeInterval"></param>
        /// <param name="lastSentDateTime"></param>
        /// <returns></returns>
        private bool ResendIntervalDateCheck(TimeInterval timeInterval, DateTime lastSentDateTime)
        {
            // Starts from the last sent time and adds the interval in its unit; a unit that
            // matches no branch adds nothing, so the check is due as soon as LastSent is not in
            // the future.
            DateTime dateCheck = lastSentDateTime;

            if (timeInterval.Unit == TimeUnit.Seconds)
            {
                dateCheck = dateCheck.AddSeconds(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Minutes)
            {
                dateCheck = dateCheck.AddMinutes(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Hours)
            {
                dateCheck = dateCheck.AddHours(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Days)
            {
                dateCheck = dateCheck.AddDays(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Weeks)
            {
                // Weeks are turned into days: a Quantity of 2 adds 14 days.
                dateCheck = dateCheck.AddDays(timeInterval.Quantity * 7);
            }
            else if (timeInterval.Unit == TimeUnit.Months)
            {
                // AddMonths keeps the day of month where it can and otherwise moves to the month's
                // last day, so 31 January plus one month lands on the last day of February.
                dateCheck = dateCheck.AddMonths(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Years)
            {
                dateCheck = dateCheck.AddYears(timeInterval.Quantity);
            }

            // Due when the computed time is at or before now in UTC; for example, LastSent 10:00
            // plus 15 minutes gives 10:15, which is false at 10:14 and true from 10:15 on.
            if (dateCheck <= DateTime.UtcNow)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Localized Log
        /// </summary>
        /// <param name="message"></param>
        private void Log(string message)
        {
            // Every trace line gets a fixed service prefix and goes to the configured Trace
            // listeners.
            message = string.Format("Gallerel Monitoring Service: {0}", message);
            System.Diagnostics.Trace.WriteLine(message);
        }

        /// <summary>
        /// Verify the Serial Key in the database
        /// </summary>
        /// <returns></returns>
        private ProductStatus GetProductStatus()
        {
            var status = new ProductStatus();
            // The key is verified against the customer name and product key stored as system
            // parameters, and both are read again on every alarm execution.
            SerialKey keyResult2 = SerialKeyVerification.VerifyKey(1, this.systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value, this.systemParameterManager.GetByKey(SystemParameterKeys.ProductKey).Value);
            if (!keyResult2.IsValid)
            {
                throw new Exception("Product key not valid!");
            }

            // ExpirationDate is filled only for trial keys; other key types leave it at its
            // default.
            status.IsTrial = keyResult2.Type == SerialKeyType.Trial;
            if (keyResult2.Type == SerialKeyType.Trial)
            {
                status.ExpirationDate = keyResult2.ExpirationDate;
            }

            return status;
        }
    }
}
