// Stand-in for Audit.Core.Extensions.TypeExtensions (Audit.NET library, not served to this build): a
// readable type name for audit records. Only the member part 017 (DAL) calls.
using System;
using System.Linq;

namespace Audit.Core.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Full name with generic arguments spelled out, e.g.
        /// System.Collections.Generic.List&lt;System.String&gt;.
        /// </summary>
        public static string GetFullTypeName(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.FullName ?? type.Name;
            }

            var name = type.GetGenericTypeDefinition().FullName ?? type.Name;
            name = name.Substring(0, name.IndexOf('`'));
            return name + "<" + string.Join(",", type.GetGenericArguments().Select(GetFullTypeName)) + ">";
        }
    }
}
