using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The kind of an endpoint, such as a file or a queue.
    /// </summary>
    [Serializable]
    public class EndPointType : StandardItem
    {
        #region Public Properties

        public int EndPointTypeId { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return EndPointTypeId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.EndPointType;
        }

        #endregion
    }
}
