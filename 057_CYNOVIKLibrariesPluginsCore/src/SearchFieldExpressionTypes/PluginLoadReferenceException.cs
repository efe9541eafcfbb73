using System;

namespace CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes
{
    /// <summary>
    /// Thrown by a plugin when an assembly it references cannot be loaded; the Logging Service
    /// marks the event as completed with failure and goes on.
    /// </summary>
    [Serializable]
    public class PluginLoadReferenceException : Exception
    {
        public PluginLoadReferenceException(string message, Exception inner) : base(message, inner) { }
    }
}
