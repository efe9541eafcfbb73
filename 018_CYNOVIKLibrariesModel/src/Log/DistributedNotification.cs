/*
 * Records one notification sent for an alarm or a monitor view, with its status code, time and log
 * text. It is a created-only log item that reports DistributedNotificationId as its id and
 * DistributedNotification as its type.
 */
using CYNOVIK.Libraries.Model.Log.Interfaces;
using CYNOVIK.Libraries.Model.Log.Types;
using System;

namespace CYNOVIK.Libraries.Model.Log
{
    public class DistributedNotification : LogCreatedItem
    {
        public Guid DistributedNotificationId { get; set; }
        public NotificationType NotificationType { get; set; }
        /// <summary>
        /// Both ids are nullable, so a notification may carry an alarm id, a monitor view id, or
        /// neither.
        /// </summary>
        public int? AlarmId { get; set; }
        public int? MonitorViewId { get; set; }
        public DateTimeOffset LogDateTime { get; set; }
        public NotificationStatusCode StatusCode { get; set; }
        public string LogText { get; set; }

        public override Guid? GetItemId()
        {
            return this.DistributedNotificationId;
        }

        public override LogItemTypes GetLogItemType()
        {
            return LogItemTypes.DistributedNotification;
        }
    }
}
