/*
 * Attribute set for a form field that is shown and required only while a given checkbox is
 * checked, both expressions reading $data.<checkbox>, with no focus behavior.
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;

namespace CYNOVIK.Plugin.Alarm.Email.Helpers
{
    public class AttrShowRequierdOnCheckbox : IAttr
    {
        public AttrShowRequierdOnCheckbox(string checkbox)
        {
            ngFocus = "";
            ngRequired = $"$data.{checkbox}";
            ngShow = $"$data.{checkbox}";
        }

        public string ngRequired { get; set; }
        public string ngShow { get; set; }
        public string ngFocus { get; set; }
    }
}
