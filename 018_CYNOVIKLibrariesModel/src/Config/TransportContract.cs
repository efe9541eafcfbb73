/*
 * Links one Service and one Contract to the endpoints and message types that carry it, as a
 * configuration item with TransportContractId as its id.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// How a service or contract is transported: the endpoints and message types that carry it.
    /// </summary>
    [Serializable]
    public class TransportContract : StandardItem
    {
        #region Public Properties

        public int? TransportContractId { get; set; }

        /// <summary>
        /// Service and Contract are plain references; nothing here requires either one to be set or
        /// checks that the two belong together.
        /// </summary>
        public Service Service { get; set; }

        public Contract Contract { get; set; }

        public List<EndPoint> EndPoints { get; set; }

        public List<MessageType> MessageTypes { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return TransportContractId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.TransportContract;
        }

        #endregion
    }
}
