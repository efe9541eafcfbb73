using VALRITO.Models.Generic.AutoFields.Types;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// An accordion section; SchemaContainers creates it for accordion groups, and callers may
    /// build one themselves and add it to a group's containers.
    /// </summary>
    public class SchemaAcordion : SchemaContainer
    {
        public SchemaAcordion(string property, string name)
            : base(property, name, ContainerType.Accordion)
        {
        }
    }
}
