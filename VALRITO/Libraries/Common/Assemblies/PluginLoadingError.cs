using System;

namespace VALRITO.Libraries.Common.Assemblies
{
    /// <summary>
    /// A plugin that could not be loaded: its file, the type (instance) when known, and why.
    /// </summary>
    public class PluginLoadingError
    {
        public string Filename { get; set; }
        public string Instance { get; set; }
        public Exception Exception { get; set; }
    }
}
