/*
 * Names BizTalk throttling performance counters for message delivery and message publishing, each
 * with a matching duration counter, plus short display labels for the two states.
 */
using CYNOVIK.MonitorAgent.BizTalk.Models.Data;
using CYNOVIK.MonitorAgent.BizTalk.Models.Interfaces;
using Microsoft.BizTalk.ExplorerOM;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class PerformanceCounterNames
    {
        public const string MESSAGE_DELIVERY_THROTTLING_STATE = "Message delivery throttling state";
        public const string MESSAGE_DELIVERY_THROTTLING_STATE_DURATION = "Message delivery throttling state duration";
        public const string MESSAGE_PUBLISHING_THROTTLING_STATE = "Message publishing throttling state";
        public const string MESSAGE_PUBLISHING_THROTTLING_STATE_DURATION = "Message publishing throttling state duration";

        /// <summary>
        /// The display names drop the "throttling state" suffix. They serve as labels and do not
        /// match any counter name above.
        /// </summary>
        public const string MESSAGE_DELIVERY_THROTTLING_STATE_DISPLAY_NAME = "Message delivery";
        public const string MESSAGE_PUBLISHING_THROTTLING_STATE_DISPLAY_NAME = "Message publishing";
    }
}
