using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A place where a log agent logs events, such as a receive location or a send port.
    /// </summary>
    [Serializable]
    public class EndPoint : RepositoryItem
    {
        #region Public Properties

        public int? EndPointId { get; set; }

        public string URI { get; set; }

        public string DynamicURI { get; set; }

        public Direction DirectionId { get; set; }

        public EndPointType EndPointType { get; set; }

        public LogAgent LogAgent { get; set; }

        public string LogText { get; set; }

        public MessageType DefaultMessageType { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.EndPoint;
        }

        #endregion
    }
}
