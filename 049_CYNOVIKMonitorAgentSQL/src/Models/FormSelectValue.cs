/*
 * Describes one option of a form select: the stored value, the shown text, a title and raw
 * attribute text.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class FormSelectValue
    {
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string Title { get; set; }
        public string Attributes { get; set; }
    }
}
