/*
 * An accordion schema section that carries an attribute, so the section is shown only while one
 * $data property equals a given value.
 */
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
    public class SchemaAcordionAttrIfOnSelect : SchemaAcordion
    {
         public SchemaAcordionAttrIfOnSelect(string property, string name, string select, string selectValue ) : base ( property,name )
        {
            attr = new AttributeShowOnSelect(select, selectValue);
        }
        public IAttribute attr { get; set; }
    }

    public class AttributeShowOnSelect : IAttribute
    {
        public AttributeShowOnSelect( string select, string selectValue)
        {
            // For example, select "mode" with value "1" yields "$data.mode == 1", with the value
            // inserted unquoted.
            ngShow = string.Format( "$data.{0} == {1}" , select, selectValue);
        }
        public string ngShow { get; set; }
    }
}
