/*
 * Carries one notification as a list row: the raw LogDateTime beside its text form in DateTime,
 * the notification's descriptive text fields and a ResourceStatusCode.
 */
using System;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.DataPower.Models.ViewModels
{
    /// <summary>
    /// One notification in the list.
    /// </summary>
    public class ListNotificationsRowViewModel
    {
        public long LogNotificationId { get; set; }
        public DateTime LogDateTime { get; set; }
        public string DateTime { get; set; }
        public string Type { get; set; }
        public string Severity { get; set; }
        public string Domain { get; set; }
        public string EventCode { get; set; }
        public string ObjectName { get; set; }
        public string LogText { get; set; }
        public ResourceStatusCode StatusCode { get; set; }
    }
}
