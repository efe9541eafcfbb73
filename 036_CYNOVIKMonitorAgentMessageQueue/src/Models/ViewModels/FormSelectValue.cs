/*
 * Carries one option for a form select: the submitted value, the shown text, a title and raw
 * attribute text.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels
{
    public class FormSelectValue
    {
        public string Value { get; set; }

        public string DisplayValue { get; set; }

        public string Title { get; set; }

        public string Attributes { get; set; }
    }
}
