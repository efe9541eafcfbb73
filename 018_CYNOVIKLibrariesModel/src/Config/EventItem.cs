using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// An event and the log database that holds it.
    /// </summary>
    [Serializable]
    public class EventItem
    {
        #region Public Properties

        public Guid EventId { get; set; }

        public int LogDatabaseId { get; set; }

        #endregion
    }
}
