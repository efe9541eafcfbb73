using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An event found by a message view search, with the repository items it belongs to.
    /// </summary>
    [Serializable]
    public class SearchResult
    {
        #region Public Properties

        public Event Event { get; set; }

        public MessageDataPart MessageDataPart { get; set; }

        public LogAgent LogAgent { get; set; }

        public MessageType MessageType { get; set; }

        public EndPoint EndPoint { get; set; }

        public List<Integration> Integrations { get; set; }

        public List<Service> Services { get; set; }

        public List<Contract> Contracts { get; set; }

        public List<Config.System> Systems { get; set; }

        public List<SearchFieldValue> SearchFieldValues { get; set; }

        /// <summary>
        /// The log database the event was found in.
        /// </summary>
        public int LogDatabaseId { get; set; }

        #endregion
    }
}
