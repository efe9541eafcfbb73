/*
 * Keeps the last tracked event and tracked data timestamps for one log agent value, plus the last
 * sequence number. GetMinDateTime returns the earlier of the two timestamps.
 */
using System;

#region Namespaces
using Newtonsoft.Json;
using System.Security.Cryptography;
#endregion

namespace CYNOVIK.Libraries.Model.BizTalkLogAgent
{
    public class LastDateTimeForTracked
    {
        public Int64 LogAgentValueId { get; set; }
        /// <summary>
        /// Nullable, so null means no sequence number has been recorded yet.
        /// </summary>
        public Int64? LastServiceInstanceSequenceNoEvent { get; set; }
        public DateTime? LastDateTimeUtcForTrackedEvent { get; set; }
        public DateTime? LastDateTimeUtcForTrackedData { get; set; }

        /// <summary>
        /// Both null gives null, and one null gives the other. Both set gives the earlier one, for
        /// example 10:00 data and 10:05 event give 10:00. Equal values return the event value,
        /// because the less-than test is false.
        /// </summary>
        public DateTime? GetMinDateTime()
        {
            DateTime? dateTimeUtc = null;

            if (LastDateTimeUtcForTrackedData != null || LastDateTimeUtcForTrackedEvent != null)
            {
                if (LastDateTimeUtcForTrackedData != null && LastDateTimeUtcForTrackedEvent != null)
                {
                    dateTimeUtc = (LastDateTimeUtcForTrackedData < LastDateTimeUtcForTrackedEvent) ? LastDateTimeUtcForTrackedData : LastDateTimeUtcForTrackedEvent;
                }
                else
                {
                    dateTimeUtc = (LastDateTimeUtcForTrackedData != null) ? LastDateTimeUtcForTrackedData : LastDateTimeUtcForTrackedEvent;
                }
            }

            return dateTimeUtc;
        }

    }
}
