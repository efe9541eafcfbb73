/*
 * Extends Event with what an event detail view needs. It holds the log database the event came
 * from and the event's search fields. It adds the message type, endpoint, log agent and transport
 * contracts, the integrations, services, systems and contracts linked to the event, its comments,
 * and a free-form context map.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails
{
    public class FlowEventDetailsEvent : Event
    {
        public int LogDatabaseId { get; set; }
        public List<FlowEventDetailsSearchField> EventDetailsSearchFields { get; set; }
        public MessageType MessageType { get; set; }
        public EndPoint EndPoint { get; set; }
        public LogAgent LogAgent { get; set; }
        public IList<TransportContract> TransportContracts { get; set; }
        public List<Integration> Integrations { get; set; }
        public List<Service> Services { get; set; }
        /// <summary>
        /// Written as Config.System, because a bare System would resolve to the System namespace.
        /// </summary>
        public List<Config.System> Systems { get; set; }
        public List<Contract> Contracts { get; set; }
        public List<Comment> Comments { get; set; }
        /// <summary>
        /// Context values are untyped objects keyed by string.
        /// </summary>
        public IDictionary<string, object> Context { get; set; }
    }
}
