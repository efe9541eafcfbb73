using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// An input with its attribute set (required, ngShow, min/max, ...) and the messages shown
    /// when a validation rule fails. Either may be left out or null, and is then written as null.
    /// </summary>
    public class SchemaInputAttrMsgs : SchemaInput
    {
        public SchemaInputAttrMsgs(string name, FieldType type, string label, string help, IAttribute attr = null, IMessage msgs = null)
            : base(name, type, label, help)
        {
            this.attr = attr;
            this.msgs = msgs;
        }

        public IAttribute attr { get; set; }

        public IMessage msgs { get; set; }
    }
}
