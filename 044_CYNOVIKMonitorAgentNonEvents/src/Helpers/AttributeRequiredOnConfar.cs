using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
    public class AttrShowRequierdOnIndex : AttributeRequierd
    {
        public AttrShowRequierdOnIndex (string showOn)
        {
            ngShow = showOn;
            // required is inherited from AttributeRequierd and is always set to true here,
            // whatever condition ngShow holds.
            required = true;
        }
        public string ngShow { get; set; }
    }
    public class AttributeDisabled : IAttribute
    {
		public AttributeDisabled()
		{
            ngDisabled = true;
		}
		public bool ngDisabled { get; set; }
	}   
	public class AttributeIfOnSelect : IAttribute
	{
		public AttributeIfOnSelect(string select, string selectValue)
		{
			// Values are inserted verbatim, so select "kind" and value "2" give "$data.kind == 2".
			// A string value must carry its own quotes.
			ngShow = string.Format("$data.{0} == {1}", select, selectValue);
            // Using the same expression makes the field required exactly when it is shown.
            ngRequired = ngShow;
		}
		public AttributeIfOnSelect(string select, string selectValue, string selectValue2)
		{
			ngShow = string.Format("$data.{0} == {1} || $data.{0} == {2}", select, selectValue, selectValue2);
			ngRequired = ngShow;
		}
		public AttributeIfOnSelect(string select, string selectValue, string selectValue2,string selectValue3)
		{
			ngShow = string.Format("$data.{0} == {1} || $data.{0} == {2} || $data.{0} == {3}", select, selectValue, selectValue2, selectValue3);
			ngRequired = ngShow;
		}
		public string ngShow { get; set; }
        public string ngRequired { get; set; }
    }
}
