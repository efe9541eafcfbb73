namespace VALRITO.Models.Generic.Mustache.ViewModels
{
    /// <summary>
    /// One link of a pager: the page it opens, its text, and its CSS class ("active" for the
    /// current page, "disabled" for a gap or an arrow that leads nowhere, else "").
    /// </summary>
    public class Page
    {
        public int PageNumber { get; set; }

        public string DisplayName { get; set; }

        public string ActiveClass { get; set; }
    }
}
