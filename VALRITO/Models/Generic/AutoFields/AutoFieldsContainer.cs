using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields
{
    /// <summary>
    /// The document a remote configuration form is drawn from: the ordered schema list that
    /// renders the form and the values object its select lists read through $AutoField.values.
    /// Serialized as a whole ({"values":{...},"schema":[...]}).
    /// </summary>
    public class AutoFieldsContainer
    {
        public IValues values { get; set; }

        public List<ISchema> schema { get; set; }
    }
}
