using System;
using System.Linq;
using CYNOVIK.MonitorAgent.WebServices.Models.Data;
using CYNOVIK.MonitorAgent.WebServices.Models.Data.Interfaces;
using ResponseTimeStatistic = CYNOVIK.MonitorAgent.WebServices.Models.Data.ResponseTimeStatistic;
using VALRITO.Models.Generic.Queues;

namespace CYNOVIK.MonitorAgent.WebServices.Models.Metrics
{
    /// <summary>
    /// A web service's response times kept for graphs: the average of each minute for the past
    /// hour (61), of each quarter of an hour for the past day (97) and of each two hours for the
    /// past week (85).
    /// </summary>
    public class ValueMetrics
    {
        public DateTime LastUpdated { get; set; } = DateTime.MinValue;
        public FixedSizedQueue<IStatistic> PastHour { get; set; } = new FixedSizedQueue<IStatistic>(61);
        public FixedSizedQueue<IStatistic> PastDay { get; set; } = new FixedSizedQueue<IStatistic>(97);
        public FixedSizedQueue<IStatistic> PastWeek { get; set; } = new FixedSizedQueue<IStatistic>(85);

        public void PushData(FixedSizedQueue<IStatistic> history, DateTime now)
        {
            if (LastUpdated.AddMinutes(1) > now)
                return;

            Push(PastHour, history, now, TimeSpan.FromMinutes(1));
            Push(PastDay, PastHour, now, TimeSpan.FromMinutes(15));
            Push(PastWeek, PastDay, now, TimeSpan.FromHours(2));
            LastUpdated = now;
        }

        private static void Push(FixedSizedQueue<IStatistic> target, FixedSizedQueue<IStatistic> source, DateTime now, TimeSpan period)
        {
            IStatistic last = target.GetLastOrDefault();
            if (last != null && last.LogDateTime.Add(period) > now)
                return;

            var values = source.GetData().Where(s => s.LogDateTime > now - period).Cast<ResponseTimeStatistic>().ToList();
            if (values.Count > 0)
                target.Enqueue(new ResponseTimeStatistic { LogDateTime = now, Milliseconds = values.Average(v => v.Milliseconds) });
        }
    }
}
