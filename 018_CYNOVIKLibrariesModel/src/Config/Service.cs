using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A service of a system in the repository: a place where it sends or receives messages.
    /// </summary>
    [Serializable]
    public class Service : RepositoryItem
    {
        #region Public Properties

        public int? ServiceId { get; set; }

        public Direction Direction { get; set; }

        public System System { get; set; }

        public List<Integration> Integrations { get; set; }

        public List<Contract> Contracts { get; set; }

        public List<TransportContract> TransportContracts { get; set; }

        /// <summary>
        /// The services that send to this one and that this one sends to.
        /// </summary>
        public List<Service> ServiceRelationsInbound { get; set; }

        public List<Service> ServiceRelationsOutbound { get; set; }

        /// <summary>
        /// A receive service passes its messages on inside its own system, a send service gets them
        /// from inside it. Null for a service that neither sends nor receives.
        /// </summary>
        public bool? IsOutboundWithinSystem
        {
            get { return IsReceive ? true : IsSend ? false : (bool?)null; }
        }

        public bool? IsInboundWithinSystem
        {
            get { return IsSend ? true : IsReceive ? false : (bool?)null; }
        }

        private bool IsReceive
        {
            get { return Direction == Direction.Receive || Direction == Direction.TwoWayReceive; }
        }

        private bool IsSend
        {
            get { return Direction == Direction.Send || Direction == Direction.TwoWaySend; }
        }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Service;
        }

        /// <summary>
        /// Whether messages can go from this service to the target: Send to Receive or Two Way Send to Two
        /// Way Receive between systems, and Receive or Two Way Receive to Send or Two Way Send inside a
        /// system.
        /// </summary>
        public bool CanConnectTo(Service target)
        {
            if (target == null)
            {
                return false;
            }

            return (Direction == Direction.Send && target.Direction == Direction.Receive)
                || (Direction == Direction.TwoWaySend && target.Direction == Direction.TwoWayReceive)
                || (IsReceive && target.IsSend);
        }

        /// <summary>
        /// Throws when a related service cannot send to this one (inbound) or receive from it (outbound).
        /// </summary>
        public void TestServiceRelations()
        {
            foreach (Service inbound in ServiceRelationsInbound ?? new List<Service>())
            {
                if (!inbound.CanConnectTo(this))
                {
                    throw new Exception(string.Format("Service '{0}' ({1}) can not send to service '{2}' ({3})", inbound.Name, inbound.Direction, Name, Direction));
                }
            }

            foreach (Service outbound in ServiceRelationsOutbound ?? new List<Service>())
            {
                if (!CanConnectTo(outbound))
                {
                    throw new Exception(string.Format("Service '{0}' ({1}) can not send to service '{2}' ({3})", Name, Direction, outbound.Name, outbound.Direction));
                }
            }
        }

        #endregion
    }
}
