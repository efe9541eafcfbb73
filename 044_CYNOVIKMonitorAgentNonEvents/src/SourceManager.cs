/*
 * Builds a monitoring Source for this machine by running every configured non-event view and
 * ack/nack view through flow searches. Each outcome becomes a resource with Ok, Warning, Error or
 * Unavailable status. GetSource drives the work: each view takes a new application id from a
 * counter that GetSource resets, and its resources and application are collected into the Source.
 * Non-event views count events in a rolling full interval, in weekly partial intervals and in
 * monthly day ranges, then compare the counts with min/max thresholds through SetResourceStatus.
 * Ack/nack views fetch grouped events and check that each expected follow-up message arrived
 * within its warning and error time spans, remembering clean lazily loaded groups in a shared
 * cache for 20 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using log4net;
using Environment = System.Environment;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.MonitorAgent.NonEvents.Helpers;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
using VALRITO.Libraries.Common.Time;
using LazyCache;
using VALRITO.Libraries.Common.Cache;
using CYNOVIK.Libraries.Model.Config;
using Source = CYNOVIK.Libraries.Contracts.DataContracts.Source;
using Resource = CYNOVIK.Libraries.Contracts.DataContracts.Resource;
using Application = CYNOVIK.Libraries.Contracts.DataContracts.Application;

namespace CYNOVIK.MonitorAgent.NonEvents
{
    /// <summary>
    /// Keeps per-run state in an instance counter, so one instance produces one Source per
    /// GetSource call; the logger and the cache are static and shared by every instance.
    /// </summary>
    public class SourceManager
    {
        /// <summary>
        /// Supplies the environment name for the Source and the EnableDebugOutput flag that adds
        /// warning log lines during ack/nack evaluation.
        /// </summary>
        private IServiceSettings _settings;
        /// <summary>
        /// Holds the non-event and ack/nack views read by GetSource. TestNonEventView also writes
        /// back into its partial intervals (the End weekday of FloatingMultipleDays intervals), so
        /// that change persists into later runs.
        /// </summary>
        private SettingsModel _settingsModel;
        private static ILog log = LogManager.GetLogger("SourceManager");
        /// <summary>
        /// Static, yet every constructor call assigns a new CachingService to it, so all instances
        /// use whichever one was created last.
        /// </summary>
        private static IAppCache _cache;
        /// <summary>
        /// Next application id to hand out; GetSource resets it to 1 and both view kinds
        /// post-increment it, so ids run 1, 2, 3 across the non-event views first and then the
        /// ack/nack views.
        /// </summary>
        private int applicationsCount;

        public SourceManager(IServiceSettings settings, SettingsModel settingsModel)
        {
            _settings = settings;
            _settingsModel = settingsModel;

            _cache = new CachingService(new CacheProvider());
        }

        /// <summary>
        /// Builds a fresh Source on each call. A view whose evaluation throws out of its Test
        /// method is logged and contributes neither resources nor an application, but its id has
        /// already been consumed, so ids can have gaps: with three views, an unparsable TimeSpan in
        /// the second leaves ids 1 and 3.
        /// </summary>
        public Source GetSource()
        {
            applicationsCount = 1;

            // Categories come from CategoriesHelper; each resource later refers to one of them
            // through CategoryId.
            var source = new Source
            {
                Environment = _settings.Environment,
                Server = Environment.MachineName,
                Categories = CategoriesHelper.CreateCategories()
            };

            // Non-event views are processed before ack/nack views, which fixes the order of
            // applications and resources in the result.
            foreach (var nonEventView in _settingsModel.NonEventViews)
            {
                try
                {
                    Application application;
                    // AddRange runs only after TestNonEventView returns, so a throwing view adds
                    // nothing; the application is added right after its resources.
                    source.Resources.AddRange(TestNonEventView(nonEventView, out application));
                    source.Applications.Add(application);
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                }
            }

            foreach (var ackNackView in _settingsModel.AckNackViews)
            {
                try
                {
                    Application application;
                    source.Resources.AddRange(TestAckNackView(ackNackView, out application));
                    source.Applications.Add(application);
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Failed to evaluate Ack Nack View '{0}'", ackNackView.Name), ex);
                }
            }


            return source;
        }

        /// <summary>
        /// Evaluates one non-event view into a list that starts with the full-interval resource,
        /// followed by one resource per partial interval and one per monthly interval, all sharing
        /// the view's application id. Searches and threshold checks are wrapped so that a failure
        /// marks only the affected resource Unavailable. Errors outside those wrappers, such as an
        /// unparsable TimeConfiguration.TimeSpan or partial interval start time, escape to
        /// GetSource.
        /// </summary>
        private List<Resource> TestNonEventView(NonEventView nonEventView, out Application application)
        {
            var resources = new List<Resource>();
            var applicationId = applicationsCount++;
            // Local clock time, not UTC. Every window below and the "now" passed to
            // SetResourceStatus use this same value, so they stay consistent within one run.
            var utcTimeNow = DateTime.Now;
            // The full interval is the rolling window ending now, so a TimeSpan of "1.00:00:00"
            // gives the last 24 hours. The same fromDate–toDate range also bounds the weekday
            // search for partial intervals.
            var fromDate = utcTimeNow.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
            var toDate = utcTimeNow;

            application = new Application()
            {
                ApplicationId = applicationId,
                Name = string.Format("{0}", nonEventView.Name),
                Description = string.Format("{0}", nonEventView.Description)
            };

            // Reused for each resource built below. Every new object is added to resources before
            // evaluation, and SetResourceStatus returns the same object, so later status changes
            // through this variable update the listed resource.
            Resource resource = null;

            // Any exception that escapes the inner handler is swallowed so that partial and
            // monthly evaluation still run; the full-interval resource then keeps the status it
            // had, Ok by default.
            try
            { 
                #region FullInterval
                resource = new Resource
                {
                    Name = nonEventView.Name,
                    CategoryId = NonEventsCategories.FullInterval,
                    ApplicationId = applicationId,
                    Description = nonEventView.Description,
                    StatusCode = ResourceStatusCode.Ok
                };
                // Added before evaluation, so the resource is reported as Ok with the plain
                // description when full-interval evaluation is disabled or has no limits.
                resources.Add(resource);

                // Evaluates only when enabled and at least one threshold sets a bound, since a
                // negative Min or Max means no limit. For example, Warning {Min -1, Max -1} with
                // Error null is skipped, while Error {Min 1, Max -1} is searched.
                if (nonEventView.FullIntervallEvaluationEnabled &&
                    (
                        (nonEventView.TimeConfiguration.Warning != null &&
                         ((nonEventView.TimeConfiguration.Warning.Min >= 0 || nonEventView.TimeConfiguration.Warning.Max >= 0)
                         ))
                        ||
                         (nonEventView.TimeConfiguration.Error != null &&
                         ((nonEventView.TimeConfiguration.Error.Min >= 0 || nonEventView.TimeConfiguration.Error.Max >= 0)
                         ))))
                {
                    resource.Description += "\r\n";
                    resource.Description += GetDescriptionMinMax("Warning", nonEventView.TimeConfiguration.Warning);
                    resource.Description += GetDescriptionMinMax("Error", nonEventView.TimeConfiguration.Error);

                    // Create Url
                    string uri = FlowSearchHelper.FixUri(nonEventView, fromDate, toDate);
                    try
                    {

                        // The count covers fromDate to now. Because FullInterval resources bypass
                        // the end-of-interval wait in GetResourceTimeStatus, a count below Min is
                        // reported at once.
                        var count = FlowSearchHelper.DoFlowSearchCount(nonEventView, uri);

                        // A missing Warning or Error threshold is passed as no limit.
                        var warning = nonEventView.TimeConfiguration.Warning;
                        var error = nonEventView.TimeConfiguration.Error;
                        resource = SetResourceStatus(resource, count, warning != null ? warning.Min : -1,
                            warning != null ? warning.Max : -1, error != null ? error.Min : -1,
                            error != null ? error.Max : -1, warning != null ? warning.LogText : null, error != null ? error.LogText : null, fromDate, toDate, utcTimeNow);
                    }
                    catch (Exception ex)
                    {
                        var fullMessage = string.Format(
                            "Could not complete a search in the Log View get results for the Non Event View '{0}', Uri '{2}', " +
                            "Error: MA-NONEVENTS-1,  Exception: {1}", nonEventView.Name, ex.ToString(), uri);

                        // The resource stays in the list with Unavailable status and the message,
                        // which also names the search Uri.
                        resource.StatusCode = ResourceStatusCode.Unavailable;
                        resource.LogText = fullMessage;
                        log.Error(fullMessage, ex);
                    }
                }
                #endregion
            }
            catch
            {
                
            }

            #region PartialInternval
            //first day in PartialIntervals should be the one closest to this one!
            var partialintervals = nonEventView.TimeConfiguration.Intervals.OrderBy(t => t.Start.DayOfWeek, new DayOfWeekComparer()).ThenBy(t => TimeSpan.Parse(t.Start.Time));
            // The sort orders intervals by start weekday through DayOfWeekComparer and then by
            // start time, which sets the order of their resources.
            if (partialintervals.Count() > 0)
            {
                foreach (var partialInterval in partialintervals)
                {
                    // Default intervals get the PartialInterval category and any other type gets
                    // PartialFloatingInterval, which changes when too-few counts are reported in
                    // GetResourceTimeStatus.
                    resource = new Resource
                    {
                        Name = partialInterval.GetNameToDisplay(nonEventView),
                        CategoryId = partialInterval.Type == PartialIntervalType.Default ? NonEventsCategories.PartialInterval : NonEventsCategories.PartialFloatingInterval,
                        ApplicationId = applicationId,
                        Description = nonEventView.Description,
                        StatusCode = ResourceStatusCode.Ok
                    };
                    resource.Description += "\r\n";
                    resource.Description += GetDescriptionMinMax("Warning", partialInterval.Warning);
                    resource.Description += GetDescriptionMinMax("Error", partialInterval.Error);
                    resources.Add(resource);

                    try
                    {
                        List<DateTime> startDays;
                        // FloatingMultipleDays intervals only look at today's weekday (see
                        // GetStartDayForMultipleDays). Other types take the dates that
                        // DateTimeHelper returns between fromDate and toDate for the interval's
                        // start weekday.
                        if (partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
                        {
                            startDays = SourceManager.GetStartDayForMultipleDays(utcTimeNow, fromDate, toDate, partialInterval);
                        }
                        else
                            startDays = DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, partialInterval.Start.DayOfWeek);

                        // With no start day the resource stays Ok. For FloatingMultipleDays this
                        // means today is not one of its enabled days; for the other types the log
                        // text explains that the full-interval TimeSpan does not reach the start
                        // day and time.
                        if (startDays.Count() == 0)
                        {
                            if (partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
                            {
                                resource.LogText = "";
                                //not an error, don't do anything!
                            }
                            else
                            {
                                resource.LogText = string.Format(
                                    "Not evaluated since the length of the Time span - Full interval value does not span start day and time: '{0} {1}'.",
                                    partialInterval.Start.DayOfWeek, partialInterval.Start.Time);
                            }
                        }
                        else
                        {
                            // Only the last entry of the list is evaluated, even when the range
                            // holds several matching dates.
                            var latestDay = startDays.Last();

                            if(partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
                            {
                                // Makes the interval end on the weekday it starts, giving a zero
                                // day offset in CreatePartialIntervalSearchData. The write goes
                                // into the settings model and stays there.
                                partialInterval.End.DayOfWeek = (DayOfWeek)latestDay.DayOfWeek;
                            }
    
                            bool skip = false;
                            // Ignore dates are resolved against today (see GetIgnoredDate) and
                            // compared with the start day by calendar date only. A match leaves
                            // the resource Ok with a note instead of searching.
                            foreach (var dt in nonEventView.TimeConfiguration.IgnoreDates.Select(igd => GetIgnoredDate(igd, utcTimeNow)).OrderBy(igd => igd))
                            {
                                if (latestDay.Day == dt.Day && latestDay.Month == dt.Month && latestDay.Year == dt.Year)
                                {
                                    resource.StatusCode = ResourceStatusCode.Ok;
                                    resource.LogText = string.Format("Not evaluated, Interval has start date '{0}' in list of ignored dates.", new DateTime(dt.Year, dt.Month, dt.Day).ToShortDateString());
                                    skip = true;
                                    break;
                                }
                            }
                            if (!skip)
                            {
                                // The search window is built from the chosen start day; for
                                // floating types it may also be narrowed or flagged as outside.
                                var partialIntervalSearchData = SourceManager.CreatePartialIntervalSearchData(utcTimeNow, partialInterval, latestDay);
                                
                                // Outside means a floating interval whose window, extended by
                                // FloatingTimeSpan, does not contain now. Such an interval is
                                // reported as Ok with no text instead of being searched.
                                if (!partialIntervalSearchData.OutSideInterval)
                                {
                                    try
                                    {
                                        var uri = FlowSearchHelper.FixUri(nonEventView, partialIntervalSearchData.StartInterval, partialIntervalSearchData.EndInterval);

                                        var count = FlowSearchHelper.DoFlowSearchCount(nonEventView, uri);

                                        // Warning and Error are read without null checks here; a
                                        // missing one throws, and the outer handler below marks
                                        // the resource Unavailable.
                                        resource = SetResourceStatus(resource, count, partialInterval.Warning.Min,
                                                partialInterval.Warning.Max, partialInterval.Error.Min, partialInterval.Error.Max,
                                                partialInterval.Warning.LogText, partialInterval.Error.LogText, partialIntervalSearchData.StartInterval, partialIntervalSearchData.EndInterval, utcTimeNow);
                                    }
                                    catch (Exception ex)
                                    {
                                        string fullMessage = string.Format("Could not complete a search in the Log View get results for the Non Event '{0}', Error: MA-NONEVENTS-2,  Exception: {1}",
                                            nonEventView.Name, ex.ToString());

                                        resource.StatusCode = ResourceStatusCode.Unavailable;
                                        resource.LogText = fullMessage;
                                        log.Error(fullMessage, ex);
                                    }
                                }
                                else
                                {
                                    resource.StatusCode = ResourceStatusCode.Ok;
                                    resource.LogText = "";
                                }
                            }//skip
                        }

                    }
                    catch (Exception ex)
                    {
                        string fullMessage = string.Format("Failed to get result for Non Event view '{0}', Exception: {1}", nonEventView.Name, ex.ToString());
                        // Errors from building the start days or the window land here. The
                        // exception message is appended to LogText and the full exception text
                        // replaces the description. Unlike the search failure above, nothing is
                        // written to the log.
                        resource.StatusCode = ResourceStatusCode.Unavailable;
                        resource.LogText += ex.Message;
                        resource.Description = ex.ToString();
                    }
                }
            }
            #endregion PartialInterval


            #region Monthly
            //sort by start date
            var monthlyIntervals = nonEventView.MonthlyIntervals.OrderBy(t => t, new MonthlyIntervalComparer());
            if (monthlyIntervals.Count() > 0)
            {
                // Intervals are ordered with MonthlyIntervalComparer before their resources are
                // built.
                foreach (var monthlyInterval in monthlyIntervals)
                {
                    resource = new Resource
                    {
                        Name = GetMonthlyResourceName(nonEventView, monthlyInterval),
                        CategoryId = NonEventsCategories.MonthlyInterval,
                        ApplicationId = applicationId,
                        Description = nonEventView.Description,
                        StatusCode = ResourceStatusCode.Ok
                    };
                    resource.Description += "\r\n";
                    resource.Description += GetDescriptionMinMax("Warning", monthlyInterval.Warning);
                    resource.Description += GetDescriptionMinMax("Error", monthlyInterval.Error);

                    resources.Add(resource);
                    try
                    {
                        // A StartDay or EndDay of zero makes GetDayFromMonthlyInterval throw,
                        // which ends in the outer handler with Unavailable status.
                        var dts = SourceManager.GetDatesForMonthlyInterval(utcTimeNow, monthlyInterval);

                        try
                        {
                            var uri = FlowSearchHelper.FixUri(nonEventView, dts.Start, dts.End);

                            var count = FlowSearchHelper.DoFlowSearchCount(nonEventView, uri);
                            // Monthly resources use the MonthlyInterval category, so a count below
                            // Min is only reported once the window's end has passed.
                            resource = SetResourceStatus(resource, count, monthlyInterval.Warning.Min,
                                        monthlyInterval.Warning.Max, monthlyInterval.Error.Min, monthlyInterval.Error.Max,
                                        monthlyInterval.Warning.LogText, monthlyInterval.Error.LogText, dts.Start, dts.End, utcTimeNow);
                        }
                        catch (Exception ex)
                        {
                            string fullMessage = string.Format("Could not complete a search in the Log View get results for the Non Event '{0}', Error: MA-NONEVENTS-2,  Exception: {1}", nonEventView.Name, ex.ToString());

                            resource.StatusCode = ResourceStatusCode.Unavailable;
                            resource.LogText = fullMessage;
                            log.Error(fullMessage, ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        string fullMessage = string.Format("Failed to get result for Non Event view '{0}', Exception: {1}", nonEventView.Name, ex.ToString());
                        resource.StatusCode = ResourceStatusCode.Unavailable;
                        resource.LogText += "" + ex.Message;
                        resource.Description = ex.ToString();
                    }

                }
            }

            #endregion Monthly
            return resources;
        }

        /// <summary>
        /// Collects start days only for the weekday of now, and only if that weekday is enabled, so
        /// at most one weekday contributes. With Monday and Wednesday enabled, a Wednesday run
        /// returns the Wednesday dates found between fromDate and toDate, and a Tuesday run returns
        /// an empty list.
        /// </summary>
        internal static List<DateTime> GetStartDayForMultipleDays(DateTime now, DateTime fromDate, DateTime toDate, PartialInterval partialInterval)
        {
            var startDays = new List<DateTime>();

            if (partialInterval.DaysOfWeek.Monday && now.DayOfWeek == DayOfWeek.Monday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Monday));
            if (partialInterval.DaysOfWeek.Tuesday && now.DayOfWeek == DayOfWeek.Tuesday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Tuesday));
            if (partialInterval.DaysOfWeek.Wednesday && now.DayOfWeek == DayOfWeek.Wednesday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Wednesday));
            if (partialInterval.DaysOfWeek.Thursday && now.DayOfWeek == DayOfWeek.Thursday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Thursday));
            if (partialInterval.DaysOfWeek.Friday && now.DayOfWeek == DayOfWeek.Friday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Friday));
            if (partialInterval.DaysOfWeek.Saturday && now.DayOfWeek == DayOfWeek.Saturday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Saturday));
            if (partialInterval.DaysOfWeek.Sunday && now.DayOfWeek == DayOfWeek.Sunday)
                startDays.AddRange(DateTimeHelper.DayOfWeekDateTimes(fromDate, toDate, DayOfWeek.Sunday));

            return startDays;
        }

        /// <summary>
        /// Turns a start date into a concrete window. The start is that date at midnight plus
        /// Start.Time, and the end is the first date on End.DayOfWeek on or after the start date,
        /// plus End.Time. Floating types then place a FloatingTimeSpan-long window according to
        /// where now falls, or flag the interval as outside.
        /// </summary>
        internal static PartialIntervalSearchData CreatePartialIntervalSearchData(DateTime now, PartialInterval partialInterval, DateTime startDay)
        {
            var retVal = new PartialIntervalSearchData();

            retVal.StartInterval = new DateTime(startDay.Year, startDay.Month, startDay.Day, 0, 0, 0, DateTimeKind.Local).Add(TimeSpan.Parse(partialInterval.Start.Time));
            //end day must be the closest date to start but not less than
            DayOfWeek startDayOfWeek = startDay.DayOfWeek;
            DayOfWeek endDayOfWeek = partialInterval.End.DayOfWeek;
            // Counts the days forward from the start weekday to the end weekday, 0 to 6: Friday
            // (5) to Monday (1) gives (7 + 1 - 5) % 7 = 3, and the same weekday gives 0.
            int diffBetweenEndAndStartDayOffset = (7 + endDayOfWeek - startDayOfWeek) % 7;
            // Adding the offset first lets the date cross month and year ends before it is rebuilt
            // at midnight and End.Time is added.
            retVal.EndInterval = new DateTime(retVal.StartInterval.AddDays(diffBetweenEndAndStartDayOffset).Year,
                retVal.StartInterval.AddDays(diffBetweenEndAndStartDayOffset).Month,
                retVal.StartInterval.AddDays(diffBetweenEndAndStartDayOffset).Day,
                    0, 0, 0, DateTimeKind.Local) + TimeSpan.Parse(partialInterval.End.Time);


            if (partialInterval.Type == PartialIntervalType.Floating || partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
            {
                // The branches below test the window against now. With Start 08:00, End 17:00 and
                // a span of 00:30: now 08:10 gives 08:00–08:30, now 12:00 gives 11:30–12:00, now
                // 17:10 gives 16:30–17:00, and now 17:40 or 07:50 is outside.
                var ts = TimeSpan.Parse(partialInterval.FloatingTimeSpan);

                if (now > retVal.StartInterval && now < retVal.EndInterval + ts)
                {
                    //CHANGE ADDED TO HANDLE REAL-TIME (i.e. the NOW-TIME of the search) to test our the new FloatingTimeSpan interval
                    if (now < retVal.StartInterval + ts)// If now is within the original 1 week interval of StartTime and endTime + floatingTimeSpan
                    {
                        retVal.EndInterval = retVal.StartInterval + ts;//change intervalEndTime to be 2 minutes after the original StartTime
                    }
                    else if (now > retVal.EndInterval)// If now is outside the original 1 week interval (and within the floatingTimeSpan)
                    {
                        retVal.StartInterval = retVal.EndInterval.Subtract(ts);//change intervalStartTime to be 2 minutes (floatingTimeSpan) prior to the original EndTime
                    }
                    else //being within the original 1 week is included in the previous two conditions
                    {
                        retVal.EndInterval = now;
                        retVal.StartInterval = now.Subtract(ts);
                    }
                }
                else
                {
                    // OutSideInterval is only set here, for floating types; other windows are
                    // returned as computed and are searched.
                    retVal.OutSideInterval = true;
                }
                //CHANGE END
            }
            return retVal;
        }

        /// <summary>
        /// Resolves a monthly day range to concrete dates relative to now. Positive days count from
        /// the month start and are capped at the month's length; negative days count back from
        /// month end, -1 being the last day. On 15 March, days 10 to 20 give 10–20 March, days 25
        /// to 5 give 25 February–5 March, and days 20 to 25 give 20–25 February.
        /// </summary>
        public static DateTimeInterval GetDatesForMonthlyInterval(DateTime now, MonthlyInterval monthlyInterval)
        {
            var retVal = new DateTimeInterval();
            //starting day
            var year = now.Year;
            var month = now.Month;



            // When both days are negative, the first branch below keeps the current month once
            // both resolved days have been reached. In a 31-day month, -3 to -1 resolves to the
            // 29th–31st, and daysInMonth + day < today holds for both only from the 31st on.
            var daysInMonth = DateTime.DaysInMonth(year, month);
            //if future day of the month we load the last month!
            if (monthlyInterval.StartDay < 0 && monthlyInterval.EndDay < 0
                && daysInMonth + monthlyInterval.StartDay < now.Day
                && daysInMonth + monthlyInterval.EndDay < now.Day)
            {
                //don't need to load prev month stuff is wrong!
            }
            else if (!(monthlyInterval.StartDay >= 0 && (monthlyInterval.StartDay <= monthlyInterval.EndDay || monthlyInterval.EndDay <= 0) && monthlyInterval.StartDay <= now.Day))
            {
                // Otherwise the start moves to the previous month unless StartDay is non-negative,
                // has already been reached today, and the range does not wrap past month end
                // (EndDay at least StartDay, or not positive). For example, -3 to -1 on 10 March
                // starts in February.
                month--;
            }
            

            // Wraps January back to December of the previous year.
            if(month == 0)
            {
                year--;
                month = 12;
            }

            // The day is resolved using the length of the start month, so in a 28-day February day
            // 31 becomes the 28th and -3 becomes the 26th.
            var from1Day = GetDayFromMonthlyInterval(year, month, monthlyInterval.StartDay);
            retVal.Start = new DateTime(year, month, from1Day, 0, 0, 0, DateTimeKind.Local);

            var year2 = now.Year;
            var month2 = now.Month;

            // The end stays in the current month unless the start was moved back a month. In that
            // case it also moves back when EndDay counts from month end or both days of an
            // interval that does not wrap into the next month lie after today.
            if (month != now.Month 
                && (monthlyInterval.EndDay < 0 || (monthlyInterval.StartDay <= monthlyInterval.EndDay && monthlyInterval.EndDay > now.Day && monthlyInterval.StartDay > now.Day))
                )
            {
                month2--;
            }

            if(month2 == 0)
            {
                year2--;
                month2 = 12;
            }

            // For -3 to -1 on 10 March, EndDay is negative and the start has moved, so the end
            // also lands in February, giving 26–28 February in a 28-day February.
            var toDay = GetDayFromMonthlyInterval(year2, month2, monthlyInterval.EndDay);

            // The end is taken at the last second of its day and then passed through EndOf for the
            // day unit.
            retVal.End = new DateTime(year2, month2, toDay, 23, 59, 59, DateTimeKind.Local).EndOf(VALRITO.Libraries.Common.Generic.DateTimes.Unit.Day);
            return retVal;
        }

        /// <summary>
        /// Builds a display name from the view name and the ordinal days. StartDay 1 and EndDay -1
        /// give "View, Monthly Interval: '1:st - last day of month'", and when both texts are equal
        /// a single day such as '15:th' is shown.
        /// </summary>
        private static string GetMonthlyResourceName(NonEventView nonEventView, MonthlyInterval monthlyInterval)
        {
            var from1 = "";
            if (monthlyInterval.StartDay > 0)
            {
                from1 = AddOrdinalNumberSuffix(monthlyInterval.StartDay);
            }
            else
            {
                from1 = SourceManager.AddNegativDaySuffix(monthlyInterval.StartDay);
            }

            var to = "";
            if (monthlyInterval.EndDay > 0)
            {
                to = AddOrdinalNumberSuffix(monthlyInterval.EndDay);
            }
            else
            {
                to = SourceManager.AddNegativDaySuffix(monthlyInterval.EndDay);
            }

            if (from1 != to)
            {
                return string.Format("{0}, Monthly Interval: '{1} - {2}'", nonEventView.Name, from1, to);
            }
            else
            {
                return string.Format("{0}, Monthly Interval: '{1}'", nonEventView.Name, from1);
            }
        }

        /// <summary>
        /// Wording for a negative day: -1, -2 and -3 have fixed texts, and any other value uses its
        /// ordinal, so -24 becomes "24:th last day of month".
        /// </summary>
        internal static string AddNegativDaySuffix(int day)
        {
            var retVal = "";

            switch (day)
            {
                case -1:
                    retVal = "last day of month";
                    break;
                case -2:
                    retVal = "second last day of month";
                    break;
                case -3:
                    retVal = "third last day of month";
                    break;
                default: // -24
                    retVal = string.Format("{0} last day of month", AddOrdinalNumberSuffix(day * -1));
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Turns a configured day into a day of the given month: 31 in a 30-day month gives 30, -1
        /// gives the last day and -2 the day before it. Zero throws; inside TestNonEventView this
        /// ends as an Unavailable resource.
        /// </summary>
        private static int GetDayFromMonthlyInterval(int year, int month, int day)
        {
            if (day > 0)
            {
                if (DateTime.DaysInMonth(year, month) < day)
                {
                    return DateTime.DaysInMonth(year, month);
                }
                else return day;
            }
            else if (day < 0)
            {
                return DateTime.DaysInMonth(year, month) + (1 + day);
            }
            else
                throw new Exception("Bad start/end day can not be set to zero!");
        }
        /// <summary>
        /// Picks the English ordinal suffix from the last two digits and treats 11, 12 and 13 as
        /// "th": 21 gives "21:st" and 112 gives "112:th". The colon between number and suffix is
        /// part of the format.
        /// </summary>
        private static string AddOrdinalNumberSuffix(int day)
        {
            string ext = "th";
            var lastTwoDigits = day % 100;
            if (lastTwoDigits != 11 && lastTwoDigits != 12 && lastTwoDigits != 13)
            {
                switch (lastTwoDigits % 10)
                {
                    case 1:
                        ext = "st";
                        break;
                    case 2:
                        ext = "nd";
                        break;
                    case 3:
                        ext = "rd";
                        break;
                }
            }
            return string.Format("{0}:{1}", day, ext);
        }

        /// <summary>
        /// Evaluates one ack/nack view into a single resource. It starts Unavailable, becomes Ok
        /// once the grouped search succeeds, and is then raised to Warning or Error by
        /// EvaluateEvents as groups are checked. Grouping must come from the URI or from locked,
        /// non-empty GroupBy fields on the log view; otherwise the resource stays Unavailable with
        /// an explanation.
        /// </summary>
        private List<Resource> TestAckNackView(AckNackView ackNackView, out Application application)
        {
            var resources = new List<Resource>();
            var applicationId = applicationsCount++;
            // UTC here, unlike the local time used for non-event views; the searched window is
            // SearchTimeSpan long and ends now.
            var utcTimeNow = DateTimeOffset.UtcNow;
            var fromDate = utcTimeNow.Subtract(ackNackView.SearchTimeSpan);
            var toDate = utcTimeNow;

            application = new Application()
            {
                ApplicationId = applicationId,
                Name = string.Format("{0}", ackNackView.Name),
                Description = string.Format("{0}", ackNackView.Description)
            };

            // Unavailable is the default, so an early return or a failure before the search leaves
            // the view reported as not evaluable.
            var generalResource = new Resource
            {
                StatusCode = ResourceStatusCode.Unavailable,
                Name = ackNackView.Name,
                Description = ackNackView.Description,
                CategoryId = NonEventsCategories.AckNak,
                ApplicationId = applicationId
            };
            resources.Add(generalResource);

            try
            {
                var uri = FlowSearchHelper.FixUri(ackNackView, fromDate, toDate, ackNackView.SearchMaxNumberOfGroups);
                var logView = LogViewHelper.GetLogView(ackNackView);

                if (!(FlowSearchHelper.IsGroupBy(ackNackView.URI) || (logView.LockGroupByFields && (logView.GroupByFields != null && logView.GroupByFields.Count > 0))))
                {
                    generalResource.LogText = "Invalid value for URI, group by is missing.";
                    generalResource.Description = "Ack/Nack evaluation can only be performed on a LogView with a GroupBy clause.";
                    return resources;
                }

                if (toDate > utcTimeNow)
                {
                    generalResource.LogText = "Invalid time configuration, TimeSpan + LongestWaitTimeSpan cannot past now.";
                    generalResource.Description = "Cannot evaluate Ack/Nack if the window to check pasts now. Change the value for TimeSpan and/or LongestWaitTimeSpan.";
                    return resources;
                }

                var results = FlowSearchHelper.DoFlowSearch(ackNackView, uri, logView.GroupByLazyLoading);


                // The status is only reset to Ok from Unavailable; this is where a successful
                // search first makes the resource Ok.
                if (generalResource.StatusCode == ResourceStatusCode.Unavailable)
                {
                    generalResource.StatusCode = ResourceStatusCode.Ok;
                    generalResource.LogText = string.Empty;
                }

                string tempLogText = string.Empty;
                // Without lazy loading, every group's events arrive in this one search. With lazy
                // loading, each group has its own search URL, which is fetched below.
                if (!logView.GroupByLazyLoading)
                {
                    foreach (var group in results.Groups)
                    {

                        var groupByValues = "Missing";
                        if (group.Values.Count > 0)
                        {
                            // Group values are joined in order with " | ", so "A" and "B" become
                            // "A | B"; a group with no values is labelled "Missing".
                            groupByValues = group.Values.Aggregate((p, n) => string.Format("{0} | {1}", p, n));
                        }

                        // All groups share one resource. A Warning from an earlier group stays
                        // unless a later group raises Error, which stops the loop.
                        EvaluateEvents(group.Events.ConvertAll(x => (FlowSearchResultEvent)x), ackNackView, generalResource, utcTimeNow, out tempLogText, groupByValues);

                        if (generalResource.StatusCode == ResourceStatusCode.Error)
                        {
                            break;
                        }
                        // Delayed-response text from EvaluateEvents is only copied while LogText
                        // is still empty, so the first such message is kept.
                        if (ackNackView.DelayedWarningEnabled && generalResource.LogText == string.Empty)
                        {
                            generalResource.LogText += tempLogText;
                        }
                    }
                }
                else
                {
                    int groupIndex = 0;
                    // URLs and LazyGroups are paired by position through groupIndex. It advances
                    // on every path, including cache hits and failed fetches, to keep the two
                    // aligned.
                    foreach (var url in results.SearchResultLazyGroupBySearchJson)
                    {
                        var groupByValues = "Missing";
                        if (results.LazyGroups[groupIndex].Values.Count > 0)
                        {
                            groupByValues = results.LazyGroups[groupIndex].Values.Aggregate((p, n) => string.Format("{0} | {1}", p, n));
                        }
                        // The key combines the view name and the joined group values, so groups
                        // with the same values in different views are cached separately.
                        var cacheKey = string.Format("{0}_{1}", ackNackView.Name, groupByValues);
                        if (_cache.Get<bool?>(cacheKey) != null)
                        {
                            // This group was evaluated without findings within the last 20 minutes
                            groupIndex++;
                            continue;
                        }
                        try
                        {
                            InternalSearchResult groupResults = FlowSearchHelper.DoFlowSearch(ackNackView, url, false);

                            // Only groups that EvaluateEvents reports as clean, or whose start
                            // date is ignored, are cached. Groups still waiting for a response, or
                            // with no start event, are searched again on the next run.
                            if (EvaluateEvents(groupResults.Events, ackNackView, generalResource, utcTimeNow, out tempLogText, groupByValues))
                                _cache.Add(cacheKey, true, DateTimeOffset.Now.AddMinutes(20));
                        

                            if (generalResource.StatusCode == ResourceStatusCode.Error)
                            {
                                break;
                            }
                            if (ackNackView.DelayedWarningEnabled && generalResource.LogText == string.Empty)
                            {
                                generalResource.LogText += tempLogText;
                            }
                        }
                        catch (Exception ex)
                        {

                            // A failed group fetch is only logged; the resource status is
                            // unchanged and evaluation moves on to the next group.
                            log.Error(string.Format("{0}Group {1}, Exception fetching events for group {2}", GetLogFormatAckNack(ackNackView), groupByValues, ""), ex);
                        }
                        groupIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("{0}Failed while testing ACK/NACK View", GetLogFormatAckNack(ackNackView)), ex);

                // Any failure outside the per-group handler, including the initial search, resets
                // the resource to Unavailable even if groups had already raised it.
                generalResource.StatusCode = ResourceStatusCode.Unavailable;
                generalResource.LogText = "Failed while testing the ACK/NACK view, see more info in diagnostics for the Agent";
            }

            return resources;
        }

        /// <summary>
        /// Checks one group's events against the view's ordered MatchingEvents. The first entry
        /// must be found as the start, and each later entry must follow the previous matched event
        /// within its time spans. Returns true when the start date is ignored, or when every later
        /// step was found and no new status was set. With a single MatchingEvents entry there is no
        /// later step, so the result is false. Hard findings go straight into resource.LogText,
        /// while delayed-response text is handed back through logText.
        /// </summary>
        private bool EvaluateEvents(List<FlowSearchResultEvent> events, AckNackView ackNackView, Resource resource, DateTimeOffset utcTimeNow, out string logText, string groupByValues)
        {
            logText = string.Empty;
            bool retVal = true;

            // Events are matched in list order, so the first event of the start message type is
            // used even if the group holds several.
            var currentEvent = GetMatchedEvent(events, ackNackView.MatchingEvents.First(), ackNackView.EndPointMatching);
            if (currentEvent == null)
            {
                log.Warn(string.Format("{0}Group {1}, has no start event!", GetLogFormatAckNack(ackNackView), groupByValues));
                return false;
            }

            // The start time is taken in UTC, so ignore dates and thresholds are compared on the
            // UTC calendar and clock.
            var firstEventDateTime = currentEvent.LogDateTime.UtcDateTime;

            bool skip = SkipIfStartsOnThisDate(ackNackView, utcTimeNow, firstEventDateTime);

            if (!skip)
            {
                var prevEventDateTime = firstEventDateTime;
                FlowSearchResultEvent lastEvent = null;

                foreach (var matchingEvent in ackNackView.MatchingEvents.Skip(1))
                {
                    lastEvent = GetMatchedEvent(events, matchingEvent, ackNackView.EndPointMatching);
                    // Thresholds run from the previous matched event, not from the start: a start
                    // at 10:00, a first response at 10:04 and a next step with a 5-minute
                    // WarningTimeSpan give a warning threshold of 10:09 for that step.
                    var warningThreshold = prevEventDateTime.Add(matchingEvent.WarningTimeSpan);
                    var errorThreshold = prevEventDateTime.Add(matchingEvent.ErrorTimeSpan);

                    // if we failed to find a matching event for the subsequent event type
                    if (lastEvent == null)
                    {
                        // A missing response is reported as Error once the error span has passed,
                        // as Warning once only the warning span has passed, and not at all before
                        // that. In every case the later steps are not checked.
                        if (utcTimeNow > errorThreshold)
                        {
                            retVal = false;
                            resource.StatusCode = ResourceStatusCode.Error;
                            resource.LogText = string.Format("Found event(s) that have not yet got any response, error threshold time span {0}", matchingEvent.ErrorTimeSpan.ToReadableString(1));

                            if (_settings.EnableDebugOutput)
                            {
                                log.Warn(string.Format("{0}Group {1}, Start event id = '{4}', Found event(s) that have not yet got any response for Message Type {2}, error threshold time span {3}", GetLogFormatAckNack(ackNackView), groupByValues, matchingEvent.MessageType, matchingEvent.ErrorTimeSpan.ToReadableString(1), currentEvent.EventId));
                            }
                        }
                        else if (utcTimeNow > warningThreshold)
                        {

                            retVal = false;
                            resource.StatusCode = ResourceStatusCode.Warning;
                            resource.LogText = string.Format("Found event(s) that have not yet got any response, warning threshold time span {0}", matchingEvent.WarningTimeSpan.ToReadableString(1));

                            if (_settings.EnableDebugOutput)
                            {
                                log.Warn(string.Format("{0}Group {1}, Start event id = '{4}', Found event(s) that have not yet got any response for Message Type {2}, warning threshold time span {3}", GetLogFormatAckNack(ackNackView), groupByValues, matchingEvent.MessageType, matchingEvent.WarningTimeSpan.ToReadableString(1), currentEvent.EventId));
                            }
                        }
                        break;
                    }


                    if (ackNackView.DelayedWarningEnabled)
                    {
                        // A response that arrived after either threshold counts as delayed and
                        // only ever gives Warning, even past the error span; the message reports
                        // the smaller of the two spans.
                        if (lastEvent.LogDateTime.UtcDateTime > warningThreshold ||
                        lastEvent.LogDateTime.UtcDateTime > errorThreshold)
                        {
                            // A resource already in Warning is left alone and retVal is not
                            // changed, so a second delayed group adds no text.
                            if (resource.StatusCode != ResourceStatusCode.Warning)
                            {
                                retVal = false;
                                resource.StatusCode = ResourceStatusCode.Warning;

                                string tempValue;
                                if (matchingEvent.WarningTimeSpan < matchingEvent.ErrorTimeSpan)
                                {
                                    tempValue = matchingEvent.WarningTimeSpan.ToReadableString(1);
                                }
                                else
                                {
                                    tempValue = matchingEvent.ErrorTimeSpan.ToReadableString(1);
                                }

                                logText = string.Format("Found event(s) that have delayed response, threshold time span {0}", tempValue);
                                if (_settings.EnableDebugOutput)
                                {
                                    log.Warn(string.Format("{0}Group {1}, Start event id = '{3}', Found event(s) that have delayed response, threshold time span {2}", GetLogFormatAckNack(ackNackView), groupByValues, tempValue, currentEvent.EventId));
                                }
                            }
                        }
                    }

                    if (lastEvent != null)
                    {
                        prevEventDateTime = lastEvent.LogDateTime.UtcDateTime;
                    }
                }

                // Still null when a step was missing or when there were no later steps at all.
                if (lastEvent == null)
                {
                    retVal = false;
                }

            }
            return retVal;
        }

        private string GetLogFormatAckNack(AckNackView ackNackView)
        {
            return string.Format("ACK/NACK View ({0}): ", ackNackView.Name);
        }

        /// <summary>
        /// Returns true when the UTC calendar date of the start event equals any resolved ignore
        /// date; the time of day is not compared.
        /// </summary>
        internal static bool SkipIfStartsOnThisDate(AckNackView ackNackView, DateTimeOffset utcTimeNow, DateTime firstEventDateTime)
        {
            var skip = false;
            foreach (var dt in ackNackView.IgnoreDates.Select(igd => GetIgnoredDate(igd, utcTimeNow)).OrderBy(igd => igd))
            {
                if (firstEventDateTime.Day == dt.Day &&
                    firstEventDateTime.Month == dt.Month &&
                    firstEventDateTime.Year == dt.Year)
                {
                    skip = true;
                    break;
                }
            }
            return skip;
        }

        /// <summary>
        /// With endpoint matching enabled, a step that names an EndPointId must also come from that
        /// endpoint. A step without one, or any step when matching is disabled, is matched by
        /// message type only. The first match in list order wins, and null means none was found.
        /// </summary>
        internal static FlowSearchResultEvent GetMatchedEvent(List<FlowSearchResultEvent> events, MatchingEvent matchingEvent, bool endPointMatching)
        {
            if (endPointMatching && matchingEvent.EndPointId.HasValue)
            {
                return events.FirstOrDefault(e => e.EndpointId == matchingEvent.EndPointId.Value && MatchByMessageType(matchingEvent, e));
            }
            else
            {
                return events.FirstOrDefault(e => MatchByMessageType(matchingEvent, e));
            }
        }

        /// <summary>
        /// Uses the event's MessageType name when present and falls back to OriginalMessageTypeName
        /// otherwise, comparing through Strings.Compare with its last argument set to true.
        /// </summary>
        private static bool MatchByMessageType(MatchingEvent matchingEvent, FlowSearchResultEvent e)
        {
            if (e.MessageType != null)
            {
                if (Strings.Compare(e.MessageType.Name, matchingEvent.MessageType, true))
                {
                    return true;
                }
            }
            else
            {
                if (Strings.Compare(e.OriginalMessageTypeName, matchingEvent.MessageType, true))
                {
                    return true;
                }
            }

            return false;
        }



        /// <summary>
        /// Fills the YYYY, MM and DD placeholders with today's year, month and day, then parses
        /// with DateTime.Parse in the current culture, so "YYYY-12-24" becomes 24 December of this
        /// year. Month and day are inserted without leading zeros.
        /// </summary>
        public static DateTime GetIgnoredDate(IgnoreDate ignoredDate, DateTimeOffset utcTimeNow)
        {
            return DateTime.Parse(ignoredDate.Date.Replace("YYYY", utcTimeNow.Year.ToString()).Replace("MM", utcTimeNow.Month.ToString()).Replace("DD", utcTimeNow.Day.ToString()));
        }

        /// <summary>
        /// Describes one threshold for the resource description. Negative bounds read "No limit",
        /// so Min 2 and Max -1 give minimum '2', maximum 'No limit'; a null threshold adds nothing.
        /// </summary>
        private static string GetDescriptionMinMax(string name, MinMax count)
        {
            if (count != null)
            {
                var min = "No limit";
                if (!(count.Min < 0))
                {
                    min = count.Min.ToString();
                }
                var max = "No limit";
                if (!(count.Max < 0))
                {
                    max = count.Max.ToString();
                }

                return string.Format("\r\n{0} threshold for number of expected events minimum: '{1}', maximum: '{2}'", name, min, max);
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Error bounds are checked before warning bounds, and the first result wins; with no
        /// finding, the resource is reset to Ok with an empty LogText. If the error minimum is
        /// missed before the interval ends, the "Not yet evaluated" result returns here and the
        /// warning bounds are not checked.
        /// </summary>
        private Resource SetResourceStatus(Resource resource, long count, int warningMin, int warningMax,
            int errorMin, int errorMax, string warningLogText, string errorLogText, DateTime intervalStart, DateTime intervalEnd, DateTime utcTimeNow)
        {
            var resourceStatus = GetResourceTimeStatus(ResourceStatusCode.Error, "error", resource, count, errorMin, errorMax, errorLogText, intervalStart, intervalEnd, utcTimeNow);
            if (resourceStatus != null)
            {
                return resourceStatus;
            }

            // With error Min 1, warning Min 3 and a count of 2, the error check returns null and
            // this check reports Warning once the interval may be judged.
            var resourceWarnStatus = GetResourceTimeStatus(ResourceStatusCode.Warning, "warning", resource, count,
                warningMin, warningMax, warningLogText, intervalStart, intervalEnd, utcTimeNow);
            if (resourceWarnStatus != null)
            {
                return resourceWarnStatus;
            }

            resource.StatusCode = ResourceStatusCode.Ok;
            resource.LogText = "";
            return resource;
        }

        /// <summary>
        /// Returns null when the count is within both bounds; otherwise it updates and returns the
        /// same resource. Bounds of -1 or lower are ignored. Too many events are reported at once;
        /// too few only once the interval can no longer gain events, and until then the resource is
        /// marked Ok with "Not yet evaluated". A non-empty configured log text replaces the
        /// generated message.
        /// </summary>
        private Resource GetResourceTimeStatus(ResourceStatusCode setStatusCode, string logStatusText, Resource resource, long count, int countMin, int countMax, string logText, DateTime intervalStart, DateTime intervalEnd, DateTime utcTimeNow)
        {
            // too many events
            if (countMax > -1 && count > countMax)
            {
                resource.StatusCode = setStatusCode;
                if (string.IsNullOrWhiteSpace(logText))
                {
                    resource.LogText = string.Format("Too many events occurred within time span. The number of logged events exceed {0} threshold '{1}'", logStatusText, countMax);
                }
                else
                {
                    resource.LogText = logText;
                }
                return resource;
            }
            else if (countMin > -1 && count < countMin) // too few events
            {
                // Full intervals end at the moment of evaluation, so they are judged immediately.
                // Floating partial intervals count as ended from their end time onward, and the
                // other categories only strictly after it.
                if (resource.CategoryId == NonEventsCategories.FullInterval ||
                    (resource.CategoryId == NonEventsCategories.PartialFloatingInterval && utcTimeNow >= intervalEnd)  || //floating interval will display error as soon as the end time has been passed..
                    (resource.CategoryId != NonEventsCategories.PartialFloatingInterval && utcTimeNow > intervalEnd)
                    )//monthly interval and interval start will display error as soon as the end time has been passed..
                {
                    resource.StatusCode = setStatusCode;
                    if (string.IsNullOrWhiteSpace(logText))
                    {
                        resource.LogText = string.Format("Too few events occurred within time span. The number of logged events did not exceed {0} threshold '{1}'.", logStatusText, countMin);
                    }
                    else
                    {
                        resource.LogText = logText;
                    }
                }
                else
                {
                    resource.StatusCode = ResourceStatusCode.Ok;
                    resource.LogText = string.Format("Not yet evaluated for time span '{0} - {1}'.", intervalStart, intervalEnd);
                }
                return resource;
            }
            return null;
        }
    }
}
