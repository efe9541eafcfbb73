/*
 * Attribute sets for generated form inputs: a required flag with an empty ngFocus, and a subclass
 * that adds max and min, both of which default to zero.
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class AttrRequierd : IAttr
    {
        public AttrRequierd()
        {
            this.ngFocus = "";
        }
        public bool required { get; set; }
        public string ngFocus { get; set; }
    }

    public class AttrRequierdMaxMin : AttrRequierd
    {
        public int max { get; set; }
        public int min { get; set; }

    }
}
