/*
 * Plain record describing one queue's depth and oldest timestamp, with no logic of its own.
 */
using System;
using System.ServiceModel;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Data;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.Data
{
    public class ActiveMQDetail
    {
        public string Name { get; set; }
        public string DestinationName { get; set; }
        public int QueueDepth { get; set; }
        /// <summary>
        /// DateTime is a value type, so this is DateTime.MinValue until it is set.
        /// </summary>
        public DateTime MinTimestamp { get; set; }
    }
}
