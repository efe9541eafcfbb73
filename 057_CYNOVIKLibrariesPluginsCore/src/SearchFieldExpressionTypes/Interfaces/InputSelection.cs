namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces
{
    /// <summary>
    /// A selection in a text: the start is required, the end may be left open.
    /// </summary>
    public class InputSelection
    {
        public int StartLine { get; set; }
        public int StartChar { get; set; }
        public int? EndLine { get; set; }
        public int? EndChar { get; set; }
    }
}
