namespace VALRITO.Models.Generic.AutoFields.Attributes
{
    /// <summary>
    /// A number field shown and required while the named checkbox is ticked, with its bounds.
    /// Callers name the bounds max/min or maximum/minimum.
    /// </summary>
    public class AttrShowRequierdMaxMinOnCheckbox : AttrShowRequierdOnCheckbox
    {
        public AttrShowRequierdMaxMinOnCheckbox(string checkbox, long max, long min)
            : base(checkbox)
        {
            this.max = max;
            this.min = min;
        }

        public AttrShowRequierdMaxMinOnCheckbox(string checkbox, int maximum, int minimum)
            : this(checkbox, (long)maximum, (long)minimum)
        {
        }

        public long max { get; set; }

        public long min { get; set; }
    }
}
