using System;

namespace CYNOVIK.Libraries.Model.Helpers
{
    /// <summary>
    /// This class is a helper class to simplify access to member attributes
    /// </summary>
    static class Enums
    {
        /// <summary>
        /// Returns the first attribute of type T on this enum member, or null if none.
        /// </summary>
        internal static T GetAttributeOfType<T>(this Enum enumVal, bool inherit = false)
            where T: Attribute
        {
            // Indexing [0] throws when the value matches no named member, such as a combined or
            // undefined value.
            var attributes = enumVal.GetType().GetMember(enumVal.ToString())[0].GetCustomAttributes(typeof(T), inherit);
            return (attributes.Length > 0)
                ? (T)attributes[0]
                : null;
        }
    }
}
