using System;
using System.Linq;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// Enum helpers.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// The attribute of type T placed on the enum member that value names, or null when the
        /// member has none (or value names no single member). Callers use it as an extension too.
        /// </summary>
        public static T GetAttributeOfType<T>(this Enum value, bool inherit = false) where T : Attribute
        {
            var member = value.GetType().GetField(value.ToString());
            return member == null ? null : member.GetCustomAttributes(typeof(T), inherit).OfType<T>().FirstOrDefault();
        }
    }
}
