/*
 * Member names are lower-case because schema classes emit them verbatim as type strings via
 * Enum.GetName.
 */
namespace CYNOVIK.Libraries.Model.AutoFields
{
    public enum ContainerType { tab, accordion }

    public enum FieldType { text, number, checkbox, repeat, textarea, codemirror, select, password }
}
