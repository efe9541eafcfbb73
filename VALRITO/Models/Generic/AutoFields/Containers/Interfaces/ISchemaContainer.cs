using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Containers.Interfaces
{
    /// <summary>
    /// A tab, accordion section or field group: a named entry holding its own schema list.
    /// </summary>
    public interface ISchemaContainer : ISchema
    {
        string name { get; set; }

        List<ISchema> schema { get; set; }
    }
}
