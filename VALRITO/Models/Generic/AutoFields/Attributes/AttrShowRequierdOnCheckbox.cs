using System;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Attributes
{
    /// <summary>
    /// Shows a field, and requires it, only while the named checkbox of the same item is ticked:
    /// "Backup.Enabled" gives "$data.Backup.Enabled". Callers may set their own expressions.
    /// </summary>
    public class AttrShowRequierdOnCheckbox : IAttribute
    {
        public AttrShowRequierdOnCheckbox(string checkbox)
        {
            ngFocus = "";
            ngRequired = String.Format("$data.{0}", checkbox);
            ngShow = String.Format("$data.{0}", checkbox);
        }

        public string ngRequired { get; set; }

        public string ngShow { get; set; }

        public string ngFocus { get; set; }
    }
}
