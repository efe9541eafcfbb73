using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.AutoFields.Interfaces
{
    /// <summary>
    /// A tab or accordion section: a named schema entry that holds its own schema list.
    /// </summary>
    public interface ISchemaContainer : ISchema
    {
        string name { get; set; }
        List<ISchema> schema { get; set; }
    }
}
