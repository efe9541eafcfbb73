/*
 * Bundles the form values with the ordered list of schema entries that describe how to render
 * them.
 */
using CYNOVIK.Libraries.Model.AutoFields;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class AutoFieldsContainer
    {
        public IValues values { get; set; }
        public List<ISchema> schema { get; set; }
    }
}
