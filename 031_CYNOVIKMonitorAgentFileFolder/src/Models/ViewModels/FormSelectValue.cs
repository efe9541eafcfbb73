/*
 * One option for a form select: value, displayed text, title and extra attribute text.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels
{
    public class FormSelectValue
    {
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string Title { get; set; }
        public string Attributes { get; set; }
    }
}
