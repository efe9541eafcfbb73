namespace VALRITO.Models.Generic.Communication.Http.Errors
{
    /// <summary>
    /// One problem with an HTTP request: what it concerns (e.g. a field name) and what is wrong.
    /// </summary>
    public class Error
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
