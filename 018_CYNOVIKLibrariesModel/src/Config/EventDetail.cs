/*
 * Describes one searchable property that every event has, with the data type that a search on it
 * uses; DisplayField.EventDetail and Filter.EventDetailId refer to such an item.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// A property of every event, such as LogDateTime (see EventDetailNames).
    /// </summary>
    [Serializable]
    public class EventDetail
    {
        #region Public Properties

        /// <summary>
        /// Not nullable, unlike the ids of the standard items, so an item built without an id has
        /// 0.
        /// </summary>
        public int EventDetailId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public KnownSearchFieldDataTypes KnownSearchFieldDataType { get; set; }

        #endregion

        #region Public Methods

        public KnownSearchFieldDataTypes GetKnownSearchFieldDataType()
        {
            return KnownSearchFieldDataType;
        }

        #endregion
    }
}
