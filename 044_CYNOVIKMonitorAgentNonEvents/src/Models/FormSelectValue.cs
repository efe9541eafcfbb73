/*
 * Four strings for one select option: value, shown text, title and attributes.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class FormSelectValue
	{
		public string Value { get; set; }
		public string DisplayValue { get; set; }
		public string Title { get; set; }
		public string Attributes { get; set; }
	}
}
