namespace VALRITO.Models.Generic.Mustache.ViewModels
{
    /// <summary>One link of a pagination bar; ActiveClass is "active" on the page shown.</summary>
    public class Page
    {
        public int PageNumber { get; set; }
        public string DisplayName { get; set; }
        public string ActiveClass { get; set; }
    }
}
