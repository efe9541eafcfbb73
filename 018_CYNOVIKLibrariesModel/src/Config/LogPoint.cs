using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Where events of a message type pass an endpoint, with the metrics counted there.
    /// </summary>
    [Serializable]
    public class LogPoint
    {
        #region Public Properties

        public int? LogPointId { get; set; }

        public EndPoint EndPoint { get; set; }

        public MessageType MessageType { get; set; }

        public long Count { get; set; }

        public DateTime? FirstSeen { get; set; }

        public DateTime? LastSeen { get; set; }

        public List<Metric> Metrics { get; set; }

        #endregion
    }
}
