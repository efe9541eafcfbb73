/*
 * Bundles an event with a context dictionary and its extracted search field values; custom field
 * plugins receive it.
 */
using System;
using System.Collections.Generic;
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models
{
    public class EventMessage
    {
        #region // Properties

        public Event Event { get; set; }
        /// <summary>
        /// Values are typed as object, so readers must cast them.
        /// </summary>
        public IDictionary<string, Object> Context { get; set; }
        public IList<SearchFieldValue> SearchFieldValues { get; set; }

        #endregion
    }
}
