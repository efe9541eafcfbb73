using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CYNOVIK.Libraries.Model.Api.v2;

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

        /// <summary>
        /// A Collection+JSON template whose data is the text of the embedded resource named, e.g.
        /// an HTML view "Company.Product.Templates.Page.html".
        /// </summary>
        public static Template GetTemplate(string resourceName, Assembly assembly)
        {
            return GetTemplates(new List<string> { resourceName }, assembly);
        }

        /// <summary>
        /// A template whose data holds the text of each embedded resource named, in order.
        /// </summary>
        public static Template GetTemplates(List<string> resourceNames, Assembly assembly)
        {
            return new Template { data = resourceNames.Select(name => (object)GetString(name, assembly)).ToList() };
        }
    }
}
