/*
 * Keeps rolling hour, day and week histories of one kind of statistic and rolls raw samples up
 * into them. PushData is the entry point: once a minute has passed since LastUpdated, it averages
 * the caller's raw history into a one-minute PastHour point. A successful hour point then drives
 * PushDayData, which averages PastHour into 15-minute points, and that drives PushWeekData, which
 * averages PastDay into 2-hour points. Before adding its new point, each level fills the slots
 * skipped since its last point, so each queue stays an evenly spaced series; slots with no samples
 * hold NaN values. The constructors rebuild the three queues from saved file data.
 */
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.Queues;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics
{
    public class ValueMetrics
    {

        /// <summary>
        /// Only moved forward when a PastHour point is actually enqueued, so PushData keeps
        /// retrying on every call until the averaging window has data.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Created with size 61; a cold start fills 59 back slots plus the new point.
        /// </summary>
        public FixedSizedQueue<IStatistic> PastHour { get; set; }
        /// <summary>
        /// Created with size 97; a cold start fills 96 fifteen-minute slots covering one day, plus
        /// the new point.
        /// </summary>
        public FixedSizedQueue<IStatistic> PastDay { get; set; }
        /// <summary>
        /// Created with size 85; a cold start fills 84 two-hour slots covering seven days, plus the
        /// new point.
        /// </summary>
        public FixedSizedQueue<IStatistic> PastWeek { get; set; }

        public ValueMetrics()
        {
            Init();
        }

        /// <summary>
        /// DateTime.MinValue makes the first PushData always pass its one-minute check.
        /// </summary>
        private void Init()
        {
            LastUpdated = DateTime.MinValue;
            PastHour = new FixedSizedQueue<IStatistic>(61);
            PastDay = new FixedSizedQueue<IStatistic>(97);
            PastWeek = new FixedSizedQueue<IStatistic>(85);
        }

        /// <summary>
        /// Each file constructor reads the same four members, casts every stored item to IStatistic
        /// and enqueues the lists as they are, without re-averaging.
        /// </summary>
        public ValueMetrics(MemoryMetricsInFile memory)
        {
            Init();
            LastUpdated = memory.LastUpdated;
            AddPastHour(memory.PastHour.Select(d => d as IStatistic));
            AddPastDay(memory.PastDay.Select(d => d as IStatistic));
            AddPastWeek(memory.PastWeek.Select(d => d as IStatistic));
        }

        public ValueMetrics(CpuMetricsInFile cpu)
        {
            Init();
            LastUpdated = cpu.LastUpdated;

            AddPastHour(cpu.PastHour.Select(d => d as IStatistic));
            AddPastDay(cpu.PastDay.Select(d => d as IStatistic));
            AddPastWeek(cpu.PastWeek.Select(d => d as IStatistic));
        }

        public ValueMetrics(DiskMetricsInFile disk)
        {
            Init();
            LastUpdated = disk.LastUpdated;
            AddPastHour(disk.PastHour.Select(d => d as IStatistic));
            AddPastDay(disk.PastDay.Select(d => d as IStatistic));
            AddPastWeek(disk.PastWeek.Select(d => d as IStatistic));

        }

        public ValueMetrics(NetworkMetricsInFile network)
        {
            Init();

            LastUpdated = network.LastUpdated;

            AddPastHour(network.PastHour.Select(d => d as IStatistic));
            AddPastDay(network.PastDay.Select(d => d as IStatistic));
            AddPastWeek(network.PastWeek.Select(d => d as IStatistic));
        }

        public ValueMetrics(PingResponseTimeMetricsInFile pingResponseTime)
        {
            Init();

            LastUpdated = pingResponseTime.LastUpdated;

            AddPastHour(pingResponseTime.PastHour.Select(d => d as IStatistic));
            AddPastDay(pingResponseTime.PastDay.Select(d => d as IStatistic));
            AddPastWeek(pingResponseTime.PastWeek.Select(d => d as IStatistic));

        }


        /// <summary>
        /// Empty input leaves the queue untouched; otherwise the materialized list is enqueued in
        /// one call.
        /// </summary>
        private void AddPastHour(IEnumerable<IStatistic> data)
        {
            if (data != null && data.Count() > 0)
            {
                PastHour.Enqueue(data.ToList());
            }
        }
        private void AddPastDay(IEnumerable<IStatistic> data)
        {
            if (data != null && data.Count() > 0)
            {
                PastDay.Enqueue(data.ToList());
            }
        }
        private void AddPastWeek(IEnumerable<IStatistic> data)
        {
            if (data != null && data.Count() > 0)
            {
                PastWeek.Enqueue(data.ToList());
            }
        }


        public void PushData(FixedSizedQueue<IStatistic> history, DateTime now)
        {
            // Normalizes now with StartOf at the seconds unit, so every timestamp derived below
            // shares that precision.
            now = now.StartOf(DateTimes.Unit.Seconds);
            // Strictly more than a minute must have passed, e.g. LastUpdated 10:00:00 allows a
            // push from 10:01:01.
            if (LastUpdated.AddMinutes(1) < now) //Input for logging to Pasthour every 1 minute
            {
                var data = history.GetData();
                PushHourData(now, data);
            }
        }

        /// <summary>
        /// The new point is stamped now-1min and averages the raw samples in (now-90s, now-30s], a
        /// one-minute window centred on the stamp.
        /// </summary>
        private void PushHourData(DateTime now, List<IStatistic> data)
        {
            var startDateTime = now.AddSeconds(-90);
            var endDateTime = now.AddSeconds(-30);
            // Waits until the raw history holds a sample at or after the window end, so the window
            // is complete before it is averaged.
            if (data.Last().LogDateTime >= endDateTime)
            {
                IStatistic sum;
                if (TryCalculateSumBetween(now.AddMinutes(-1), data, startDateTime, endDateTime, out sum))
                {
                    var lastPast = PastHour.GetLastOrDefault();//This is last date time of PastHour
                    // Gap filling starts one minute after the last stored point, or an hour back
                    // when PastHour is empty.
                    var minStart = lastPast != null ? lastPast.LogDateTime.AddMinutes(1) : now.AddHours(-1);

                    // Argument order is (window start, first missing slot). For example, with the
                    // last point at 10:00:00 and now 10:05:00, it fills 10:01, 10:02 and 10:03
                    // (all before 10:03:30), then 10:04 is enqueued below.
                    AddMissingValues(PastType.Hour, data, startDateTime, minStart, 1);

                    PastHour.Enqueue(sum);

                    // Day and week roll-ups run only after a successful hour point, and
                    // LastUpdated is set last.
                    PushDayData(now);
                    LastUpdated = now;
                }

            }
        }

        /// <summary>
        /// Works in 15-minute slots stamped each15Min-8min, averaging PastHour points. For example,
        /// now 10:20 gives each15Min 10:08, stamp 10:00 and window (09:52:30, 10:07:30].
        /// </summary>
        public void PushDayData(DateTime now)
        {
            var lastPast = PastDay.GetLastOrDefault();
            var each15Min = GetEach15Min(now);

            // The strict comparison means a slot is pushed once: after the 10:00 point exists,
            // 10:15 < 10:08 is false until each15Min reaches 10:23.
            if (lastPast == null // Is first in Day data OR
                || lastPast.LogDateTime.AddMinutes(15) < each15Min) // It's time to push to Day data: each 15min
            {
                var startDateTime = each15Min.AddSeconds(-930);
                var endDateTime = each15Min.AddSeconds(-30);

                var data = PastHour.GetData();
                // As at the hour level, the newest PastHour point must reach the window end before
                // the slot is averaged.
                if (data.Last().LogDateTime >= endDateTime)
                {

                    IStatistic sum;
                    if (TryCalculateSumBetween(each15Min.AddMinutes(-8), data, startDateTime, endDateTime, out sum))
                    {
                        var lastDay = PastDay.GetLastOrDefault();//This is last date time of PastDay
                        // With PastDay empty, filling starts one day before the new stamp, giving
                        // 96 back slots.
                        var minStart = lastDay != null ? lastDay.LogDateTime.AddMinutes(15) : each15Min.AddMinutes(-8).AddDays(-1);

                        // Slots are filled from PastHour with a window of ±450 seconds (half the
                        // 15-minute interval) around each slot.
                        AddMissingValues(PastType.Day, data, startDateTime, minStart, 15);
                        PastDay.Enqueue(sum);

                        PushWeekData(each15Min);
                    }
                }

            }
        }

        /// <summary>
        /// Maps the time to minute 8, 23, 38 or 53, keeping the seconds. C# % keeps the sign of the
        /// dividend, so minutes 0 to 7 move forward: minute 20 gives (12 % 15) = 12, which is
        /// minute 8; minute 5 gives -3, which moves forward to minute 8.
        /// </summary>
        public static DateTime GetEach15Min(DateTime now)
        {
            return now.AddMinutes(-((now.Minute - 8) % 15));
        }
        /// <summary>
        /// Drops the minutes and rounds odd hours up: 13:40 becomes 14:00, and 14:40 becomes 14:00.
        /// </summary>
        public static DateTime GetEach2Hour(DateTime now)
        {
            now = now.AddMinutes(-now.Minute);
            return now.AddHours(now.Hour % 2);
        }

        /// <summary>
        /// Takes each15Min from PushDayData. For example, 14:08 becomes 14:00, then the 2-hour step
        /// back gives a 12:00 stamp averaging PastDay points in (11:00, 13:00].
        /// </summary>
        public void PushWeekData(DateTime now)
        {
            var lastPast = PastWeek.GetLastOrDefault();

            var each2Hour = GetEach2Hour(now).AddHours(-2);

            if (lastPast == null // Is first in Week data OR
                || lastPast.LogDateTime.AddHours(2) < each2Hour) // It's time to push to Week data: each 2 h
            {
                // The window is two hours wide and centred on the stamp, which matches the ±3600
                // seconds that AddMissingValues uses for the 120-minute interval.
                var startDateTime = each2Hour.AddHours(-1);
                var endDateTime = each2Hour.AddHours(1);

                var data = PastDay.GetData();
                // The newest PastDay point must be at or after stamp+1h; the day point just
                // enqueued (stamped each15Min-8min) is what satisfies this.
                if (data.Last().LogDateTime >= endDateTime)
                {
                    IStatistic sum;
                    if (TryCalculateSumBetween(each2Hour, data, startDateTime, endDateTime, out sum))
                    {
                        var lastLogWeek = PastWeek.GetLastOrDefault();//This is last date time of PastWeek
                        // With PastWeek empty, filling starts seven days back, giving 84 back
                        // slots.
                        var minStart = lastLogWeek != null ? lastLogWeek.LogDateTime.AddHours(2) : each2Hour.AddDays(-7);

                        AddMissingValues(PastType.Week, data, startDateTime, minStart, 120);
                        PastWeek.Enqueue(sum);
                    }
                }
            }



        }

        /// <summary>
        /// The parameter names are swapped relative to the call sites: minStart receives the window
        /// start and acts as the upper limit, while newest is the first missing slot and advances.
        /// </summary>
        private void AddMissingValues(PastType forType, List<IStatistic> data, DateTime minStart, DateTime newest, int dataIntervalMinutes)
        {
            // Interval minutes × 30 gives half the interval in seconds: 30 for hour slots, 450 for
            // day slots, 3600 for week slots.
            var allowedDifference = dataIntervalMinutes * 30;

            while (newest < minStart)
            {
                IStatistic dataStatistic;
                // The return value is ignored, so a slot with no usable samples is still enqueued
                // as a NaN-valued statistic at that slot's time.
                TryCalculateSumBetween(newest, data, newest.AddSeconds(-allowedDifference), newest.AddSeconds(allowedDifference), out dataStatistic);

                if (forType == PastType.Hour)
                {
                    PastHour.Enqueue(dataStatistic);
                }
                else if (forType == PastType.Day)
                {
                    PastDay.Enqueue(dataStatistic);
                }
                else if (forType == PastType.Week)
                {
                    PastWeek.Enqueue(dataStatistic);
                }

                // Stops at the first slot not before the window start, leaving that slot for the
                // caller's freshly averaged point.
                newest = newest.AddMinutes(dataIntervalMinutes);
            }
        }

        /// <summary>
        /// Averages samples whose time is in (start, end] by summing value/count, and stamps the
        /// result with logDateTime. With no usable samples, it returns false and outputs a
        /// NaN-filled statistic of the same type; an unrecognized type gives null.
        /// </summary>
        private static bool TryCalculateSumBetween(DateTime logDateTime, List<IStatistic> data, DateTime startDateTime, DateTime endDateTime, out IStatistic sumToEnqueue)
        {
            // The first element decides the concrete type, and every element is then cast to it.
            var dataType = data.First().GetType();

            if (dataType == typeof(MemoryUsageStatistic))
            {
                // A sample is skipped entirely if any one of its fields is NaN, so all averaged
                // fields share the same count.
                var valsBetween = data.Where(d => !Double.IsNaN(((MemoryUsageStatistic)d).FreeMemory) && !Double.IsNaN(((MemoryUsageStatistic)d).TotalMemory) && d.LogDateTime > startDateTime && d.LogDateTime <= endDateTime);
                var cnt = (double)valsBetween.Count();
                if (cnt > 0)
                {
                    var sumMemoryUsage = new MemoryUsageStatistic
                    {
                        LogDateTime = logDateTime,
                    };
                    // For example, FreeMemory values 2 and 4 with cnt 2 sum to 1 + 2 = 3, the
                    // mean.
                    sumMemoryUsage.FreeMemory = valsBetween.Sum(d => ((MemoryUsageStatistic)d).FreeMemory / cnt);
                    sumMemoryUsage.TotalMemory = valsBetween.Sum(d => ((MemoryUsageStatistic)d).TotalMemory / cnt);

                    sumToEnqueue = sumMemoryUsage;
                    return true;
                }
                else
                {
                    // The NaN placeholder keeps the slot's time, so gap-filled series stay evenly
                    // spaced.
                    sumToEnqueue = new MemoryUsageStatistic() { LogDateTime = logDateTime, FreeMemory = Double.NaN, TotalMemory = Double.NaN };
                    return false;
                }
            }
            else if (dataType == typeof(CpuUsageStatistic))
            {
                var valsBetween = data.Where(d => !Double.IsNaN(((CpuUsageStatistic)d).Usage) && d.LogDateTime > startDateTime && d.LogDateTime <= endDateTime);
                var cnt = (double)valsBetween.Count();
                if (cnt > 0)
                {
                    var sumCpuUsage = new CpuUsageStatistic
                    {
                        LogDateTime = logDateTime,
                    };
                    sumCpuUsage.Usage = valsBetween.Sum(d => ((CpuUsageStatistic)d).Usage / cnt);

                    sumToEnqueue = sumCpuUsage;
                    return true;
                }
                else
                {
                    sumToEnqueue = new CpuUsageStatistic() { LogDateTime = logDateTime, Usage = Double.NaN };
                    return false;
                }
            }
            else if (dataType == typeof(DiskUsageStatistic))
            {
                var valsBetween = data.Where(d => !Double.IsNaN(((DiskUsageStatistic)d).FreeSpace) && !Double.IsNaN(((DiskUsageStatistic)d).TotalSize) && d.LogDateTime > startDateTime && d.LogDateTime <= endDateTime);
                var cnt = (double)valsBetween.Count();
                if (cnt > 0)
                {
                    var sumDiskUsage = new DiskUsageStatistic
                    {
                        LogDateTime = logDateTime,
                    };
                    sumDiskUsage.TotalSize = valsBetween.Sum(d => ((DiskUsageStatistic)d).TotalSize / cnt);
                    sumDiskUsage.FreeSpace = valsBetween.Sum(d => ((DiskUsageStatistic)d).FreeSpace / cnt);

                    sumToEnqueue = sumDiskUsage;
                    return true;
                }
                else
                {
                    sumToEnqueue = new DiskUsageStatistic() { LogDateTime = logDateTime, FreeSpace = Double.NaN, TotalSize = Double.NaN };
                    return false;
                }
            }
            else if (dataType == typeof(NetworkUsageStatistic))
            {
                var valsBetween = data.Where(d => !Double.IsNaN(((NetworkUsageStatistic)d).Speed) && !Double.IsNaN(((NetworkUsageStatistic)d).UploadSpeed) && !Double.IsNaN(((NetworkUsageStatistic)d).DownloadSpeed) && d.LogDateTime > startDateTime && d.LogDateTime <= endDateTime);
                var cnt = (double)valsBetween.Count();
                if (cnt > 0)
                {
                    var sumNetworkUsage = new NetworkUsageStatistic
                    {
                        LogDateTime = logDateTime,
                    };
                    sumNetworkUsage.Speed = valsBetween.Sum(d => ((NetworkUsageStatistic)d).Speed / cnt);
                    sumNetworkUsage.UploadSpeed = valsBetween.Sum(d => ((NetworkUsageStatistic)d).UploadSpeed / cnt);
                    sumNetworkUsage.DownloadSpeed = valsBetween.Sum(d => ((NetworkUsageStatistic)d).DownloadSpeed / cnt);

                    sumToEnqueue = sumNetworkUsage;
                    return true;
                }
                else
                {
                    sumToEnqueue = new NetworkUsageStatistic() { LogDateTime = logDateTime, Speed = Double.NaN, UploadSpeed = Double.NaN, DownloadSpeed = Double.NaN };
                    return false;
                }
            }
            else if (dataType == typeof(PingResponseTimeStatistic))
            {
                var valsBetween = data.Where(d => !Double.IsNaN(((PingResponseTimeStatistic)d).ResponseTime) && d.LogDateTime > startDateTime && d.LogDateTime <= endDateTime);
                var cnt = (double)valsBetween.Count();
                if (cnt > 0)
                {
                    var sumPingResponseTime = new PingResponseTimeStatistic
                    {
                        LogDateTime = logDateTime,
                    };
                    sumPingResponseTime.ResponseTime = valsBetween.Sum(d => ((PingResponseTimeStatistic)d).ResponseTime / cnt);

                    sumToEnqueue = sumPingResponseTime;
                    return true;
                }
                else
                {
                    sumToEnqueue = new PingResponseTimeStatistic() { LogDateTime = logDateTime, ResponseTime = Double.NaN };
                    return false;
                }
            }
            else
            {
                // Only used when the first element is none of the five handled statistic types.
                sumToEnqueue = null;
                return false;
            }
        }
    }
}
