/*
 * Downsamples a stream of raw statistics into three rolling series: one-minute values in PastHour,
 * quarter-hour values in PastDay and two-hour values in PastWeek. PushData is the entry point;
 * when enough time has passed it condenses the latest raw history into a one-minute value, which
 * cascades to PushDayData and then PushWeekData, each reading the finer series just updated.
 * Before each new value, slots missed since the last stored value are back-filled, with NaN-valued
 * statistics where no samples exist. TryCalculateSumBetween does the condensing, picking the most
 * frequent state in a time window, and handles only ThrottlingStatistic. LastUpdated is the shared
 * gate that spaces out minute pushes.
 */
using VALRITO.Models.Generic.Queues;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Metrics
{
    public class ValueMetrics
    {
        /// <summary>
        /// Whole minute of the last successful hour push; DateTime.MinValue before the first one,
        /// so the first PushData call always passes the time check.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// One value per minute, each stamped on a whole minute and built from raw samples within
        /// 30 seconds of that stamp.
        /// </summary>
        public FixedSizedQueue<IStatistic> PastHour { get; set; }
        /// <summary>
        /// One value per quarter hour, stamped at minutes 0, 15, 30 and 45 (the 15-minute anchor
        /// minus 8 minutes).
        /// </summary>
        public FixedSizedQueue<IStatistic> PastDay { get; set; }
        /// <summary>
        /// One value per two hours, stamped on even hours.
        /// </summary>
        public FixedSizedQueue<IStatistic> PastWeek { get; set; }

        public ValueMetrics()
        {
            Init();
        }

        private void Init()
        {
            LastUpdated = DateTime.MinValue;
            // 1 hour (=60) + 1 startup
            PastHour = new FixedSizedQueue<IStatistic>(60 + 1);
            // 24 hours / 15min = 96 + 1 startup
            PastDay = new FixedSizedQueue<IStatistic>((24 * 60 / 15) + 1);
            // 7 days * 24 hours / 2h = 84 + 1 startup
            PastWeek = new FixedSizedQueue<IStatistic>((7 * 24 / 2) + 1);
        }

        /// <summary>
        /// Restores saved state: the persisted timestamp and throttling series are loaded into
        /// queues that Init has just created with their fixed sizes.
        /// </summary>
        public ValueMetrics(MetricsInFile metricsInFile)
        {
            Init();
            LastUpdated = metricsInFile.Throttling.LastUpdated;
            AddPastHour((metricsInFile.Throttling.PastHour.Select(d => (IStatistic)d)));
            AddPastDay((metricsInFile.Throttling.PastDay.Select(d => (IStatistic)d)));
            AddPastWeek((metricsInFile.Throttling.PastWeek.Select(d => (IStatistic)d)));
        }

        #region Add Methods
        /// <summary>
        /// Skips null or empty input; otherwise hands the whole list to the queue in one Enqueue
        /// call.
        /// </summary>
        private void AddPastHour(IEnumerable<IStatistic> data)
        {
            if (data != null && data.Count() > 0)
            {
                PastHour.Enqueue(data.ToList());
            }
        }
        /// <summary>
        /// Same as AddPastHour, for PastDay.
        /// </summary>
        private void AddPastDay(IEnumerable<IStatistic> data)
        {
            if (data != null && data.Count() > 0)
            {
                PastDay.Enqueue(data.ToList());
            }
        }
        /// <summary>
        /// Same as AddPastHour, for PastWeek.
        /// </summary>
        private void AddPastWeek(IEnumerable<IStatistic> data)
        {
            if (data != null && data.Count() > 0)
            {
                PastWeek.Enqueue(data.ToList());
            }
        }
        #endregion

        #region DateTime Truncate
        /// <summary>
        /// The function truncates a DateTime object and removes a precision as
        ///  defined by the parameter timeSpan.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        private static DateTime Truncate(DateTime dateTime, TimeSpan timeSpan)
        {
            // A zero span would make the modulo below divide by zero, so the value is returned
            // unchanged.
            if (timeSpan == TimeSpan.Zero) return dateTime;
            // Removes the ticks past the last whole span, e.g. 10:05:00.0004 with a one-second
            // span gives 10:05:00.
            return dateTime.AddTicks(-(dateTime.Ticks % timeSpan.Ticks));
        }
        #endregion

        #region PushData
        /// <summary>
        /// Pushes new data, if last push was not done within the last minute
        /// </summary>
        /// <param name="history"></param>
        /// <param name="now"></param>
        public void PushData(FixedSizedQueue<IStatistic> history, DateTime now)
        {
            // Drops seconds and milliseconds, so 10:05:42.317 becomes 10:05:00 plus any
            // sub-millisecond ticks, which the Truncate call below removes.
            now = now.Subtract(new TimeSpan(0, 0, 0, now.Second, now.Millisecond));
            // remove milliseconds
            now = Truncate(now, TimeSpan.FromSeconds(1));
            // Requires now to be more than one minute after LastUpdated: with LastUpdated 10:05, a
            // call at 10:06 is skipped and one at 10:07 proceeds, and the gap fill then supplies
            // the skipped slot.
            if (this.LastUpdated.AddMinutes(1) < now)
            {
                // not pushed within this minute - maybe first push
                #region HourData 
                var data = history.GetData();
                PushHourData(now, data);
                #endregion

            }
        }

        /// <summary>
        /// Builds the value for the previous minute from the raw history and, only when that
        /// succeeds, back-fills, stores it, cascades to the day series and advances LastUpdated; if
        /// no sample falls in the window nothing changes and the next call retries.
        /// </summary>
        private void PushHourData(DateTime now, List<IStatistic> data)
        {
            // Window (now-90s, now-30s] centred on the value's stamp now-1min; e.g. now 10:05:00
            // takes samples after 10:03:30 up to 10:04:30 for the 10:04 value.
            var start = now.AddSeconds(-90);
            var end = now.AddSeconds(-30);
            // Waits until the history reaches the window end so a minute is not condensed from
            // partial data; the history must be non-empty here, as Last throws on an empty list.
            if (data.Last().LogDateTime >= end)
            {
                IStatistic dataSum;
                if (TryCalculateSumBetween(now.AddMinutes(-1), data, start, end, out dataSum))
                {
                    #region Fill Gap
                    var lastData = this.PastHour.GetLastOrDefault();
                    DateTime newest;
                    if (lastData != null)
                    {
                        // last data - fill gap after
                        newest = lastData.LogDateTime.AddMinutes(1);
                    }
                    else
                    {
                        // never saved past hour - fill gap for past hour or at least some value
                        newest = now.AddMinutes(-60);
                    }
                    // Fills one-minute slots from the minute after the last stored value, or an
                    // hour back on the first run, up to the window start, each from raw samples
                    // within 30 seconds of its stamp.
                    AddMissingValues(PastType.Hour, data, start, newest, 1);
                    #endregion


                    this.PastHour.Enqueue(dataSum);
                    PushDayData(now);
                    // Set only after a successful push, so a failed attempt is retried on the next
                    // call.
                    this.LastUpdated = now;
                }
            }
        }
        /// <summary>
        /// Works like PushHourData one level up: condenses the PastHour values of the last quarter
        /// hour into one PastDay value, then cascades to PushWeekData.
        /// </summary>
        public void PushDayData(DateTime now)
        {
            var lastData = this.PastDay.GetLastOrDefault();
            var each15Min = GetEach15Min(now);
            // A new quarter is taken only when its anchor is more than 15 minutes past the newest
            // stored stamp; e.g. a stored 10:15 blocks anchor 10:23 but not anchor 10:38.
            if (lastData == null || lastData.LogDateTime.AddMinutes(15) < each15Min)
            {
                // For anchor 10:23 the window is (10:07:30, 10:22:30], covering the fifteen minute
                // stamps 10:08 through 10:22, and the value is stamped 10:15.
                var start = each15Min.AddSeconds(-930);
                var end = each15Min.AddSeconds(-30);
                var data = this.PastHour.GetData();
                if (data.Last().LogDateTime >= end)
                {
                    IStatistic dataSum;
                    if (TryCalculateSumBetween(each15Min.AddMinutes(-8), data, start, end, out dataSum))
                    {
                        #region Fill Gap
                        var lastDataDay = this.PastDay.GetLastOrDefault();
                        DateTime newestDay;
                        if (lastDataDay != null)
                        {
                            // last data - fill gap after
                            newestDay = lastDataDay.LogDateTime.AddMinutes(15);
                        }
                        else
                        {
                            // never saved past day - fill gap for past day or at least some value
                            newestDay = each15Min.AddMinutes(-8).AddDays(-1);
                        }
                        // Back-fills quarter-hour slots from 15 minutes after the last stored
                        // value, or one day before the new stamp on the first run, each from
                        // PastHour values within 7.5 minutes of the slot.
                        AddMissingValues(PastType.Day, data, start, newestDay, 15);
                        #endregion

                        this.PastDay.Enqueue(dataSum);
                        PushWeekData(each15Min);
                    }
                }
            }
        }
        public static DateTime GetEach15Min(DateTime now)
        {
            // Maps a time onto minute 8, 23, 38 or 53 of its hour. The C# remainder keeps the
            // dividend's sign, so minutes 0 to 7 move forward: 10:30 gives 7 and 10:23, while
            // 10:05 gives -3 and 10:08.
            return now.AddMinutes(-((now.Minute - 8) % 15));
        }
        public static DateTime GetEach2Hour(DateTime now)
        {
            // Clears the minutes, then moves odd hours up by one, so 10:23 gives 10:00 and 11:23
            // gives 12:00; seconds are left as they are.
            now = now.AddMinutes(-now.Minute);
            now = now.AddHours(now.Hour % 2);
            return now;
        }
        /// <summary>
        /// Condenses PastDay quarter-hour values into two-hour PastWeek values, the last level of
        /// the cascade.
        /// </summary>
        public void PushWeekData(DateTime now)
        {
            var lastData = this.PastWeek.GetLastOrDefault();
            var each2Hour = GetEach2Hour(now);
            // Moves the anchor two hours back so the window ends at or before the current even
            // hour; e.g. 11:08 gives 12:00, then 10:00 with window (09:00, 11:00].
            each2Hour = each2Hour.AddHours(-2);
            if (lastData == null || lastData.LogDateTime.AddHours(2) < each2Hour)
            {
                var start = each2Hour.AddHours(-1);
                var end = each2Hour.AddHours(1);
                var data = this.PastDay.GetData();
                // Requires the day series to reach the window end; with 11:08, the quarter value
                // stamped 11:00 that was just stored satisfies this.
                if (data.Last().LogDateTime >= end)
                {
                    IStatistic dataSum;
                    if (TryCalculateSumBetween(each2Hour, data, start, end, out dataSum))
                    {
                        #region Fill Gap
                        var lastDataWeek = this.PastWeek.GetLastOrDefault();
                        DateTime newestWeek;
                        if (lastDataWeek != null)
                        {
                            // last data - fill gap after
                            newestWeek = lastDataWeek.LogDateTime.AddHours(2);
                        }
                        else
                        {
                            // never saved past week - fill gap for past week or at least some value
                            newestWeek = each2Hour.AddDays(-7);
                        }
                        // Slots are two hours apart and each gathers PastDay values within one
                        // hour of its stamp; the first run reaches back seven days.
                        AddMissingValues(PastType.Week, data, start, newestWeek, 60 * 2);
                        #endregion
                        this.PastWeek.Enqueue(dataSum);
                    }
                }
            }
        }
        /// <summary>
        /// Enqueues one value per interval, starting at newest and stopping before minStart, so the
        /// value pushed next is not duplicated. The result flag is ignored: an empty slot still
        /// gets its NaN-valued statistic, keeping stamps evenly spaced, and for data of another
        /// type the null result is enqueued.
        /// </summary>
        private void AddMissingValues(PastType forType, List<IStatistic> data, DateTime minStart, DateTime newest, int dataIntervalMinutes)
        {
            // Half the interval in seconds: 30 for hour, 450 for day, 3600 for week.
            var diffExpected = dataIntervalMinutes * 30;
            while (newest < minStart)
            {
                IStatistic dataSum;
                TryCalculateSumBetween(newest, data, newest.AddSeconds(-diffExpected), newest.AddSeconds(diffExpected), out dataSum);
                if (forType == PastType.Hour)
                {
                    this.PastHour.Enqueue(dataSum);
                }
                else if (forType == PastType.Day)
                {
                    this.PastDay.Enqueue(dataSum);
                }
                else if (forType == PastType.Week)
                {
                    this.PastWeek.Enqueue(dataSum);
                }
                newest = newest.AddMinutes(dataIntervalMinutes);
            }
        }

        /// <summary>
        /// Condenses the items in the window (startDateTime, endDateTime], start excluded and end
        /// included, into one statistic stamped logDateTime. The type of the first element decides
        /// the handling, so data must be non-empty.
        /// </summary>
        private static bool TryCalculateSumBetween(DateTime logDateTime, List<IStatistic> data, DateTime startDateTime, DateTime endDateTime, out IStatistic sumToEnqueue)
        {
            if (data.First().GetType() == typeof(ThrottlingStatistic))
            {
                var selection = data.Where(d => d.LogDateTime > startDateTime && d.LogDateTime <= endDateTime);
                var diff = selection.Count();
                if (diff > 0)
                {
                    // Both duration fields stay NaN in every value produced here; only the two
                    // state fields are filled.
                    var perResourceHour = new ThrottlingStatistic
                    {
                        LogDateTime = logDateTime,

                        MessageDeliveryThrottlingState = double.NaN,
                        MessageDeliveryThrottlingStateDuration = double.NaN,

                        MessagePublishingThrottlingState = double.NaN,
                        MessagePublishingThrottlingStateDuration = double.NaN
                    };

                    var statisticLastMessageDeliveryThrottlingState = selection
                        .Where(ts => !double.IsNaN(((ThrottlingStatistic)ts).MessageDeliveryThrottlingState));
                    if (statisticLastMessageDeliveryThrottlingState.Count() > 0)
                    {
                        // Takes the most frequent non-NaN delivery state in the window; e.g.
                        // states 1, 0, 1 give 1. On a tie, OrderByDescending is stable, so the
                        // value seen first in the window wins.
                        perResourceHour.MessageDeliveryThrottlingState = statisticLastMessageDeliveryThrottlingState
                            .GroupBy(ts => ((ThrottlingStatistic)ts).MessageDeliveryThrottlingState)
                            .Select(st => new { count = st.Count(), sortKey = st.Key })
                            .OrderByDescending(st => st.count)
                            .Select(st => st.sortKey)
                            .First();
                    }

                    var statisticLastMessagePublicationThrottlingState = selection
                        .Where(ts => !double.IsNaN(((ThrottlingStatistic)ts).MessagePublishingThrottlingState));
                    if (statisticLastMessagePublicationThrottlingState.Count() > 0)
                    {
                        // Same selection as above for the publishing state.
                        perResourceHour.MessagePublishingThrottlingState = statisticLastMessagePublicationThrottlingState
                            .GroupBy(ts => ((ThrottlingStatistic)ts).MessagePublishingThrottlingState)
                            .Select(st => new { count = st.Count(), sortKey = st.Key })
                            .OrderByDescending(st => st.count)
                            .Select(st => st.sortKey)
                            .First();
                    }

                    sumToEnqueue = perResourceHour;
                    return true;
                }
                else
                {
                    // Placeholder stamped logDateTime with all fields NaN, which the gap fill
                    // stores even though false is returned.
                    sumToEnqueue = new ThrottlingStatistic
                    {
                        LogDateTime = logDateTime,

                        MessageDeliveryThrottlingState = double.NaN,
                        MessageDeliveryThrottlingStateDuration = double.NaN,

                        MessagePublishingThrottlingState = double.NaN,
                        MessagePublishingThrottlingStateDuration = double.NaN,
                    };
                    // no data found
                    return false;
                }
            }
            else
            {
                sumToEnqueue = null;
                // type not implemented
                return false;
            }
        }
        #endregion PushData

    }
}
