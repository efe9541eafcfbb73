using System;
using System.IO;
using System.Reflection;

namespace VALRITO.Libraries.Common.Assemblies
{
    /// <summary>
    /// Reads resources embedded in an assembly.
    /// </summary>
    public static class EmbeddedResources
    {
        /// <summary>
        /// The text of the manifest resource with the full name given, for example
        /// "Company.Product.Templates.Page.html". A missing resource throws ArgumentException.
        /// </summary>
        public static string GetString(string resourceName, Assembly assembly)
        {
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new ArgumentException(string.Format("Resource '{0}' is not embedded in {1}.", resourceName, assembly.GetName().Name));
            }

            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
