/*
 * Attribute sets that tie an input to a checkbox property of the form data. AttrShowOnCheckbox
 * sets only visibility and has no ngFocus.
 */
using System;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class AttrShowRequierdOnCheckbox : IAttr
    {
        public AttrShowRequierdOnCheckbox(string checkbox)
        {
            this.ngFocus = "";
            // Both expressions are built the same way, so the input is shown and required under
            // one condition; a checkbox named "enabled" gives "$data.enabled" for each.
            this.ngRequired = String.Format("$data.{0}", checkbox);
            this.ngShow = String.Format("$data.{0}", checkbox);
        }
        public string ngRequired { get; set; }
        public string ngShow { get; set; }

        public string ngFocus { get; set; }
    }

    public class AttrShowOnCheckbox : IAttr
    {
        public AttrShowOnCheckbox(string checkbox)
        {
            this.ngShow = String.Format("$data.{0}", checkbox);
        }
       
        public string ngShow { get; set; }
    }
}
