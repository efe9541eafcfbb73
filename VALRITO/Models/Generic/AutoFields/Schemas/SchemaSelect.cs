using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A select whose options come from the list expression, an AngularJS comprehension such as
    /// "(key) as value for (key,value) in $AutoField.values.CultureInfoList".
    /// </summary>
    public class SchemaSelect : Schema
    {
        public SchemaSelect(string name, string label, string help, string list)
        {
            this.property = name;
            this.label = label;
            this.description = help;
            this.list = list;
        }

        public string label { get; set; }

        public string list { get; set; }

        public IAttribute attr { get; set; }

        public IMessage msgs { get; set; }

        protected override string TypeName
        {
            get { return "select"; }
        }
    }
}
