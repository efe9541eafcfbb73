using System;

namespace VALRITO.Models.Generic.AutoFields.Schemas.Interfaces
{
    /// <summary>
    /// Base of the form entries. property, type and description are written for every entry; the
    /// type text follows from the kind of entry, so assigning it throws.
    /// </summary>
    public abstract class Schema : ISchema
    {
        public string property { get; set; }

        public string type
        {
            get { return TypeName; }
            set { throw new NotSupportedException("The type of a schema entry follows from its kind."); }
        }

        public string description { get; set; }

        /// <summary>
        /// The type text the form reads, e.g. "text", "checkbox", "repeat", "tab".
        /// </summary>
        protected abstract string TypeName { get; }
    }
}
