/*
 * One extracted search field value, linked to a message detail and a search field.
 */
using System;
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models
{
    public class SearchFieldValue
    {
        #region // Properties

        public Guid SearchFieldValueId { get; set; }
        public Guid MessageDetailId { get; set; }
        public int SearchFieldId { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }

        #endregion
    }
}
