/*
 * Top-level settings shape that holds general values and one option list for each queue kind:
 * ActiveMQ, Service Bus and MSMQ.
 */
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models {

    public class SettingsModel {

        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Culture name of the kind SourceHelper.GetCultureDateTimeFormat accepts; an invalid name
        /// falls back to the current culture there.
        /// </summary>
        public string CultureInfo { get; set; }
        /// <summary>
        /// The lists are not initialised here, so each stays null until it is assigned.
        /// </summary>
        public List<ActiveMQOption> ActiveMQs { get; set; }
        public List<ServiceBusOption> ServiceBuses { get; set; }
        public List<MsmqOption> MSMQs { get; set; }        
    }
}
